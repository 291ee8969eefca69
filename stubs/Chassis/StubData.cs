// Helper of the stand-ins: the sample data file named by the setting StubData:File (relative to the program's
// folder, where the files of stubs/data are copied as stubdata/), read section by section.
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Braroro.Elvovia.Stubs
{
    public sealed class StubDataFile
    {
        public StubDataFile(IConfiguration configuration)
        {
            var file = configuration["StubData:File"];
            this.Path = string.IsNullOrEmpty(file) ? null : System.IO.Path.Combine(AppContext.BaseDirectory, file);
        }

        public string Path { get; }

        /// <summary>The top-level property named section as T, or default when the file or the section is missing.</summary>
        public T Read<T>(string section)
        {
            if (this.Path == null || !File.Exists(this.Path))
            {
                return default;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(this.Path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, section, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value.Deserialize<T>(Braroro.Elvovia.Libs.Serialization.JsonSerializer.Options);
                }
            }

            return default;
        }
    }
}
