/*
 * Keeps a single shared pool of TaskUploader instances keyed "_UpLoader_0" up to
 * "_UpLoader_{n-1}", each with a busy flag. UploadPkg takes a free uploader, marks it busy and
 * starts it. When the uploader reports back, the handler updates the success and failure counts in
 * TipMessage under a lock and frees the uploader. Once success plus failure equals DgkCount, it
 * shows a summary on the UI thread and publishes WorkSpaceMsgToDataSource. InitTaskUploaders must
 * run before any upload, and every lookup assumes the keys run contiguously from 0.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;
using LabelWorkStation.CommonModule;
using LabelWorkStation.Models.Enum;
using LabelWorkStation.Utility;

namespace LabelWorkStation.TaskManager
{
    public class TaskUploaderContainer
    {
        /// <summary>
        /// Protected, so the shared instance comes from GetContainer.
        /// </summary>
        protected TaskUploaderContainer()
        {

        }


        Dictionary<string, TaskUploader> _taskUploaders = new Dictionary<string, TaskUploader>();
        Dictionary<string, bool> _isUploaderBusy = new Dictionary<string, bool>();


        /// <summary>
        /// Read once, when the single instance is built; later changes to Config do not resize the
        /// pool.
        /// </summary>
        int _uploaderCount = Config.PkgUploaderCount;
        bool _isInited = false;
        // 上传器在各自线程中完成，计数和状态的更新需互斥
        readonly object _statusLock = new object();

        public IEventAggregator Events { get; set; }

        static TaskUploaderContainer _container = null;

        public static TaskUploaderContainer GetContainer()
        {

            // The instance is created lazily on the first call without any locking.
            if (_container == null)
            {
                _container = new TaskUploaderContainer();
            }

            return _container;
        }

        public void InitTaskUploaders()
        {
            if (_isInited)
            {
                RuntimeLogger.LogError("上传器不可重复初始化", "TaskUploaderContainer", "InitTaskUploaders");
                return;
            }
            try
            {
                // A repeat call rebuilds both dictionaries rather than failing on duplicate keys
                // in Add.
                if (_taskUploaders.Count > 0)
                {
                    _taskUploaders = new Dictionary<string, TaskUploader>();
                    _isUploaderBusy = new Dictionary<string, bool>();

                }
                for (int i = 0; i < _uploaderCount; i++)
                {
                    // Every lookup depends on this key format; for example, a count of 3 yields
                    // _UpLoader_0, _UpLoader_1 and _UpLoader_2.
                    var key = "_UpLoader_" + i;
                    var uploader = new TaskUploader(key);
                    _taskUploaders.Add(key, uploader);
                    _isUploaderBusy.Add(key, false);
                    uploader.UploadStatusChangeEvent += upLoader_UploadStatusChangeEvent;
                }
                RuntimeLogger.LogInfo(string.Format("初始化了{0}个上传器", _uploaderCount));
            }
            catch (Exception ex)
            {
                RuntimeLogger.LogException(ex, "初始化上传器出错");
            }
        }

        /// <summary>
        /// Runs on each uploader's worker thread; the lock serializes the counter and flag updates
        /// when uploads finish together.
        /// </summary>
        protected void upLoader_UploadStatusChangeEvent(string uploaderKey, PkgUldStatus status)
        {
            lock (_statusLock)
            {
                if (status == PkgUldStatus.Uploaded)
                {
                    TipMessage.DgkSuc++;
                }
                else if (status == PkgUldStatus.UploadFail)
                {
                    TipMessage.DgkFail++;
                }
                _isUploaderBusy[uploaderKey] = false;
                // The summary fires only when every expected item is counted; for example, with
                // DgkCount 5, four successes and one failure trigger it.
                if (TipMessage.DgkCount == TipMessage.DgkSuc + TipMessage.DgkFail)
                {
                    var count = TipMessage.DgkCount;
                    var suc = TipMessage.DgkSuc;
                    var fail = TipMessage.DgkFail;
                    TipMessage.CloseWindow();
                    // Dispatcher.Invoke blocks this worker thread, which still holds _statusLock,
                    // until the UI thread has shown the message and published the event.
                    TipMessage.that.Dispatcher.Invoke(() => {
                        TipMessage.Show("提示", string.Concat("标注文件，提交完成\n 共计:", count,"\n成功回传:",suc,"\n失败回传:",fail), @"../../IconPic/提示.png", WindowType.WorkSpace);
                        Models.MessageEvent.WorkSpaceMsgToDataSource message = new Models.MessageEvent.WorkSpaceMsgToDataSource();
                        // The publish action simply runs the handler, so handlers execute on the
                        // UI thread here.
                        Events.Publish(message, action => action());
                    });
                }
            }
        }

        /// <summary>
        /// If every uploader is busy, the message is not uploaded and no event is raised; callers
        /// can check HasFreeUploader first.
        /// </summary>
        public void UploadPkg(Models.WebApi.Req_Submit message)
        {
            TaskUploader uploader = GetFreeUploader();
            if (uploader != null)
            {
                _isUploaderBusy[uploader.UploaderKey] = true;
                uploader.BeginUpload(message);
            }
        }

        public bool HasBusyUploader()
        {
            // Walks the indices from the highest down, building keys from the index; a gap in the
            // numbering would throw KeyNotFoundException.
            for (var i = _isUploaderBusy.Count - 1; i >= 0; i--)
            {
                if (_isUploaderBusy["_UpLoader_" + i])
                {
                    return true;
                }
            }
            return false;
        }

        public bool HasFreeUploader()
        {
            for (var i = _isUploaderBusy.Count - 1; i >= 0; i--)
            {
                if (!_isUploaderBusy["_UpLoader_" + i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers the highest index; for example, with three uploaders and _UpLoader_2 busy, it
        /// returns _UpLoader_1. It returns null when all are busy.
        /// </summary>
        private TaskUploader GetFreeUploader()
        {
            for (var i = _taskUploaders.Count - 1; i >= 0; i--)
            {
                string key = _taskUploaders["_UpLoader_" + i].UploaderKey;
                if (!_isUploaderBusy[key])
                {
                    return _taskUploaders["_UpLoader_" + i];
                }
            }

            foreach (var item in _taskUploaders)
            {
                string key = item.Value.UploaderKey;
                if (!_isUploaderBusy[key])
                {
                    return item.Value;
                }
            }
            return null;
        }
    }
}
