namespace LabelWorkStation.CommonModule
{
    /// <summary>
    /// 提示窗口所属的窗口类型
    /// </summary>
    public enum WindowType
    {
        /// <summary>
        /// 工作区
        /// </summary>
        WorkSpace
    }
}
