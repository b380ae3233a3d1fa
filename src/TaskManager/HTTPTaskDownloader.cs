/*
 * Fetches a batch of images over HTTP in one request and splits the returned byte stream into
 * named images. BeginDownloadThread runs on the caller's thread and returns the result directly.
 * It asks the server for the bytes stored under imgMess.key, then slices them by the lengths
 * listed in imgMess.pictures. Any error along the way is logged and turns into a null result. The
 * current message and result live in fields, so one instance handles one request at a time. Status
 * changes are published through Events, which must be set before a status event is raised.
 */
using LabelWorkStation.Models.Entities;
using LabelWorkStation.Models.Enum;
using LabelWorkStation.Models.WebApi;
using LabelWorkStation.Utility;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LabelWorkStation.TaskManager
{
    public class HTTPTaskDownloader
    {
        public HTTPTaskDownloader()
        {
            this._httpHelper = new HttpHelper(Config.URLController.BaseURL);
            _downOver = false;
            // The instance subscribes its own handlers to its own events, so raising them in this
            // class always finds a subscriber.
            this.DownloadCompleteEvent +=downLoader_DownloadCompleteEvent;
            this.DownloadStatusChangeEvent += downLoader_DownloadStatusChangeEvent;
        }

        public IEventAggregator Events
        {
            get; set;
        }

        // 包含名称和图片二进制流的数据集合
        private ImgData _imgData;
        //标记当前线程是否已经完成
        private bool _downOver;
        //包含数据的key和picture(名称和数据字节长度的字典)
        private ImgMess _imgMess;
        //HTTP请求相关函数
        private HttpHelper _httpHelper;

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
        public ImgData BeginDownloadThread(ImgMess imgMess)
        {
            try
            {
                // The result object is replaced on every call, so data from an earlier request is
                // never mixed into a new one.
                _imgMess = imgMess;
                _imgData = new ImgData();
                //HTTP传字节流
                byte[] allInfo = this.GetImgInfo(_imgMess.key);
                // 拆分字节流，出错时为 null
                return this.GetImgData(allInfo);
            }
            catch (Exception ex)
            {
                RuntimeLogger.LogException(ex, "HTTP下载线程出错",
                    "HTTPTaskDownloader", "BeginDownloadThread()");
                return null;
            }
            finally
            {
                // Raised in finally, after the return value has been computed, whether the request
                // and the split succeeded or failed.
                DownloadCompleteEvent("");
            }
        }

        /// <summary>
        /// 发送HTTP请求
        /// </summary>
        private byte[] GetImgInfo(string key)
        {
            try
            {
                Dictionary<string, string> parameters = new Dictionary<string,string>();
                // The key is the only request parameter. On any exception null is returned, and
                // when pictures is not empty, GetImgData then fails on Skip and also returns null.
                parameters.Add("key",key);
                string resUrl = "";
                return _httpHelper.Get(parameters, resUrl);
            }
            catch (Exception ex)
            {
                RuntimeLogger.LogException(ex, "获取字节流详情出错",
                    "HTTPTaskDownloader", "GetImgInfo()");
                return null;
            }
        }


        /// <summary>
        /// 根据得到的字节流和partition获取ImgData对象
        /// </summary>
        private ImgData GetImgData(byte[] allInfo)
        {
            try
            {
                // Pictures sit back to back in the stream in the order of _imgMess.pictures, and
                // length is the running offset. For example, lengths 100 and 250 give slices of
                // bytes 0 to 99 and 100 to 349. If the stream is shorter than the listed lengths,
                // Take returns fewer bytes without raising an error.
                int length = 0;
                foreach (var p in _imgMess.pictures)
                {
                    byte[] newByte = allInfo
                        .Skip(length)
                        .Take(p.length)
                        .ToArray();
                    ImgNameByte imgNameByte = new ImgNameByte();
                    imgNameByte.Name = p.name;
                    imgNameByte.Byte = newByte;
                    _imgData.Data.Add(imgNameByte);
                    length += p.length;
                }
                if (_imgData != null && _imgData.PlotContent.Length > 0)
                {
                    RuntimeLogger.LogInfo("获取信息成功");
                }

                return _imgData;
            }
            catch (Exception ex)
            {
                RuntimeLogger.LogException(ex, "字节流数据转换出错",
                    "HTTPTaskDownloader", "GetImgData()");
                return null;
            }
        }

        private void downLoader_DownloadStatusChangeEvent(string imagePath, PkgDldStatus status)
        {
            // 发出下载状态变更事件
            Events.Publish(new TaskDldStatusChangeEvent { ImagePath = imagePath, DldStatus = status }, action => action());
            
        }
        private void downLoader_DownloadCompleteEvent(string downloaderKey)
        {

        }
    }
}
