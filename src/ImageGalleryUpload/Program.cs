/*
 * Runs a background uploader that takes upload requests arriving through a remoting event, queues
 * them, and sends each referenced file to a server over HTTP. Main builds the API URLs, publishes
 * the remote object, subscribes RemoteObj_uploadFile to its event, and starts one thread-pool loop
 * that drains FileQueue. The event handler and the loop lock on the same interned string literal,
 * so the remoting threads and the worker take turns on the queue. Each dequeued request is parsed
 * by GetUploadInfos into a JnUploadInfo and passed to UploadFile, which picks the endpoint by
 * fileType. The loop also ends the process once 30 seconds pass without an upload while a named
 * companion process is not running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Utils;
using Velnera.Utils;

namespace ImageGalleryUpload
{
    class Program
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Program));     
        /// <summary>
        /// Pending raw request JSON strings, read and written only under the string-literal lock
        /// used in Main and RemoteObj_uploadFile.
        /// </summary>
        public static Queue<string> FileQueue = new Queue<string>();
        /// <summary>
        /// Endpoint URLs set once by GetSrvAPI from a single base URL; they remain null if reading
        /// that base URL throws.
        /// </summary>
        private static string _imageFilesExistAPI;
        private static string _imageFilesInsertAPI;
        private static string _resultExistAPI;
        private static string _resultInsertAPI;

        static void Main(string[] args)
        {
            // URLs are built before Remoting.Start, because requests can be queued and uploaded as
            // soon as the worker loop runs.
            GetSrvAPI();
            Remoting.Start();
            // Subscribing after Start means requests received in between are ignored, since
            // RemoteObject raises the event only when a handler is attached.
            Remoting.RemoteObj.uploadFile += new Action<string>(RemoteObj_uploadFile);
            // Measures idle time; it restarts after every upload and after each check that finds
            // the companion process running.
            Stopwatch sw = new Stopwatch();
            sw.Reset(); 
            sw.Start(); 
            ThreadPool.QueueUserWorkItem(a =>
            {
                while (true)
                {
                    // Example: with an empty queue for over 30000 ms the companion process is
                    // checked; if it is running the timer restarts and another 30 s must pass
                    // before the next check, otherwise the process exits with code 0.
                    if (sw.ElapsedMilliseconds > 30000)
                    {
                        if (IsImgProcessExist())
                        {
                            sw.Reset();
                            sw.Start();
                        }
                        else
                        {
                            Environment.Exit(0);
                        }
                    }
                    string uploadInfo = string.Empty;
                    // The literal is interned, so this lock and the one in RemoteObj_uploadFile
                    // share a single lock object.
                    lock ("Itcast-DotNet-AspNet-Glable-LogLock")
                    {
                        if (FileQueue.Count > 0)
                        {
                            uploadInfo = FileQueue.Dequeue();
                        }
                        else
                        {
                            // Empty queue: sleep 30 ms and poll again; continue skips the upload
                            // step and returns to the idle check.
                            GC.Collect();
                            Thread.Sleep(30);
                            continue;
                        }
                    }
                    if (!string.IsNullOrEmpty(uploadInfo))
                    {
                        // Upload runs outside the lock so new requests can still be queued while a
                        // file is being sent.
                        Upload(uploadInfo);
                        sw.Reset(); 
                        sw.Start();
                    }
                }
            });
            // The worker is a thread-pool background thread, so the process lives only while Main
            // blocks here, until the idle check calls Environment.Exit.
            Console.ReadLine();
        }

        /// <summary>
        /// Handler for RemoteObject.uploadFile, called on a remoting thread. A request string equal
        /// to one still waiting is dropped; once that one is dequeued, the same string can be
        /// queued again.
        /// </summary>
        static void RemoteObj_uploadFile(string uploadInfo)
        {
            lock ("Itcast-DotNet-AspNet-Glable-LogLock")
            {
                if (!FileQueue.Contains(uploadInfo))
                    FileQueue.Enqueue(uploadInfo);
            }
        }

        /// <summary>
        /// 检查ImageProcess进程是否存在
        /// </summary>
        private static bool IsImgProcessExist()
        {
            // Any failure while enumerating processes counts as not running, which lets the idle
            // check exit.
            try
            {
                // Matches by process name without extension; any number of matches above zero
                // counts as running.
                Process[] sProcessList = Process.GetProcessesByName("DwgGrillTool");
                return sProcessList.Length > 0;
            }
            catch
            {                
                return false;
            }
        }

        /// <summary>
        /// 获取服务端API
        /// </summary>
        private static void GetSrvAPI()
        {
            try
            {
                // Reads the ImageGalleryAPI setting from the companion tool's config file; the
                // base is then joined by plain concatenation, so with a base ending in '/' the
                // result URL is base + "result/insert".
                string url = ApiHelper.GetURL("DwgGrillTool.exe.config", "ImageGalleryAPI");
                if (string.IsNullOrEmpty(url))
                {
                    url = GlobalDefines.ImageGalleryAPI;
                }
                _imageFilesExistAPI = url + "imageGallery/insert";
                _imageFilesInsertAPI = url + "imageFiles/uploadFile";
                _resultExistAPI = url + "result/existsFile";
                _resultInsertAPI = url + "result/insert";
            }
            catch(Exception ex)
            {
                log.Error(null, ex);
            }
        }

        /// <summary>
        /// 图片上传
        /// </summary>
        static void Upload(string uploadInfo)
        {
            // Any exception from parsing or sending is logged and printed, so one bad request does
            // not stop the worker loop.
            try
            {
                JnUploadInfo jnUploadInfo = new JnUploadInfo();
                // A false result (bad JSON, missing key or missing file) drops the request without
                // retry.
                if (!GetUploadInfos(uploadInfo, ref jnUploadInfo))
                {
                    return;
                }
                UploadFile(jnUploadInfo);
            }
            catch (Exception ex)
            {
                log.Error(null, ex);
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// 获取json转换后的数据
        /// </summary>
        private static bool GetUploadInfos(string uploadInfo, ref JnUploadInfo jnUploadInfo)
        {
            try
            {
                // The ref parameter lets a null argument be replaced by a new instance that the
                // caller then sees.
                if (jnUploadInfo == null)
                {
                    jnUploadInfo = new JnUploadInfo();
                }
                // Expected shape: an object whose uploadInfo value is an array, or a string
                // holding array JSON, since its ToString text is parsed again; only the first
                // element is read. A missing key gives null, the following ToString throws, and
                // the catch returns false.
                JObject uploadInfoObj = (JObject)JsonConvert.DeserializeObject(uploadInfo);
                JArray detailsObj = JArray.Parse(uploadInfoObj["uploadInfo"].ToString());
                JObject infoObj = (JObject)detailsObj[0];
                jnUploadInfo.ticket = infoObj["ticket"].ToString();
                string fileType = infoObj["fileType"].ToString();
                string filePath = infoObj["filePath"].ToString();
                // Turns escaped slashes left in the text into plain ones, e.g. "a\/b" becomes
                // "a/b".
                if (!string.IsNullOrEmpty(filePath) && filePath.IndexOf("\\/") >= 0)
                {
                    filePath = filePath.Replace("\\/", "/");
                }
                // Result files (fileType "1") may be given relative to the Result folder under the
                // application base directory, e.g. "x.res" becomes BaseDirectory\Result\x.res; for
                // any other type a missing path rejects the request.
                if (!File.Exists(filePath))
                {
                    if (fileType == "1")
                    {
                        string resultDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Result");
                        filePath = Path.Combine(resultDirPath, filePath);
                        if (!File.Exists(filePath))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                jnUploadInfo.fileType = fileType;
                jnUploadInfo.filePath = filePath;
                jnUploadInfo.fileName = Path.GetFileName(filePath);
                jnUploadInfo.imageMd5 = infoObj["imageMd5"].ToString();
                // md5 is computed from the file's current content, while imageMd5 is copied from
                // the request; UploadFile sends both for result files.
                jnUploadInfo.md5 = MD5.GetFileMd5(filePath);
                jnUploadInfo.fileId = infoObj["fileId"].ToString();
                jnUploadInfo.imageId = infoObj["imageId"].ToString();
            }
            catch (Exception ex)
            {
                log.Error(null, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 结果文件是否在服务端已存在
        /// </summary>
        public static string IsResultExist(JnUploadInfo jnUploadInfo)
        {
            // Starts as "0", so a failed check counts as not existing and the result file is
            // uploaded anyway.
            string strResult = "0";
            try
            {
                Dictionary<string, string> parm = new Dictionary<string, string>();
                parm.Add("ticket", jnUploadInfo.ticket);
                parm.Add("md5", jnUploadInfo.md5);
                parm.Add("imageID", jnUploadInfo.imageId);
                // The server's raw response text is returned; UploadFile treats exactly "1" as
                // already stored.
                strResult = HttpHelper.PostResponseString(_resultExistAPI, parm);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return strResult;
        }

        /// <summary>
        /// 图片及结果文件到服务端入库
        /// </summary>
        public static string UploadFile(JnUploadInfo jnUploadInfo)
        {
            // Returns the server's response, or "0" when the result already exists or any step
            // throws.
            string strResult = "0";
            try
            {
                string apiURL = "";
                // Type "0" is an image upload; every other type is handled as a result file and
                // checked for existence first.
                if (jnUploadInfo.fileType == "0")
                {
                    apiURL = _imageFilesInsertAPI;
                }
                else
                {
                    // 结果文件是否在服务端已存在
                    if (IsResultExist(jnUploadInfo) == "1")
                    {
                        return strResult;
                    }
                    apiURL = _resultInsertAPI;
                }
                // FileShare.ReadWrite allows reading a file another process still holds open for
                // writing; the whole file is loaded into memory.
                FileStream fileStream = new FileStream(jnUploadInfo.filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] fileByte = new byte[(int)fileStream.Length];
                fileStream.Read(fileByte, 0, (int)fileStream.Length);
                if (fileStream != null)
                {
                    fileStream.Close();
                }
                byte[] uploadBytes = ZipUtils.Compress(fileByte);

                Dictionary<string, HttpHelper.Data> dataDict = new Dictionary<string, HttpHelper.Data>();
                HttpHelper.Data data = new HttpHelper.Data();
                data.filename = jnUploadInfo.fileName;
                // contentType is the bare extension, e.g. "a.png" gives "png"; a name with no
                // extension gives an empty string.
                data.contentType = Path.GetExtension(jnUploadInfo.fileName).Trim('.');
                data.fileBytes = uploadBytes;

                Dictionary<string, string> parm = new Dictionary<string, string>();
                parm.Add("ticket", jnUploadInfo.ticket);
                // Both types send the compressed bytes as the fileData part; they differ only in
                // their form fields.
                if (jnUploadInfo.fileType == "0")
                {
                    parm.Add("fileId", jnUploadInfo.fileId);
                    parm.Add("imageID", jnUploadInfo.imageId);
                    dataDict.Add("fileData", data);
                }
                else
                {
                    parm.Add("imageID", jnUploadInfo.imageId);
                    parm.Add("md5", jnUploadInfo.md5);
                    parm.Add("md5Source", jnUploadInfo.imageMd5);
                    dataDict.Add("fileData", data);
                }
                strResult = HttpHelper.PostResponseString(apiURL, parm, dataDict);
                // A result file is deleted locally only after the server answers "1", so a failed
                // upload keeps the file for a later request.
                if (jnUploadInfo.fileType == "1" && strResult == "1" && File.Exists(jnUploadInfo.filePath))
                {
                    File.Delete(jnUploadInfo.filePath);
                }

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return strResult;
        }

        /// <summary>
        /// Appends one timestamped, tab-separated line to a per-day file whose name starts with a
        /// yyyyMMdd date, creating the file if absent.
        /// </summary>
        public static void WriteLog(string strLog)
        {
            string logPath = @"d:/";
            string Filepath;
            string name = DateTime.Now.ToString("yyyyMMdd");
            Filepath = name + "ImageGalleryUpload.txt";

            // Adds a "/" between directory and file name only when logPath does not already end in
            // a separator.
            if (logPath.EndsWith("/") || logPath.EndsWith("\\"))
            {
                Filepath = logPath + Filepath;
            }
            else
            {
                Filepath = logPath + "/" + Filepath;
            }
            FileStream fs;
            StreamWriter sw;
            fs = new FileStream(Filepath, FileMode.Append);
            sw = new StreamWriter(fs);
            sw.WriteLine(DateTime.Now.ToString() + "\t" + strLog);
            sw.Flush();
            sw.Close();
            fs.Close();
        }
    }

    /// <summary>
    /// 图片上传
    /// </summary>
    public class JnUploadInfo
    {
        /// <summary>
        /// Fields start as empty strings, so a value never filled in is sent as "" rather than
        /// null.
        /// </summary>
        public string ticket = "";
        public string fileType = "";
        public string filePath = "";
        public string fileName = "";
        public string md5 = "";
        public string imageMd5 = "";
        public string fileId = "";
        public string imageId = "";
    }
}
