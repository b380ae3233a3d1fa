/*
 * Walks through the workstation's main operations once from the command line. It downloads a task
 * package or an image, fetches image data over HTTP, uploads a label JSON file, and sends one line
 * to the gantry, printing each result. One auto-reset event is shared by every stage: each event
 * handler sets it, and the main thread blocks on it before moving on. The stages run strictly in
 * sequence, and the exit code is 0 once the gantry stage ends.
 */
using LabelWorkStation.Models.WebApi;
using LabelWorkStation.TaskManager;
using LabelWorkStation.Utility;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace LabelWorkStation.Example
{
    /// <summary>
    /// 示例：代替工作站主程序，按容器的方式创建、挂接下载器、上传器和龙门通讯，对命令行给出的输入各运行一次并打印状态
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // The five arguments are, in order: package or image, image key, picture list, label
            // JSON file and gantry line. Any other count prints the usage text and exits with code
            // 2.
            if (args.Length != 5)
            {
                Console.WriteLine("usage: LabelWorkStation.Example.exe <package or image> <image key> <name:length,...> <label json file> <gantry line>");
                return 2;
            }
            var done = new AutoResetEvent(false);

            // 任务包（OSSMode）或图像（FTPMode）下载
            TaskDownloaderContainer.DownloadStatusChangeEventHandler onStatus = (imgPath, status) => Console.WriteLine("download {0}: {1}", imgPath, status);
            TaskDownloaderContainer.DownloadCompleteEventHandler onComplete = downloaderKey => done.Set();
            string localPath = Path.Combine(Config.LocalTempCachePathWithDate, "images");
            // "OSSMode" selects the package downloader. Any other mode value falls through to the
            // FTP image downloader.
            if (Config.OperationMode == "OSSMode")
            {
                var downLoader = new TaskDownloader("_DownLoader_0");
                downLoader.DownloadCompleteEvent += onComplete;
                downLoader.DownloadStatusChangeEvent += onStatus;
                downLoader.BeginDownloadThread(args[0], localPath);
                // There is no timeout here, so the program waits as long as the downloader takes
                // to raise its completion event.
                done.WaitOne();
                // The package is unpacked into a folder named after the download path plus "_zip",
                // so this line prints that folder rather than the zip itself.
                Console.WriteLine("package folder: {0}_zip", downLoader.DownloadFilePath);
            }
            else
            {
                var downLoader = new FTPTaskDownloader("_DownLoader_0");
                downLoader.DownloadCompleteEvent += onComplete;
                downLoader.DownloadStatusChangeEvent += onStatus;
                downLoader.BeginDownloadThread(args[0], localPath);
                done.WaitOne();
                Console.WriteLine("image folder: {0}", localPath);
            }

            // HTTP 图像数据
            var pictures = args[2].Split(',').Select(p => p.Split(':')).Select(p => new ImgPicture { name = p[0], length = Convert.ToInt32(p[1]) }).ToList();
            // The picture list above comes from an argument such as "front.jpg:3,side.jpg:5",
            // which gives two pictures of 3 and 5 bytes. A non-numeric length or a missing colon
            // throws before any request is made. The call returns its result directly, and a null
            // result means the request failed.
            var imgData = new HTTPTaskDownloader().BeginDownloadThread(new ImgMess { key = args[1], pictures = pictures });
            if (imgData == null)
            {
                Console.WriteLine("image data {0}: failed", args[1]);
            }
            else
            {
                Console.WriteLine("image data {0}: {1} pictures", args[1], imgData.Data.Count);
                foreach (var img in imgData.Data)
                {
                    Console.WriteLine("  {0}: {1} bytes", img.Name, img.Byte.Length);
                }
            }

            // 标注结果上传
            var uploader = new TaskUploader("_UpLoader_0");
            uploader.UploadStatusChangeEvent += (uploaderKey, status) => { Console.WriteLine("upload {0}: {1}", uploaderKey, status); done.Set(); };
            uploader.BeginUpload(new Req_Submit { JsonData = File.ReadAllText(args[3]) });
            // The upload gets at most 10 seconds; the program moves on whether or not a status
            // arrived.
            done.WaitOne(10000);

            // 龙门通讯
            var client = new TCPCommClient();
            client.TcpCallBack += () => { Console.WriteLine("gantry answered: {0}", Encoding.UTF8.GetString(client.MsgByteArr)); done.Set(); };
            client.Init();
            // The gantry address and port come from the application settings, not from the
            // arguments.
            client.SetSendIpAndPort(ConfigurationManager.AppSettings["GantryIP"], Convert.ToInt32(ConfigurationManager.AppSettings["GantryPort"]));
            client.ConnectSocket();
            // Connecting is asynchronous, so the short pause gives the socket time to connect
            // before receiving and sending.
            Thread.Sleep(500);
            // Receiving is started before the send so that the gantry's answer is caught by the
            // callback.
            client.ReceiveData();
            client.Send(args[4]);
            if (!done.WaitOne(5000))
            {
                Console.WriteLine("gantry: no answer");
            }
            client.Close();
            return 0;
        }
    }
}
