/*
 * Serves the signed-in dashboard and a few utility actions for any authenticated user. Index makes
 * backend calls one after another through ICallApi, using the base address in the "IP" setting:
 * first a merchant list, then a vault list, then one vault lookup per merchant. It puts the
 * merchant count, the vault count and the summed token count into ViewBag for the view. The other
 * actions return the caller's "token" claim, store a chosen culture in the localization cookie,
 * and send access-denied users back home with a TempData message.
 */
using backstage.Helpers;
using backstage.Models;
using backstage.Models.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using TokenVault_management.Models;

namespace backstage.Controllers
{
    /// <summary>
    /// The class-level attribute requires an authenticated user for every action here, including
    /// token, Error and AccessDenied.
    /// </summary>
    [Authorize]
    public class HomeController : Controller
    {
        private readonly IConfiguration _config;
        private readonly ICallApi _callApi;

        public HomeController(IConfiguration config, ICallApi callApi)
        {
            _config = config;
            _callApi = callApi;
        }
        public async Task<IActionResult> token()
        {
            if (User.Identity.IsAuthenticated)
            {
                // FindFirstValue yields null when the claim is absent; this is the same claim
                // value Index sends to the merchant list call.
                var jwt = User.FindFirstValue("token");
                return Ok(jwt);
            }
            else
            {
                return Ok();
            }
        }
        public async Task<IActionResult> Index()
        {
            // Declared outside the success branch so the per-merchant loop below can read its
            // merchants list after both earlier calls.
            DepartmentsResponse DepartmentsResponse = new DepartmentsResponse();
            string url = _config["IP"] + @"/merchant/list";
            HttpMethod action = HttpMethod.Post;
            string token = User.FindFirstValue("token");
            Dictionary<string, string> param = new Dictionary<string, string>
                {
                    { "token", token }
                };
            // Data holds the backend's JSON text and r == 0 marks success; a failed call or a
            // nonzero r leaves the ViewBag value unset rather than raising an error.
            ResultModel ResponseMessage = await _callApi.CallAPI(url, param, action);
            if (ResponseMessage.IsSuccess)
            {
                DepartmentsResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(ResponseMessage.Data.ToString());
                if (DepartmentsResponse.r == 0)
                {
                    ViewBag.departmentCount = DepartmentsResponse.count;
                }

            }
            // The vault list call reuses the POST action but sends an empty parameter set.
            url = _config["IP"] + @"/tsp/merchant/vault/list";
            param = new Dictionary<string, string>();
            ResponseMessage = await _callApi.CallAPI(url, param, action);
            if (ResponseMessage.IsSuccess)
            {
                Response response = JsonConvert.DeserializeObject<Response>(ResponseMessage.Data.ToString());
                if (response.r == 0)
                {
                    ViewBag.valutCount = response.count;
                }
            }
            // totalEntry sums tokenCount over every vault of every merchant; for example, merchant
            // A with vaults of 3 and 5 tokens plus merchant B with one vault of 2 tokens gives 10.
            List<Department> departments = DepartmentsResponse.merchants;
            int totalEntry = 0;
            url = _config["IP"] + @"/v2/vault/get";
            foreach (Department d in departments) 
            {
                param = new Dictionary<string, string>
                {
                    { "Merchant_id", d.merchant_id.ToString()}
                };
                // One sequential backend call per merchant, so page time grows with the number of
                // merchants.
                ResponseMessage = await _callApi.CallAPI(url, param, action);
                if (ResponseMessage.IsSuccess)
                {
                    var Response = JsonConvert.DeserializeObject<Models.TokenVault.TokenVaultResponse>(ResponseMessage.Data.ToString());
                    // Merchants whose lookup fails, returns a nonzero r or has no info add nothing
                    // to the total.
                    if (Response.r == 0 && Response.info != null)
                    {
                        foreach (Models.TokenVault.TokenVault t in Response.info)
                        {
                            totalEntry += t.tokenCount;
                        }
                    }
                }
            }
            ViewBag.totalEntry = totalEntry;
            return View();
            
        }

        public IActionResult ChangeLanguage(string lang,string returnUrl)
        {
            // Writes the cookie that CookieRequestCultureProvider reads on later requests and
            // keeps it for one year.
            Response.Cookies.Append(
            CookieRequestCultureProvider.DefaultCookieName,
            CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(lang)),
            new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1) }
        );
            // returnUrl is an app-relative path such as "/Key/ListKeys", which becomes
            // "~/Key/ListKeys". IsLocalUrl rejects anything that would leave the site, and those
            // cases fall back to Index.
            var target = "~" + returnUrl;
            return Url.IsLocalUrl(target) ? Redirect(target) : RedirectToAction("Index");
        }

        public IActionResult Error()
        {
            return View();
        }

        public IActionResult AccessDenied()
        {
            // TempData survives the redirect, so Index's view can show this message once.
            TempData["IsSuccess"] = false;
            TempData["msg"] = "您沒有訪問此頁面的權限。";
            return RedirectToAction("Index");
        }

    }
}
