namespace LabelWorkStation.Models.Enum
{
    /// <summary>
    /// 标注结果上传状态
    /// </summary>
    public enum PkgUldStatus
    {
        /// <summary>
        /// 上传成功
        /// </summary>
        Uploaded,
        /// <summary>
        /// 上传失败
        /// </summary>
        UploadFail
    }
}
