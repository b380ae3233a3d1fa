using System.Collections.Generic;

namespace LabelWorkStation.Models.WebApi
{
    /// <summary>
    /// 图像数据请求信息：数据的 key 和各图片的名称、字节长度
    /// </summary>
    public class ImgMess
    {
        /// <summary>
        /// 数据主键
        /// </summary>
        public string key { get; set; }

        /// <summary>
        /// 图片列表，按字节流中的先后顺序
        /// </summary>
        public List<ImgPicture> pictures { get; set; }
    }

    /// <summary>
    /// 图片名称和数据字节长度
    /// </summary>
    public class ImgPicture
    {
        public string name { get; set; }

        public int length { get; set; }
    }
}
