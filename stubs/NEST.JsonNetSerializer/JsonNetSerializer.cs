// Stand-in for the NEST.JsonNetSerializer package (not served): a source serializer that reads and
// writes documents with Newtonsoft.Json and the settings its caller gives.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Elasticsearch.Net;
using Newtonsoft.Json;

namespace Nest.JsonNetSerializer
{
    public class JsonNetSerializer : IElasticsearchSerializer
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly JsonSerializer _indented;
        private readonly JsonSerializer _serializer;

        /// <summary>
        /// builtinSerializer and connectionSettings are ignored here, while the package's
        /// serializer uses them, for instance handing NEST's own request and response types to the
        /// built-in serializer.
        /// </summary>
        public JsonNetSerializer(IElasticsearchSerializer builtinSerializer, IConnectionSettingsValues connectionSettings,
            Func<JsonSerializerSettings> jsonSerializerSettingsFactory = null)
        {
            var settings = jsonSerializerSettingsFactory?.Invoke() ?? new JsonSerializerSettings();
            _serializer = JsonSerializer.Create(settings);
            _indented = JsonSerializer.Create(settings);
            _indented.Formatting = Formatting.Indented;
        }

        public object Deserialize(Type type, Stream stream)
        {
            using (var reader = new JsonTextReader(new StreamReader(stream)))
                return _serializer.Deserialize(reader, type);
        }

        public T Deserialize<T>(Stream stream) => (T)Deserialize(typeof(T), stream);

        public Task<object> DeserializeAsync(Type type, Stream stream, CancellationToken cancellationToken = default) =>
            Task.FromResult(Deserialize(type, stream));

        public Task<T> DeserializeAsync<T>(Stream stream, CancellationToken cancellationToken = default) =>
            Task.FromResult(Deserialize<T>(stream));

        public void Serialize<T>(T data, Stream stream, SerializationFormatting formatting = SerializationFormatting.None)
        {
            using (var writer = new StreamWriter(stream, Utf8, 1024, true))
            using (var json = new JsonTextWriter(writer))
            {
                (formatting == SerializationFormatting.Indented ? _indented : _serializer).Serialize(json, data);
            }
        }

        public Task SerializeAsync<T>(T data, Stream stream, SerializationFormatting formatting = SerializationFormatting.None,
            CancellationToken cancellationToken = default)
        {
            Serialize(data, stream, formatting);
            return Task.CompletedTask;
        }
    }
}
