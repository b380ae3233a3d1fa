/*
 * Holds settings read from the host program's appSettings. Each static class reads its values the
 * first time it is used, and callers may overwrite them at runtime. The nested classes group the
 * OSS, FTP and Web API settings, and each of them is initialised on its own first use.
 */
using LabelWorkStation.Models.Enum;
using System;
using System.Configuration;
using System.IO;

namespace LabelWorkStation.Utility
{
    /// <summary>
    /// 系统配置，读取宿主程序的 appSettings，运行时可修改
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// ConfigurationManager.AppSettings returns null for a missing key. Convert.ToInt32(null)
        /// turns that null into 0, so a missing count or port reads as 0.
        /// </summary>
        private static string Get(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// 运行模式：OSSMode 或 FTPMode
        /// </summary>
        public static string OperationMode { get; set; } = Get("OperationMode");

        /// <summary>
        /// 下载器个数
        /// </summary>
        public static int PkgDownloaderCount { get; set; } = Convert.ToInt32(Get("PkgDownloaderCount"));

        /// <summary>
        /// 上传器个数
        /// </summary>
        public static int PkgUploaderCount { get; set; } = Convert.ToInt32(Get("PkgUploaderCount"));

        /// <summary>
        /// 业务类型
        /// </summary>
        public static BussinessType BusinessTaskType { get; set; } = (BussinessType)System.Enum.Parse(typeof(BussinessType), Get("BusinessTaskType"));

        /// <summary>
        /// 本地缓存文件夹
        /// </summary>
        public static string LocalTempCachePath { get; set; } = Get("LocalTempCachePath");

        /// <summary>
        /// 本地缓存文件夹下当天日期的文件夹
        /// </summary>
        public static string LocalTempCachePathWithDate
        {
            // Recomputed on every read as an eight-digit yyyyMMdd folder, so the path moves to a
            // new folder after midnight.
            get { return Path.Combine(LocalTempCachePath, DateTime.Now.ToString("yyyyMMdd")); }
        }

        /// <summary>
        /// OSS 存储配置
        /// </summary>
        public static class OSSStorage
        {
            /// <summary>
            /// These values are read from appSettings only when OSSStorage is first accessed.
            /// </summary>
            public static string EndPoint { get; set; } = Get("OSSEndPoint");
            public static string AccessKeyID { get; set; } = Get("OSSAccessKeyID");
            public static string AccessKeySecret { get; set; } = Get("OSSAccessKeySecret");
            public static string DefaultStoreBucket { get; set; } = Get("OSSDefaultStoreBucket");
        }

        /// <summary>
        /// FTP 存储配置
        /// </summary>
        public static class FTPStorage
        {
            public static string Host { get; set; } = Get("FTPHost");
            /// <summary>
            /// A value that is not a number throws a FormatException when FTPStorage is first used.
            /// </summary>
            public static int Port { get; set; } = Convert.ToInt32(Get("FTPPort"));
            public static string Account { get; set; } = Get("FTPAccount");
            public static string Password { get; set; } = Get("FTPPassword");
        }

        /// <summary>
        /// Web API 地址配置
        /// </summary>
        public static class URLController
        {
            /// <summary>
            /// 图像数据地址
            /// </summary>
            public static string BaseURL { get; set; } = Get("BaseURL");

            /// <summary>
            /// 标注信息提交地址
            /// </summary>
            public static string PostPlotContentURL { get; set; } = Get("PostPlotContentURL");
        }
    }
}
