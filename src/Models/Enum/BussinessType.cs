namespace LabelWorkStation.Models.Enum
{
    /// <summary>
    /// 业务类型
    /// </summary>
    public enum BussinessType
    {
        /// <summary>
        /// 矩形框标注
        /// </summary>
        RectLabeling
    }
}
