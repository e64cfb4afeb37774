/*
 * Writes a one-key config file beside the test binaries and checks GetURL. The key gives its
 * value, while another key or a missing file gives null or empty.
 */
using System;
using System.IO;
using Utils;
using Xunit;

namespace ImageGalleryUpload.Tests
{
    public class ApiHelperTests
    {
        [Fact]
        public void GetURLReadsTheKeyFromTheConfigInTheProgramFolder()
        {
            // Written to BaseDirectory because GetURL looks for the file there.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GetURL.config"),
                "<configuration><appSettings><add key=\"ImageGalleryAPI\" value=\"http://gallery.test/\" /></appSettings></configuration>");
            Assert.Equal("http://gallery.test/", ApiHelper.GetURL("GetURL.config", "ImageGalleryAPI"));
            Assert.True(string.IsNullOrEmpty(ApiHelper.GetURL("GetURL.config", "OtherKey")));
            Assert.True(string.IsNullOrEmpty(ApiHelper.GetURL("Missing.config", "ImageGalleryAPI")));
        }
    }
}
