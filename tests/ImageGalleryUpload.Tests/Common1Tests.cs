/*
 * Checks the JSON text that Common1.PraseJsonWriter produces for a JsonObject holding a nested
 * JsonArray, and for that array on its own.
 */
using NetServ.Net.Json;
using Xunit;

namespace ImageGalleryUpload.Tests
{
    public class Common1Tests
    {
        [Fact]
        public void PraseJsonWriterWritesObjectsAndArrays()
        {
            JsonArray ids = new JsonArray { "a", 2 };
            JsonObject obj = new JsonObject { { "ticket", "t1" }, { "count", 3 }, { "ids", ids } };
            // Output is compact, keys keep insertion order, and numbers stay unquoted.
            Assert.Equal("{\"ticket\":\"t1\",\"count\":3,\"ids\":[\"a\",2]}", Common1.PraseJsonWriter(obj));
            Assert.Equal("[\"a\",2]", Common1.PraseJsonWriter(ids));
        }
    }
}
