/*
 * Downloads files over FTP with credentials fixed at construction. Each call builds a new request
 * from the stored host and port, then streams the binary response into a local file.
 */
using System;
using System.IO;
using System.Net;

namespace LabelWorkStation.Utility
{
    /// <summary>
    /// FTP 操作
    /// </summary>
    public class FTPHelper
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _account;
        private readonly string _password;

        public FTPHelper(string host, int port, string account, string password)
        {
            _host = host;
            _port = port;
            _account = account;
            _password = password;
        }

        /// <summary>
        /// 下载单个文件，失败时抛出异常
        /// </summary>
        /// <param name="remoteFile">FTP 文件路径</param>
        /// <param name="localFile">本地文件路径</param>
        /// <param name="overWrite">本地文件已存在时是否覆盖</param>
        public bool FtpDownload(string remoteFile, string localFile, bool overWrite)
        {
            var request = (FtpWebRequest)WebRequest.Create(String.Format("ftp://{0}:{1}/{2}", _host, _port, remoteFile.TrimStart('/')));
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential(_account, _password);
            // Binary mode copies the bytes unchanged, with no line-ending conversion.
            request.UseBinary = true;
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var fs = new FileStream(localFile, overWrite ? FileMode.Create : FileMode.CreateNew))
            {
                stream.CopyTo(fs);
            }
            // The method only ever returns true. Failures reach the caller as exceptions.
            return true;
        }
    }
}
