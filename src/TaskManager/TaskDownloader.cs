/*
 * Downloads one object from Aliyun OSS into a local cache folder and unzips it next to the
 * archive, on a worker thread, reporting status through two events. BeginDownloadThread first
 * rejects object names that would resolve outside the cache folder. It then derives the archive
 * path and the "_zip" extraction folder, creates the parent directory and starts GetObjectHandle
 * on a new thread. The worker reads OssKey, DownloadFilePath and PkgFolderPath as set by that
 * call, so each instance serves one download at a time. After the download it raises status
 * changes, then the completion event with DownloaderKey so the owner can free this downloader.
 */
using Aliyun.OSS;
using LabelWorkStation.Models.Entities;
using LabelWorkStation.Models.Enum;
using LabelWorkStation.Utility;
using System;
using System.IO;
using System.Threading;

namespace LabelWorkStation.TaskManager
{
    public class TaskDownloader
    {
        public TaskDownloader(string downloaderKey)
        {
            this.DownloaderKey = downloaderKey;
            // The client and the bucket are taken from Config once per downloader, and all
            // downloads by this instance use them.
            this.Client  = new OssClient(Config.OSSStorage.EndPoint, Config.OSSStorage.AccessKeyID, Config.OSSStorage.AccessKeySecret);
            this.BucketName = Config.OSSStorage.DefaultStoreBucket;
        }

        /// <summary>
        /// 获取或设置下载器主键
        /// </summary>
        public string DownloaderKey {
            get;set;
        }

        /// <summary>
        /// 任务下载器文件下载完成事件
        /// </summary>
        public event TaskDownloaderContainer.DownloadCompleteEventHandler DownloadCompleteEvent;

        /// <summary>
        /// 任务下载器状态变更事件
        /// </summary>
        public event TaskDownloaderContainer.DownloadStatusChangeEventHandler DownloadStatusChangeEvent;

        /// <summary>
        /// 开始下载线程
        /// </summary>
        /// <param name="ossKey">OSS 对象名称</param>
        /// <param name="localPath">本地保存文件夹（未使用，保存路径取自配置）</param>
        public void BeginDownloadThread(string ossKey, string localPath)
        {
            // 设置本次任务的下载文件时需要用到的参数
            this.OssKey = ossKey;
            // A rejected key is reported as Fail and completion is raised on the caller's thread
            // without starting a worker, so the owner sees the downloader freed before this method
            // returns.
            if (!IsInsideFolder(Config.LocalTempCachePathWithDate, ossKey))
            {
                RuntimeLogger.LogError(String.Format("对象名称无效：{0}", ossKey));
                DownloadStatusChangeEvent(ossKey, PkgDldStatus.Fail);
                DownloadCompleteEvent(DownloaderKey);
                return;
            }
            // 获取保存本地的路径
            this.DownloadFilePath = Path.Combine(Config.LocalTempCachePathWithDate, ossKey).Replace('\\', '/');
            // 获取保存本地 包 的文件夹的路径
            this.PkgFolderPath = DownloadFilePath + "_zip";


            // 创建文件夹
            int pos = this.DownloadFilePath.LastIndexOf('/');
            // In the example above, folder is "C:/cache/a". It is created so that File.Open in the
            // worker can create the archive there.
            string folder = this.DownloadFilePath.Substring(0,pos);
            if(!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            Thread thread = new Thread(GetObjectHandle);
            thread.Start();
        }


        #region ======对象属性======
        /// <summary>
        /// 获取或设置OSS 客户端对象
        /// </summary>
        public OssClient Client
        {
            get;set;
        }

        /// <summary>
        /// 存储空间名称
        /// </summary>
        public string BucketName {
            get;set;
        }

        /// <summary>
        /// 需下载的对象名称
        /// </summary>
        public string OssKey {
            get;set;
        }

        /// <summary>
        /// 获取或设置下载对象保存的路径
        /// </summary>
        public string DownloadFilePath {
            get;set;
        }

        /// <summary>
        /// 包文件解压后文件夹
        /// </summary>
        public string PkgFolderPath
        {
            get; set;
        }

        #endregion

        #region ======方法定义======
        /// <summary>
        /// Resolves both paths to absolute form and accepts the target only if it starts with the
        /// base folder. An empty base means the current directory, and an empty relative path is
        /// rejected. The trailing separator keeps base "C:\cache" from accepting "C:\cache2\x". For
        /// example, key "../x.zip" resolves to "C:\x.zip" and is rejected. A rooted key replaces
        /// the base in Path.Combine and passes only if it lies inside the base anyway. The
        /// comparison ignores case, as Windows paths do.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string relativePath)
        {
            if (String.IsNullOrEmpty(relativePath)) return false;
            string baseFull = Path.GetFullPath(String.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string targetFull = Path.GetFullPath(Path.Combine(baseFull, relativePath));
            return targetFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取对象处理操作
        /// </summary>
        private void GetObjectHandle()
        {
            // An existing extraction folder counts as a finished download. Nothing is fetched in
            // that case, and the folder's content is not checked.
            if (Directory.Exists(PkgFolderPath))
            {
                RuntimeLogger.LogInfo(String.Format("{0} 已存在：{1}", OssKey, PkgFolderPath));
                DownloadStatusChangeEvent(OssKey, PkgDldStatus.Success);
            }
            else
            {
                DownloadStatusChangeEvent(OssKey, PkgDldStatus.Downloading);
                try
                {
                    var ossObject = Client.GetObject(BucketName, OssKey);
                    using (var requestStream = ossObject.Content)
                    {
                        // The object stream is copied in 1 KB chunks until Read returns 0, which
                        // marks the end of the stream.
                        byte[] buf = new byte[1024];
                        using (var fs = File.Open(DownloadFilePath, FileMode.OpenOrCreate))
                        {
                            var len = 0;
                            // 通过输入流将文件的内容读取到文件或者内存中。
                            while ((len = requestStream.Read(buf, 0, buf.Length)) != 0)
                            {
                                fs.Write(buf, 0, len);
                            }
                        }
                    }
                    RuntimeLogger.LogInfo(String.Format("下载{0}成功,位于{1}", OssKey, DownloadFilePath));
                    // 文件解压
                    string errInfo = "";
                    ZipFileUtil.UnZipFile(DownloadFilePath, PkgFolderPath, ref errInfo);
                    // The unzip helper reports errors through errInfo rather than by throwing.
                    // Throwing here sends those errors into the same cleanup path as download
                    // failures.
                    if(!String.IsNullOrEmpty(errInfo))
                    {
                        RuntimeLogger.LogError(String.Format("解压错误：{0}——error:{1}", OssKey, errInfo));
                        throw new Exception();
                    }
                    RuntimeLogger.LogInfo(String.Format("解压{0}成功，位于{1}", OssKey, PkgFolderPath));
                    DownloadStatusChangeEvent(OssKey, PkgDldStatus.Success);
                }
                catch (Exception ex)
                {
                    RuntimeLogger.LogException(ex, String.Format("下载对象{0}失败.", OssKey));
                    // Deleting the partly extracted folder keeps the existence check at the start
                    // of a later run from treating the package as done. The downloaded archive
                    // file is left in place.
                    DirectoryInfo dir = new DirectoryInfo(PkgFolderPath);
                    if (dir.Exists)
                    {
                        dir.Delete(true);
                    }
                    DownloadStatusChangeEvent(OssKey, PkgDldStatus.Fail);
                }
            }
            // Raised after either branch so the container can mark this downloader free.
            DownloadCompleteEvent(DownloaderKey);
        }
        #endregion
    }
}
