/*
 * Helpers for the workstation's web API: posting a JSON body, posting form fields and files as
 * multipart/form-data, and reading the errCode/errMsg pair from a JSON answer. Both posting
 * methods return the response body as a string and let WebClient exceptions propagate.
 * GetReturnErrCode is the step that interprets such a body afterwards.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace LabelWorkStation.Utility
{
    /// <summary>
    /// 工作站 Web API 调用
    /// </summary>
    public static class WebApiUtil
    {
        /// <summary>
        /// POST JSON 数据，返回应答内容
        /// </summary>
        /// <param name="url">地址</param>
        /// <param name="jsonData">JSON 数据</param>
        /// <param name="contentType">内容类型，为空时为 application/json</param>
        public static string PostResponseFromUrl(string url, string jsonData, string contentType)
        {
            // The UTF-8 encoding on the client applies both to the JSON string sent and to the
            // answer string returned.
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // A null or empty content type falls back to application/json.
                client.Headers[HttpRequestHeader.ContentType] = String.IsNullOrEmpty(contentType) ? "application/json" : contentType;
                return client.UploadString(url, jsonData);
            }
        }

        /// <summary>
        /// 以 multipart/form-data POST 表单字段和文件，返回应答内容
        /// </summary>
        /// <param name="url">地址</param>
        /// <param name="formData">表单字段</param>
        /// <param name="fileList">文件路径列表</param>
        /// <param name="encoding">编码</param>
        public static string PostRequestData(string url, Dictionary<string, string> formData, List<string> fileList, Encoding encoding)
        {
            // The boundary is built from the current clock ticks in hex and separates every part
            // of the body.
            string boundary = "----" + DateTime.Now.Ticks.ToString("x");
            var body = new MemoryStream();
            Action<byte[]> write = bytes => body.Write(bytes, 0, bytes.Length);
            // Each form field becomes one part carrying the field name and its value as text.
            foreach (var item in formData)
            {
                write(encoding.GetBytes(String.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, item.Key, item.Value)));
            }
            foreach (var file in fileList)
            {
                // Every file is sent under the field name "file", using only its file name, and
                // its raw bytes follow the part header.
                write(encoding.GetBytes(String.Format("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, Path.GetFileName(file))));
                write(File.ReadAllBytes(file));
                write(encoding.GetBytes("\r\n"));
            }
            // The closing boundary ends with "--", which marks the last part of the body.
            write(encoding.GetBytes("--" + boundary + "--\r\n"));
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
                // The answer bytes are decoded with the same encoding that was used to build the
                // body.
                return encoding.GetString(client.UploadData(url, body.ToArray()));
            }
        }

        /// <summary>
        /// 读取 Web API 应答 {"errCode":..,"errMsg":..} 的错误号和错误信息；应答无法解析时返回 null
        /// </summary>
        public static int? GetReturnErrCode(string responseBody, ref string errMsg)
        {
            try
            {
                // A body that is not a JSON object makes the parser throw. The catch below then
                // returns null and puts the parser's message into errMsg.
                var answer = JObject.Parse(responseBody);
                errMsg = (string)answer["errMsg"];
                // A missing errCode gives null here, the same result as an unparsable body, while
                // a missing errMsg leaves errMsg null.
                return (int?)answer["errCode"];
            }
            catch (JsonException ex)
            {
                errMsg = ex.Message;
                return null;
            }
        }
    }
}
