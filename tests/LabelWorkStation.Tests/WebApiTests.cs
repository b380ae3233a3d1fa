/*
 * Tests for the HTTP image data downloader and the label uploader. The image test expects the
 * returned bytes to be split into pictures by the requested lengths, and a null result for an
 * unknown key. The upload tests wait on the status event and expect Uploaded for valid JSON. They
 * expect UploadFail both for text that is not JSON and for an invalid URL.
 */
using LabelWorkStation.Models.Enum;
using LabelWorkStation.Models.WebApi;
using LabelWorkStation.TaskManager;
using LabelWorkStation.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LabelWorkStation.Tests
{
    public class WebApiTests
    {
        [Fact]
        public void ImageDataIsSplitByPictureLengths()
        {
            string key = Guid.NewGuid().ToString("N");
            // The two files in this folder are the data for the key, 3 and 5 bytes, read in the
            // order 1.jpg then 2.jpg.
            string folder = Path.Combine(DownloaderTests.StubData, "imgdata", key);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "1.jpg"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(folder, "2.jpg"), new byte[] { 4, 5, 6, 7, 8 });
            var pictures = new List<ImgPicture> { new ImgPicture { name = "front.jpg", length = 3 }, new ImgPicture { name = "side.jpg", length = 5 } };

            var imgData = new HTTPTaskDownloader().BeginDownloadThread(new ImgMess { key = key, pictures = pictures });
            // The lengths 3 and 5 split the eight bytes so that front.jpg gets {1,2,3} and
            // side.jpg gets {4,5,6,7,8}, and each picture keeps its requested name.
            Assert.Equal(new[] { "front.jpg", "side.jpg" }, imgData.Data.Select(d => d.Name));
            Assert.Equal(new byte[] { 1, 2, 3 }, imgData.Data[0].Byte);
            Assert.Equal(new byte[] { 4, 5, 6, 7, 8 }, imgData.Data[1].Byte);

            // 未知的 key：请求失败，没有图像数据
            Assert.Null(new HTTPTaskDownloader().BeginDownloadThread(new ImgMess { key = "unknown", pictures = pictures }));
        }

        // 与 InitTaskUploaders、UploadPkg 相同的创建、挂接和调用方式
        private static string Upload(string jsonData)
        {
            string result = null;
            var done = new ManualResetEvent(false);
            var uploader = new TaskUploader("_UpLoader_0");
            // The uploader reports the result only through this event, so the helper blocks until
            // it fires or 10 seconds pass.
            uploader.UploadStatusChangeEvent += (uploaderKey, status) => { result = uploaderKey + " " + status; done.Set(); };
            uploader.BeginUpload(new Req_Submit { JsonData = jsonData });
            Assert.True(done.WaitOne(10000));
            return result;
        }

        [Fact]
        public void LabelJsonIsPostedAndRefusedJsonFails()
        {
            // A Guid in the JSON makes the posted content unique, so it can be found among earlier
            // submissions.
            string json = "{\"imageKey\":\"" + Guid.NewGuid().ToString("N") + "\",\"rects\":[[1,2,30,40]]}";
            Assert.Equal("_UpLoader_0 " + PkgUldStatus.Uploaded, Upload(json));
            string kept = Path.Combine(DownloaderTests.StubData, "plotcontent");
            // An accepted submission is expected to be kept as a file in the plotcontent folder.
            Assert.Contains(json, Directory.GetFiles(kept).Select(File.ReadAllText));

            Assert.Equal("_UpLoader_0 " + PkgUldStatus.UploadFail, Upload("rects: 1 2 30 40"));

            // 提交出错（地址无效）：同样报告失败
            string url = Config.URLController.PostPlotContentURL;
            Config.URLController.PostPlotContentURL = url + "_missing";
            try
            {
                Assert.Equal("_UpLoader_0 " + PkgUldStatus.UploadFail, Upload(json));
            }
            finally
            {
                // The URL is static configuration, so it is restored in a finally block to keep
                // later tests from posting to the invalid address.
                Config.URLController.PostPlotContentURL = url;
            }
        }
    }
}
