using System;
using System.IO.Compression;

namespace LabelWorkStation.Utility
{
    /// <summary>
    /// 压缩文件操作
    /// </summary>
    public static class ZipFileUtil
    {
        /// <summary>
        /// 解压 zip 文件到文件夹
        /// </summary>
        /// <param name="zipFilePath">zip 文件路径</param>
        /// <param name="unZipDir">解压到的文件夹</param>
        /// <param name="errInfo">解压失败时的原因</param>
        public static void UnZipFile(string zipFilePath, string unZipDir, ref string errInfo)
        {
            try
            {
                // Throws if a target file already exists. On success errInfo keeps the value
                // passed in, so callers should pass an empty string.
                ZipFile.ExtractToDirectory(zipFilePath, unZipDir);
            }
            catch (Exception ex)
            {
                errInfo = ex.Message;
            }
        }
    }
}
