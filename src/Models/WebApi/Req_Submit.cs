using System.Collections.Generic;

namespace LabelWorkStation.Models.WebApi
{
    /// <summary>
    /// 标注结果提交请求
    /// </summary>
    public class Req_Submit
    {
        /// <summary>
        /// 标注信息 JSON
        /// </summary>
        public string JsonData { get; set; }

        /// <summary>
        /// 表单字段
        /// </summary>
        public Dictionary<string, string> FormData { get; set; }

        /// <summary>
        /// 上传文件路径列表
        /// </summary>
        public List<string> FileList { get; set; }
    }
}
