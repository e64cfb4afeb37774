// Stand-in for the NetServ.Net.Json library, which no registry serves: only what Common1.PraseJsonWriter
// calls, with JsonObject a dictionary and JsonArray a list; Newtonsoft.Json writes the JSON text.
using System.Collections.Generic;
using System.Text;

namespace NetServ.Net.Json
{
    public class JsonWriter
    {
        private readonly StringBuilder _text = new StringBuilder();

        internal void WriteValue(object value)
        {
            _text.Append(Newtonsoft.Json.JsonConvert.SerializeObject(value));
        }

        public override string ToString()
        {
            return _text.ToString();
        }
    }

    public class JsonObject : Dictionary<string, object>
    {
        public void Write(JsonWriter writer)
        {
            writer.WriteValue(this);
        }
    }

    public class JsonArray : List<object>
    {
        public void Write(JsonWriter writer)
        {
            writer.WriteValue(this);
        }
    }
}
