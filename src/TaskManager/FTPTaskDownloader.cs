/*
 * Downloads one file from an FTP server into a local folder on a worker thread and reports
 * progress through two events. BeginDownloadThread stores the remote path and the target folder in
 * properties, creates the folder, then starts GetAllFilesHandle on a new thread. The worker reads
 * those same properties, so each instance serves one download at a time: a second call while the
 * thread runs overwrites the paths it is using. The worker raises a status change to Downloading,
 * then Success or Fail, and raises the completion event with DownloaderKey from a finally block so
 * the owner can mark this downloader free.
 */
using LabelWorkStation.Models.Entities;
using LabelWorkStation.Models.Enum;
using LabelWorkStation.Utility;
using System;
using System.IO;
using System.Threading;

namespace LabelWorkStation.TaskManager
{
    public class FTPTaskDownloader
    {
        public FTPTaskDownloader(string downloaderKey)
        {
            this.DownloaderKey = downloaderKey;
            // The client is built once per downloader from the FTP settings in Config, so every
            // download made by this instance uses the same host and account.
            this.Client  = new FTPHelper(Config.FTPStorage.Host, Config.FTPStorage.Port, Config.FTPStorage.Account, Config.FTPStorage.Password);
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
        /// <param name="imgPath">FTP 图像路径</param>
        /// <param name="localPath">本地保存文件夹</param>
        public void BeginDownloadThread(string imgPath, string localPath)
        {
            // 设置本次任务的下载文件时需要用到的参数
            this.ImgPath = imgPath;
            this.DownloadFilePath = localPath;
            // The folder is created on the calling thread before the worker starts, so the worker
            // can write the file into it without checking again.
            if (!Directory.Exists(DownloadFilePath))
            {
                Directory.CreateDirectory(DownloadFilePath);
            }
            // 获取保存本地 包 的文件夹的路径
            this.PkgFolderPath = DownloadFilePath;

            // A new Thread is a foreground thread by default, so a download in progress keeps the
            // process alive until it ends.
            Thread thread = new Thread(GetAllFilesHandle);
            thread.Start();
        }


        #region ======对象属性======
        /// <summary>
        /// 获取或设置FTP 客户端对象
        /// </summary>
        public FTPHelper Client
        {
            get;set;
        }

        /// <summary>
        /// 需下载的图像数据压缩包
        /// </summary>
        public string ImgPath {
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
        /// 获取对象处理操作
        /// </summary>
        private void GetSingleFileHandle()
        {
            if (Directory.Exists(PkgFolderPath))
            {
                RuntimeLogger.LogInfo(String.Format("{0} 已存在：{1}", ImgPath, PkgFolderPath));
                DownloadStatusChangeEvent(ImgPath, PkgDldStatus.Success);
            }
            else
            {
                DownloadStatusChangeEvent(ImgPath, PkgDldStatus.Downloading);
                try
                {
                    Client.FtpDownload(ImgPath, DownloadFilePath, true);
                    RuntimeLogger.LogInfo(String.Format("下载{0}成功,位于{1}", ImgPath, DownloadFilePath));
                    // 文件解压
                    string errInfo = "";
                    ZipFileUtil.UnZipFile(DownloadFilePath, PkgFolderPath, ref errInfo);
                    if(!String.IsNullOrEmpty(errInfo))
                    {
                        RuntimeLogger.LogError(String.Format("解压错误：{0}——error:{1}", ImgPath, errInfo));
                        throw new Exception();
                    }
                    RuntimeLogger.LogInfo(String.Format("解压{0}成功，位于{1}", ImgPath, PkgFolderPath));
                    DownloadStatusChangeEvent(ImgPath, PkgDldStatus.Success);
                }
                catch (Exception ex)
                {
                    RuntimeLogger.LogException(ex, String.Format("下载对象{0}失败.", ImgPath));
                    DirectoryInfo dir = new DirectoryInfo(PkgFolderPath);
                    if (dir.Exists)
                    {
                        dir.Delete(true);
                    }
                    DownloadStatusChangeEvent(ImgPath, PkgDldStatus.Fail);
                }
            }
            DownloadCompleteEvent(DownloaderKey);
        }


        /// <summary>
        /// 存储的是原始图像
        /// </summary>
        private void GetAllFilesHandle()
        {
            DownloadStatusChangeEvent(ImgPath, PkgDldStatus.Downloading);
            try
            {
                // The local file keeps the remote file name inside the download folder. For
                // example, ImgPath "/a/b/c.zip" with folder "D:/cache" gives local path
                // "D:/cache/c.zip".
                string filename = Path.GetFileName(ImgPath);

                string localfilepath = Path.Combine(DownloadFilePath, filename); //本地路径
                string ftppath = ImgPath;         //对应的ftp路径

                // Returning here still runs the finally block, so the completion event fires and
                // the downloader is freed, but no Success or Fail status follows the Downloading
                // one.
                if (localfilepath == "" ||localfilepath == null || ftppath == "" || ftppath == null) return; //若两路径中存在为空或者null   则直接退出函数
                // Any local file with the same name counts as already downloaded, and its content
                // is not checked.
                if (File.Exists(localfilepath))
                {
                    RuntimeLogger.LogInfo(String.Format("{0} 已存在：{1}", ImgPath, localfilepath));
                    DownloadStatusChangeEvent(ImgPath, PkgDldStatus.Success);
                    return;
                }
                

                Client.FtpDownload(ftppath, localfilepath, true);
                RuntimeLogger.LogInfo(String.Format("下载{0}成功,位于{1}", ImgPath, DownloadFilePath));
                
                DownloadStatusChangeEvent(ImgPath, PkgDldStatus.Success);
            }
            catch (Exception ex)
            {
                RuntimeLogger.LogException(ex, String.Format("下载对象{0}失败.", ImgPath));
                // The local path is rebuilt here because the locals from the try block are out of
                // scope. Removing the partial file keeps the existence check on a later attempt
                // from reporting it as a finished download.
                FileInfo file = new FileInfo(Path.Combine(DownloadFilePath, Path.GetFileName(ImgPath)));
                if (file.Exists)
                {
                    file.Delete();
                }
                DownloadStatusChangeEvent(ImgPath, PkgDldStatus.Fail);
            }
            finally
            {
                // Raised in finally so the container's busy flag is cleared after success, failure
                // and early return alike.
                DownloadCompleteEvent(DownloaderKey);
            }
           
        }

        #endregion
    }
}
