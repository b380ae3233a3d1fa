/*
 * Tests for the OSS and FTP downloaders and for initialising the downloader and uploader
 * containers. Each download test builds a downloader the way the containers do, waits on a
 * Recorder for its completion event, and then checks the exact sequence of status events and the
 * files on disk. Guid-based names keep runs apart, because packages and images left by earlier
 * runs stay cached. The container test changes the static Config.OperationMode, which other code
 * reads as well.
 */
using LabelWorkStation.Models.Enum;
using LabelWorkStation.TaskManager;
using LabelWorkStation.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace LabelWorkStation.Tests
{
    public class DownloaderTests
    {
        // 替身服务的数据文件夹（run.sh 创建）
        public const string StubData = "/tmp/labelws-stubs";
        /// <summary>
        /// Objects written under this folder are what the OSS downloader fetches for a key in the
        /// default bucket.
        /// </summary>
        private static readonly string Bucket = Path.Combine(StubData, "oss", Config.OSSStorage.DefaultStoreBucket);

        /// <summary>
        /// 记录下载器的状态变更和完成事件
        /// </summary>
        private class Recorder
        {
            /// <summary>
            /// Each status is recorded as "path Status", for example "task/abc.zip Success", which
            /// lets the tests compare whole sequences.
            /// </summary>
            public readonly List<string> Statuses = new List<string>();
            public string CompletedKey;
            private readonly ManualResetEvent _done = new ManualResetEvent(false);

            public void OnStatus(string imgPath, PkgDldStatus status) { Statuses.Add(imgPath + " " + status); }
            public void OnComplete(string downloaderKey) { CompletedKey = downloaderKey; _done.Set(); }
            /// <summary>
            /// The test fails if the completion event is not raised within 10 seconds; otherwise it
            /// returns the recorder for asserts.
            /// </summary>
            public Recorder Wait() { Assert.True(_done.WaitOne(10000)); return this; }
        }

        // 与 InitTaskDownloaders、DownloadPkg 相同的创建、挂接和调用方式
        private static Recorder DownloadFromOss(string ossKey)
        {
            var rec = new Recorder();
            var downLoader = new TaskDownloader("_DownLoader_0");
            downLoader.DownloadCompleteEvent += rec.OnComplete;
            downLoader.DownloadStatusChangeEvent += rec.OnStatus;
            // Packages land in the dated temp cache, which is the folder the tests then inspect.
            downLoader.BeginDownloadThread(ossKey, Config.LocalTempCachePathWithDate);
            return rec.Wait();
        }

        private static Recorder DownloadFromFtp(string imgPath, string localPath)
        {
            var rec = new Recorder();
            var downLoader = new FTPTaskDownloader("_DownLoader_0");
            downLoader.DownloadCompleteEvent += rec.OnComplete;
            downLoader.DownloadStatusChangeEvent += rec.OnStatus;
            downLoader.BeginDownloadThread(imgPath, localPath);
            return rec.Wait();
        }

        [Fact]
        public void OssPackageIsDownloadedAndUnzippedOnceThenTakenFromCache()
        {
            // A fresh key per run keeps a "_zip" folder left by an earlier run from turning this
            // download into a cache hit.
            string key = "task/" + Guid.NewGuid().ToString("N") + ".zip";
            Directory.CreateDirectory(Path.Combine(Bucket, "task"));
            using (var zip = ZipFile.Open(Path.Combine(Bucket, key), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("labels/img1.txt").Open()))
            {
                writer.Write("rect 1 2 3 4");
            }

            var rec = DownloadFromOss(key);
            // A fresh package reports Downloading first and then Success.
            Assert.Equal(new[] { key + " Downloading", key + " Success" }, rec.Statuses);
            Assert.Equal("_DownLoader_0", rec.CompletedKey);
            // The unpacked folder is the cache path plus the key plus "_zip", so "task/abc.zip"
            // unpacks into "task/abc.zip_zip".
            string pkgFolder = Path.Combine(Config.LocalTempCachePathWithDate, key) + "_zip";
            Assert.Equal("rect 1 2 3 4", File.ReadAllText(Path.Combine(pkgFolder, "labels", "img1.txt")));

            // 解压文件夹已存在：不再取对象
            File.Delete(Path.Combine(Bucket, key));
            // Only Success is reported this time, without Downloading, which shows the deleted
            // object was never requested.
            Assert.Equal(new[] { key + " Success" }, DownloadFromOss(key).Statuses);
        }

        [Fact]
        public void OssKeyOutsideCacheMissingObjectOrBadZipFails()
        {
            // A key that climbs out of the cache folder fails at once, with no Downloading status.
            Assert.Equal(new[] { "../x.zip Fail" }, DownloadFromOss("../x.zip").Statuses);

            string missing = Guid.NewGuid().ToString("N") + ".zip";
            // A missing object and a file that is not a zip both report Downloading and then Fail.
            Assert.Equal(new[] { missing + " Downloading", missing + " Fail" }, DownloadFromOss(missing).Statuses);

            string notZip = Guid.NewGuid().ToString("N") + ".zip";
            File.WriteAllText(Path.Combine(Bucket, notZip), "not a zip");
            Assert.Equal(new[] { notZip + " Downloading", notZip + " Fail" }, DownloadFromOss(notZip).Statuses);
            // A failed unzip must not leave a "_zip" folder behind, or a later call would treat it
            // as a cached package.
            Assert.False(Directory.Exists(Path.Combine(Config.LocalTempCachePathWithDate, notZip) + "_zip"));
            Assert.False(Directory.Exists(Path.Combine(Config.LocalTempCachePathWithDate, missing) + "_zip"));
        }

        [Fact]
        public void FtpImageIsDownloadedIntoLocalFolderOnce()
        {
            string name = Guid.NewGuid().ToString("N") + ".jpg";
            string remote = Path.Combine(StubData, "ftp", "images", name);
            Directory.CreateDirectory(Path.GetDirectoryName(remote));
            var bytes = new byte[] { 0xFF, 0xD8, 0x00, 0x01, 0xFF, 0xD9 };
            File.WriteAllBytes(remote, bytes);
            // A new local folder per run means the first download cannot find the image already
            // present.
            string localPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            var rec = DownloadFromFtp("images/" + name, localPath);
            Assert.Equal(new[] { "images/" + name + " Downloading", "images/" + name + " Success" }, rec.Statuses);
            Assert.Equal("_DownLoader_0", rec.CompletedKey);
            // The image is saved under its bare file name, directly inside the local folder.
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(localPath, name)));

            // 本地文件已存在：不再从 FTP 取
            File.Delete(remote);
            // Unlike the OSS case, a cached FTP image still reports Downloading before Success,
            // even though the remote file is gone.
            Assert.Equal(new[] { "images/" + name + " Downloading", "images/" + name + " Success" }, DownloadFromFtp("images/" + name, localPath).Statuses);

            Assert.Equal(new[] { "images/missing.jpg Downloading", "images/missing.jpg Fail" }, DownloadFromFtp("images/missing.jpg", localPath).Statuses);
            // 失败只影响本图像：已下载的图像留在本地文件夹
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(localPath, name)));
        }

        /// <summary>
        /// These empty subclasses give the test instances of both containers to call.
        /// </summary>
        private class TestDownloaderContainer : TaskDownloaderContainer { }

        private class TestUploaderContainer : TaskUploaderContainer { }

        [Theory]
        [InlineData("OSSMode")]
        [InlineData("FTPMode")]
        public void InitMakesFreeDownloadersAndUploaders(string operationMode)
        {
            // The mode is a static setting, so it stays changed for every test that runs
            // afterwards.
            Config.OperationMode = operationMode;
            var downloaders = new TestDownloaderContainer();
            // A new container has no free downloader until InitTaskDownloaders is called.
            Assert.False(downloaders.HasFreeDownloader());
            downloaders.InitTaskDownloaders();
            Assert.True(downloaders.HasFreeDownloader());
            Assert.False(downloaders.HasBusyDownloader());

            var uploaders = new TestUploaderContainer();
            uploaders.InitTaskUploaders();
            Assert.True(uploaders.HasFreeUploader());
            Assert.False(uploaders.HasBusyUploader());
        }
    }
}
