using System.IO;
using Newtonsoft.Json;

namespace cytaVio.Logging.Serialization {
    /// <summary>
    /// Writes log data as one line of JSON; reference loops are left out rather than failing the
    /// record.
    /// </summary>
    public class ObjectSerializer {
        private readonly JsonSerializer serializer;

        public ObjectSerializer() {
            this.serializer = JsonSerializer.Create(new JsonSerializerSettings {
                Formatting = Formatting.None,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat
            });
        }

        public void Serialize(TextWriter destination, object data) {
            this.serializer.Serialize(destination, data);
        }
    }
}
