using NetServ.Net.Json;

namespace ImageGalleryUpload
{
    public class Common1
    {

        public static string PraseJsonWriter(JsonObject qf)
        {
            JsonWriter wt = new JsonWriter();
            qf.Write(wt);
            return wt.ToString();
        }

        public static string PraseJsonWriter(JsonArray qf)
        {
            JsonWriter wt = new JsonWriter();
            qf.Write(wt);
            return wt.ToString();
        }
    }
}
