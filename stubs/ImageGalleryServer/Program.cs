// Stand-in for the image-gallery web API server, which can't be had here: it serves the three calls
// that ImageGalleryUpload makes and stores what it is sent in a folder. An upload with an empty ticket is refused with "0".
// Usage: mono ImageGalleryServer.exe <url prefix, e.g. http://127.0.0.1:8080/> <folder>
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace ImageGalleryServer
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string api = request.Url.AbsolutePath.Substring(new Uri(args[0]).AbsolutePath.Length);
                string answer = null;
                try
                {
                    answer = request.HttpMethod == "POST" ? Handle(api, request, args[1]) : null;
                    context.Response.StatusCode = answer == null ? 404 : 200;
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    answer = ex.Message;
                }
                Console.WriteLine(request.HttpMethod + " " + api + " -> " + context.Response.StatusCode + " " + answer);
                byte[] body = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static string Handle(string api, HttpListenerRequest request, string folder)
        {
            StreamContent content = new StreamContent(request.InputStream);
            content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
            if (api == "result/existsFile")
            {
                var form = content.ReadAsFormDataAsync().Result;
                return Directory.Exists(Path.Combine(folder, form["imageID"], "result", form["md5"])) ? "1" : "0";
            }
            if (api != "imageFiles/uploadFile" && api != "result/insert")
            {
                return null;
            }
            var parts = content.ReadAsMultipartAsync().Result.Contents.ToDictionary(p => p.Headers.ContentDisposition.Name.Trim('"'));
            if (parts["ticket"].ReadAsStringAsync().Result == "")
            {
                return "0";
            }
            HttpContent file = parts["fileData"];
            string dir = Path.Combine(folder, parts["imageID"].ReadAsStringAsync().Result);
            if (api == "result/insert")
            {
                dir = Path.Combine(dir, "result", parts["md5"].ReadAsStringAsync().Result);
            }
            Directory.CreateDirectory(dir);
            using (GZipStream gzip = new GZipStream(file.ReadAsStreamAsync().Result, CompressionMode.Decompress))
            using (FileStream stored = File.Create(Path.Combine(dir, Path.GetFileName(file.Headers.ContentDisposition.FileName.Trim('"')))))
            {
                gzip.CopyTo(stored);
            }
            return "1";
        }
    }
}
