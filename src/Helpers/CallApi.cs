/*
 * Sends one HTTP request to a URL with form-encoded parameters, forwarding the current user's
 * "token" claim as a bearer token, and wraps the outcome in a ResultModel. On a 2xx reply the raw
 * body text goes into Data and IsSuccess is set. On any other status, or on an exception inside
 * the request block, IsSuccess stays false and Message holds the status code or the exception
 * text.
 */
using backstage.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using NLog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Security.Claims;
using System.Threading.Tasks;

namespace backstage.Helpers
{
    public class CallApi : ICallApi
    {
        /// <summary>
        /// Gives access to the current request's user, whose "token" claim is read on each call.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IConfiguration _config;

        // 計錄 Logger
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public CallApi(IHttpContextAccessor httpContextAccessor, IConfiguration config)
        {
            _config = config;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// C#: 依照 API method 不同，組合不同參數，呼叫 API
        /// </summary>
        /// <param name="url">API 網址</param>
        /// <param name="parameters">要傳給 API 的參數組合</param>
        /// <param name="httpMethod">API 的 Method</param>
        /// <returns>ResultModel</returns>
        public async Task<ResultModel> CallAPI(string url, Dictionary<string, string> parameters, HttpMethod httpMethod)
        {
            ResultModel result = new ResultModel();
            // A new handler and client are created for every call and disposed when it returns.
            using (HttpClientHandler handler = new HttpClientHandler())
            {
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                
                using (HttpClient client = new HttpClient(handler))
                {
                    try
                    {
                        // The parameters always go in the request body, even for GET. A null
                        // dictionary makes this constructor throw, and the catch below turns that
                        // into a failed result.
                        FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
                        HttpRequestMessage request = new HttpRequestMessage(httpMethod, url)
                        {
                            Content = content
                        };

                        // The encoded text, e.g. "a=1&b=x" (7 characters), is read only to set
                        // ContentLength below. Form encoding percent-escapes non-ASCII characters,
                        // so its character count equals its byte count.
                        string query = await content.ReadAsStringAsync();
                        string hostUrl = new Uri(url).Host;

                        // 打JWT token 
                        String token = _httpContextAccessor.HttpContext.User.FindFirstValue("token");
                        // Without a token claim no Authorization header is sent.
                        if (!String.IsNullOrEmpty(token))
                        {
                            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                        }

                        //設定Content-Type
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                        request.Content.Headers.ContentLength = query.Length;

                        // 從 API 取得資料
                        HttpResponseMessage response = await client.SendAsync(request);

                        if (response.IsSuccessStatusCode)
                        {
                            // Data holds the unparsed body string.
                            result.Data = await response.Content.ReadAsStringAsync();
                            result.IsSuccess = true;
                            return result;
                        }
                        else
                        {
                            // IsSuccess keeps its default false and Data stays null.
                            Console.WriteLine(String.Format("API 呼叫失敗：{0}", response.StatusCode));
                            result.Message = String.Format("API 呼叫失敗：{0}", response.StatusCode);
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("API 呼叫發生錯誤：" + ex.Message);
                        result.Message = "API 呼叫失敗：" + ex.Message;
                        return result;
                    }
                }
            }
        }
    }
}
