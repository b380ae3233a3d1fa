/*
 * Keeps a fixed pool of downloaders, OSS or FTP depending on Config.OperationMode, and hands each
 * download request to a free one. One shared instance is reached through GetContainer.
 * InitTaskDownloaders must run before DownloadPkg: it creates Config.PkgDownloaderCount
 * downloaders keyed "_DownLoader_0" upward and marks them all free. DownloadPkg picks a free
 * downloader, flags it busy and starts it, and the downloader's completion event clears that flag.
 * Status events are republished through Events and counted for the tip window. DownloadPkg returns
 * without starting anything when no downloader is free.
 */
using Aliyun.OSS;
using LabelWorkStation.Models.Entities;
using LabelWorkStation.Models.Enum;
using LabelWorkStation.Utility;
using System;
using System.Collections.Generic;
using LabelWorkStation.CommonModule;
using Caliburn.Micro;

namespace LabelWorkStation.TaskManager
{
    /// <summary>
    /// 任务下载操作类。
    /// </summary>
    public class TaskDownloaderContainer 
    {
        #region ======对象属性========

        /// <summary>
        /// Must be set before any download starts, because the status handler publishes through it
        /// with no null check.
        /// </summary>
        public IEventAggregator Events
        {
            get; set;
        }

        /// <summary>
        /// 单例模式，下载器对象
        /// </summary>
        private static TaskDownloaderContainer _container = null;

        #endregion


        #region ======委托定义======
        /// <summary>
        /// 定义任务下载器文件下载完成事件委托
        /// </summary>
        /// <param name="downloaderKey">下载器主键</param>
        public delegate void DownloadCompleteEventHandler(string downloaderKey);

        /// <summary>
        /// 定义任务下载器文件状态变更事件委托
        /// </summary>
        /// <param name="imgPath">图像路径</param>
        /// <param name="status">事件类型</param>
        public delegate void DownloadStatusChangeEventHandler(string imgPath, PkgDldStatus status);
        #endregion

        #region ======方法定义======
        private Dictionary<string, TaskDownloader> _taskDownloaders = new Dictionary<string, TaskDownloader>();
        private Dictionary<string, FTPTaskDownloader> _ftpTaskDownloaders = new Dictionary<string, FTPTaskDownloader>();
        /// <summary>
        /// Shared by both modes and keyed by the same names as the downloader dictionaries, so a
        /// downloader's key finds its flag whichever mode is active.
        /// </summary>
        private Dictionary<string, bool> _isDownloaderBusy = new Dictionary<string, bool>();
        /// <summary>
        /// Read once, when the container is constructed.
        /// </summary>
        private int _downloaderCount = Config.PkgDownloaderCount;
        private bool _isInited = false;
        // 下载器在各自线程中完成，计数和状态的更新需互斥
        private readonly object _statusLock = new object();

        protected TaskDownloaderContainer()
        {

        }
        /// <summary>
        /// 获取中心类
        /// </summary>
        /// <returns></returns>
        public static TaskDownloaderContainer GetContainer()
        {
            // Creates the single instance on the first call. The constructor is protected, so
            // outside code obtains the container here.
            if (_container == null)
            {
                _container = new TaskDownloaderContainer();
            }
            return _container;
        }

        /// <summary>
        /// 初始化化任务下载器
        /// </summary>
        public void InitTaskDownloaders()
        {
            if(_isInited)
            {
                // A repeated call only logs an error and leaves the existing pool untouched.
                RuntimeLogger.LogError("下载器不可重复初始化", "TaskDownloaderContainer", "InitTaskDownloaders"); 
                return;
            }
            try
            {
                // Any other mode value creates no downloaders. GetFreeDownloader then returns
                // null, and DownloadPkg does nothing.
                if(Config.OperationMode == "OSSMode")
                {
                    if (_taskDownloaders.Count > 0)
                    {
                        _taskDownloaders = new Dictionary<string, TaskDownloader>();
                        _isDownloaderBusy = new Dictionary<string, bool>();
                    }
                    for (int i = 0; i < _downloaderCount; i++)
                    {
                        // Keys run from "_DownLoader_0" to "_DownLoader_" plus count minus one;
                        // for example, a count of 3 gives _0, _1 and _2. HasBusyDownloader,
                        // HasFreeDownloader and GetFreeDownloader rebuild keys from indices, so
                        // the keys must stay contiguous from 0.
                        string downloaderKey = "_DownLoader_" + i;
                        TaskDownloader downLoader = new TaskDownloader(downloaderKey);
                        downLoader.DownloadCompleteEvent += downLoader_DownloadCompleteEvent;
                        downLoader.DownloadStatusChangeEvent += downLoader_DownloadStatusChangeEvent;
                        _taskDownloaders.Add(downloaderKey, downLoader);
                        _isDownloaderBusy.Add(downloaderKey, false);
                    }
                    RuntimeLogger.LogInfo(String.Format("初始化了{0}个下载器", _downloaderCount));
                }
                else if(Config.OperationMode == "FTPMode")
                {
                    if (_ftpTaskDownloaders.Count > 0)
                    {
                        _ftpTaskDownloaders = new Dictionary<string, FTPTaskDownloader>();
                        _isDownloaderBusy = new Dictionary<string, bool>();
                    }
                    for (int i = 0; i < _downloaderCount; i++)
                    {
                        string downloaderKey = "_DownLoader_" + i;
                        FTPTaskDownloader downLoader = new FTPTaskDownloader(downloaderKey);
                        downLoader.DownloadCompleteEvent += downLoader_DownloadCompleteEvent;
                        downLoader.DownloadStatusChangeEvent += downLoader_DownloadStatusChangeEvent;
                        _ftpTaskDownloaders.Add(downloaderKey, downLoader);
                        _isDownloaderBusy.Add(downloaderKey, false);
                    }
                    RuntimeLogger.LogInfo(String.Format("初始化了{0}个下载器", _downloaderCount));
                }

            }
            catch (Exception ex)
            {
                RuntimeLogger.LogException(ex, "初始化下载器出错");
            }
        }

        #region ======事件集======
        /// <summary>
        /// 文件下载状态变更事件处理
        /// </summary>
        /// <param name="imagePath"></param>
        /// <param name="status"></param>
        private void downLoader_DownloadStatusChangeEvent(string imagePath, PkgDldStatus status)
        {
            // 发出下载状态变更事件
            Events.Publish(new TaskDldStatusChangeEvent { ImagePath = imagePath, DldStatus = status },action => action());

            #region CommonModule提示框处理
            // Downloaders raise status events on their worker threads, so the shared tip counters
            // are updated under the lock. A DgkCount of 0 means nothing is being tracked.
            // Downloading changes no counter. For example, with DgkCount 3, two successes and one
            // failure make the sum 3, and an open tip window is closed.
            lock (_statusLock)
            {
                if (TipMessage.DgkCount == 0) return;
                else if(status == PkgDldStatus.Fail) TipMessage.DgkFail++;
                else if(status == PkgDldStatus.Success) TipMessage.DgkSuc++;
                if (TipMessage.DgkCount == TipMessage.DgkSuc + TipMessage.DgkFail)
                {
                    if (TipMessage.isOpen == true) TipMessage.CloseWindow();
                }
            }
            #endregion
        }
        #endregion

        public void DownloadPkg(string imagePath, string localPath)
        {
            // 获取空闲的下载器
            dynamic downLoader = GetFreeDownloader();
            if(downLoader != null)
            {
                // The flag is set before the downloader starts. Completion raised on this same
                // call, as happens for a rejected OSS key, therefore clears it rather than being
                // overwritten afterwards.
                _isDownloaderBusy[downLoader.DownloaderKey] = true;
                downLoader.BeginDownloadThread(imagePath, localPath);
            }
        }

        private void downLoader_DownloadCompleteEvent(string downloaderKey)
        {
            lock (_statusLock)
            {
                // Runs on the downloader's worker thread, so the flag is cleared under the same
                // lock used for the status counters.
                _isDownloaderBusy[downloaderKey] = false;
            }
        }


        public bool HasBusyDownloader()
        {
            // Scans from the highest index down and stops at the first busy flag. With no
            // downloaders it returns false.
            for (int i = _isDownloaderBusy.Count - 1; i >= 0; i--)
            {
                if (_isDownloaderBusy["_DownLoader_" + i])
                {
                    return true;
                }
            }
            return false;
        }
        public bool HasFreeDownloader()
        {
            for (int i = _isDownloaderBusy.Count - 1; i >= 0; i--)
            {
                if (!_isDownloaderBusy["_DownLoader_" + i])
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Prefers the highest free index. With three downloaders all free it returns
        /// "_DownLoader_2", and when all are busy or the mode matches neither branch it returns
        /// null.
        /// </summary>
        private dynamic GetFreeDownloader()
        {
            if(Config.OperationMode == "OSSMode")
            {
                for (int i = _taskDownloaders.Count - 1; i >= 0; i--)
                {
                    if (!_isDownloaderBusy[_taskDownloaders["_DownLoader_" + i].DownloaderKey])
                    {
                        return _taskDownloaders["_DownLoader_" + i];
                    }
                }
            }
            else if(Config.OperationMode == "FTPMode")
            {
                for (int i = _ftpTaskDownloaders.Count - 1; i >= 0; i--)
                {
                    if (!_isDownloaderBusy[_ftpTaskDownloaders["_DownLoader_" + i].DownloaderKey])
                    {
                        return _ftpTaskDownloaders["_DownLoader_" + i];
                    }
                }
            }

            return null;
        }




        #endregion
    }
}
