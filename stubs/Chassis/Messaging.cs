// Stand-in for Braroro.Elvovia.TC.Libs.Messaging. The message broker is a server that can't be had: each message
// is written as one JSON line to <MessageBroker:Folder>/<topic>.jsonl, and logged.
using System.IO;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Microsoft.Extensions.Configuration;

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public interface IMessageBroker
    {
        void Send(string topic, object message);
    }

    internal sealed class FileMessageBroker : IMessageBroker
    {
        private readonly object sync = new();
        private readonly string folder;
        private readonly IJsonSerializer serializer;

        public FileMessageBroker(IConfiguration configuration, IJsonSerializer serializer)
        {
            this.folder = Path.GetFullPath(configuration["MessageBroker:Folder"] ?? "broker");
            this.serializer = serializer;
        }

        public void Send(string topic, object message)
        {
            var line = this.serializer.Serialize(message);
            lock (this.sync)
            {
                Directory.CreateDirectory(this.folder);
                File.AppendAllText(Path.Combine(this.folder, topic + ".jsonl"), line + "\n");
            }

            Logger.Info($"MessageBroker - sent on {topic}: {line}");
        }
    }
}
