// Stand-in for Braroro.Elvovia.Libs.Serialization: JSON through System.Text.Json.
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.Libs.Serialization
{
    public interface IJsonSerializer
    {
        string Serialize(object value);

        /// <summary>The file's content as T, or null when the file is missing.</summary>
        T DeserializeFile<T>(string path);
    }

    internal sealed class JsonSerializer : IJsonSerializer
    {
        internal static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() },
        };

        private readonly string contentRoot;

        public JsonSerializer(IHostEnvironment environment) => this.contentRoot = environment.ContentRootPath;

        public string Serialize(object value) => System.Text.Json.JsonSerializer.Serialize(value, Options);

        /// <summary>A relative path is read from the service's own folder (its content root).</summary>
        public T DeserializeFile<T>(string path)
        {
            var fullPath = Path.Combine(this.contentRoot, path);
            return File.Exists(fullPath)
                ? System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(fullPath), Options)
                : default;
        }
    }
}
