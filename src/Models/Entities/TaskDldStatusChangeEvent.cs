using LabelWorkStation.Models.Enum;

namespace LabelWorkStation.Models.Entities
{
    /// <summary>
    /// 任务下载状态变更事件消息
    /// </summary>
    public class TaskDldStatusChangeEvent
    {
        /// <summary>
        /// 图像路径（OSS 对象名称或 FTP 图像路径）
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// 下载状态
        /// </summary>
        public PkgDldStatus DldStatus { get; set; }
    }
}
