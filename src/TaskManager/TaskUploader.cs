/*
 * Posts a labeling submission to Config.URLController.PostPlotContentURL on a new thread for each
 * upload, then reports the result through UploadStatusChangeEvent tagged with this uploader's key.
 * BeginUpload chooses the route by Config.BusinessTaskType. Only RectLabeling sends anything,
 * posting the message's JSON. FileUpLoad posts form data and files instead and treats an empty
 * response or a positive error code as failure, but BeginUpload does not route to it.
 */
using System;
using LabelWorkStation.Models.WebApi;
using LabelWorkStation.Models.Enum;
using LabelWorkStation.Utility;
using LabelWorkStation.CommonModule;

namespace LabelWorkStation.TaskManager
{
    public  class TaskUploader
    {
        public TaskUploader(string uploaderKey)
        {
            UploaderKey = uploaderKey;
            // Static, so it always points at the most recently built uploader; when the container
            // builds several, the earlier ones are overwritten here.
            that = this;
        }

        public string UploaderKey { get; set; }
        public static TaskUploader that;
        /// <summary>
        /// Invoked on the upload thread, not the caller's thread, so subscribers must marshal any
        /// UI work themselves.
        /// </summary>
        public event UploadStatusChangeEventHandler UploadStatusChangeEvent;

        public void BeginUpload(Req_Submit message)
        {
            // For any other task type, nothing is posted and no status event is raised.
            switch (Config.BusinessTaskType)
            {
                case BussinessType.RectLabeling:
                    {
                        LabelInfoUpLoad(message);
                        break;
                    }

            }
        }

        protected void LabelInfoUpLoad(Req_Submit message)
        {
            // A new dedicated thread is created per upload; such threads are foreground by
            // default, so a running post keeps the process alive.
            var thread = new System.Threading.Thread(()=> {
                try
                {
                    string responseBody = WebApiUtil.PostResponseFromUrl(Config.URLController.PostPlotContentURL, message.JsonData, "");
                    int errCode;
                    string errMsg;
                    // The parsed response body alone decides whether Uploaded or UploadFail is
                    // reported.
                    var isError = HttpHelper.IsReturnError(responseBody, out errCode, out errMsg);
                    if (isError)
                    {
                        UploadStatusChangeEvent.Invoke(UploaderKey, PkgUldStatus.UploadFail);
                    }
                    else
                    {
                        UploadStatusChangeEvent.Invoke(UploaderKey, PkgUldStatus.Uploaded);
                    }
                }
                catch (Exception ex)
                {
                    RuntimeLogger.LogException(ex, "图像标注信息提交错误", "TaskUploader", "LabelInfoUpLoad");
                    // A request that throws still produces a UploadFail status event.
                    UploadStatusChangeEvent.Invoke(UploaderKey, PkgUldStatus.UploadFail);
                }
            });
            thread.Start();

        }

        protected void FileUpLoad(Req_Submit message)
        {
            var thread = new System.Threading.Thread(() => {
                try
                {
                    // Sends the form fields and file list as a multipart request encoded in UTF-8.
                    string responseBody = WebApiUtil.PostRequestData(Config.URLController.PostPlotContentURL, message.FormData, message.FileList, System.Text.Encoding.UTF8);
                    if (string.IsNullOrEmpty(responseBody))
                    {
                        // An empty response is turned into an exception so the catch block reports
                        // it as a failure.
                        throw new NullReferenceException("调用PostPlotContentURL服务方法返回空信息");
                    }
                    string errMsg = "";
                    var errCode = WebApiUtil.GetReturnErrCode(responseBody, ref errMsg);
                    // Only a positive code counts as failure; a missing code, 0 or a negative code
                    // falls through to Uploaded.
                    if (errCode.HasValue && errCode.Value > 0)
                    {
                        RuntimeLogger.LogError("调用PostPlotContentURL服务方法出错，错误号:" + errCode + ",错误信息:" + errMsg);
                        UploadStatusChangeEvent.Invoke(UploaderKey, PkgUldStatus.UploadFail);
                        return;
                    }

                    UploadStatusChangeEvent.Invoke(UploaderKey, PkgUldStatus.Uploaded);
                }
                catch (Exception ex)
                {
                    RuntimeLogger.LogException(ex, "图像标注信息提交错误", "TaskUploader", "FileUpLoad");
                    UploadStatusChangeEvent.Invoke(UploaderKey, PkgUldStatus.UploadFail);
                }
            });
            thread.Start();

        }
    }

    public delegate void UploadStatusChangeEventHandler(string uploaderKey, PkgUldStatus status);
}
