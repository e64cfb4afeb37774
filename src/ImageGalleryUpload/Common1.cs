/*
 * Turns a NetServ JsonObject or JsonArray into JSON text by writing it into a new JsonWriter and
 * returning the writer's ToString result.
 */
using NetServ.Net.Json;

namespace ImageGalleryUpload
{
    public class Common1
    {

        public static string PraseJsonWriter(JsonObject jsonObject)
        {
            JsonWriter writer = new JsonWriter();
            jsonObject.Write(writer);
            return writer.ToString();
        }

        public static string PraseJsonWriter(JsonArray jsonArray)
        {
            JsonWriter writer = new JsonWriter();
            jsonArray.Write(writer);
            return writer.ToString();
        }
    }
}
