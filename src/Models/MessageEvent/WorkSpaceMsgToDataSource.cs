namespace LabelWorkStation.Models.MessageEvent
{
    /// <summary>
    /// 工作区通知数据源的消息（标注文件提交完成）
    /// </summary>
    public class WorkSpaceMsgToDataSource
    {
    }
}
