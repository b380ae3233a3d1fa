namespace LabelWorkStation.Models.Enum
{
    /// <summary>
    /// 任务包下载状态
    /// </summary>
    public enum PkgDldStatus
    {
        /// <summary>
        /// 下载中
        /// </summary>
        Downloading,
        /// <summary>
        /// 下载成功
        /// </summary>
        Success,
        /// <summary>
        /// 下载失败
        /// </summary>
        Fail
    }
}
