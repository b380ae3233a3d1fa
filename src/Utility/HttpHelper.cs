/*
 * Sends GET requests to a base URL fixed at construction and returns the raw response bytes. A
 * static helper classifies Web API reply bodies as errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace LabelWorkStation.Utility
{
    /// <summary>
    /// HTTP 请求操作
    /// </summary>
    public class HttpHelper
    {
        private readonly string _baseUrl;

        public HttpHelper(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        /// <summary>
        /// GET 请求，参数作为查询串，返回应答字节流
        /// </summary>
        /// <param name="parameters">查询参数</param>
        /// <param name="resUrl">接在基地址后的资源地址</param>
        public byte[] Get(Dictionary<string, string> parameters, string resUrl)
        {
            // Each key and value is escaped separately, so {"k": "a b"} becomes "k=a%20b". An
            // empty dictionary leaves a trailing "?".
            string query = String.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            using (var client = new WebClient())
            {
                // WebClient.DownloadData throws WebException on a failed request or a non-success
                // status.
                return client.DownloadData(_baseUrl + resUrl + "?" + query);
            }
        }

        /// <summary>
        /// 判断 Web API 应答是否为错误：错误号不为 0，或应答无法解析
        /// </summary>
        public static bool IsReturnError(string responseBody, out int errCode, out string errMsg)
        {
            errMsg = "";
            int? code = WebApiUtil.GetReturnErrCode(responseBody, ref errMsg);
            // When the reply cannot be parsed, the code is null, which maps to -1 and so counts as
            // an error.
            errCode = code ?? -1;
            return errCode != 0;
        }
    }
}
