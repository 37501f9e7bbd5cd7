/*
 * Declares one asynchronous call that takes a URL, string key-value parameters and an HTTP method,
 * and yields a ResultModel.
 */
using backstage.Models;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace backstage.Helpers
{
    public interface ICallApi
    {
        Task<ResultModel> CallAPI(string url, Dictionary<string, string> parameters, HttpMethod httpMethod);
    }
}
