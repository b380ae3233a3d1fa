/*
 * Pairs an image name with the raw bytes of that image.
 */
namespace LabelWorkStation.Models.WebApi
{
    /// <summary>
    /// 图片名称和二进制流
    /// </summary>
    public class ImgNameByte
    {
        public string Name { get; set; }

        public byte[] Byte { get; set; }
    }
}
