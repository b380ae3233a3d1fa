// 替身：阿里云 OSS SDK 的 OssClient（NuGet 在此不提供 Aliyun.OSS.SDK），只含本模块调用的成员。
// 对象通过 HTTP GET <endpoint>/<bucketName>/<key> 读取，不做签名。
using System.IO;
using System.Net;

namespace Aliyun.OSS
{
    /// <summary>
    /// OSS 客户端
    /// </summary>
    public class OssClient
    {
        private readonly string _endpoint;

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        {
            _endpoint = endpoint.TrimEnd('/');
        }

        /// <summary>
        /// 获取对象，对象不存在时抛出 WebException
        /// </summary>
        public OssObject GetObject(string bucketName, string key)
        {
            var response = WebRequest.Create(_endpoint + "/" + bucketName + "/" + key).GetResponse();
            return new OssObject { Content = response.GetResponseStream() };
        }
    }

    /// <summary>
    /// OSS 对象
    /// </summary>
    public class OssObject
    {
        /// <summary>
        /// 对象内容流
        /// </summary>
        public Stream Content { get; set; }
    }
}
