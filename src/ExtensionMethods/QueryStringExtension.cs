/*
 * Builds a URL query string from the public properties of any object, skipping null values.
 */
using backstage.Models;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Web;

namespace ExtensionMethods
{
    public static class QueryStringExtension
    {

        /// <summary>
        /// this demo create fornt's query string
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string GenerateQueryString<T>(this T t)
        {
            // Each non-null property becomes name=value with the value URL-encoded, e.g. {a="x y",
            // b=null} gives "?a=x+y". Value-type properties are never null, so they are always
            // included.
            var properties = from p in t.GetType().GetProperties()
                             where p.GetValue(t, null) != null
                             select p.Name + "=" + HttpUtility.UrlEncode(p.GetValue(t, null).ToString());
            // With no non-null properties the result is just "?".
            return "?" + string.Join("&", properties.ToArray());
        }
    }
}
