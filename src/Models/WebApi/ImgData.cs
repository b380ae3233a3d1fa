using System.Collections.Generic;

namespace LabelWorkStation.Models.WebApi
{
    /// <summary>
    /// 包含名称和图片二进制流的数据集合
    /// </summary>
    public class ImgData
    {
        /// <summary>
        /// 图片名称和二进制流
        /// </summary>
        public List<ImgNameByte> Data { get; set; } = new List<ImgNameByte>();

        /// <summary>
        /// 标注内容
        /// </summary>
        public string PlotContent { get; set; } = "";
    }
}
