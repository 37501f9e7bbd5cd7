/*
 * Admin pages and AJAX endpoints for managing token vaults on a remote API: vault listings, user
 * access to a vault, per-field user permissions, fields and masks. Every action builds a
 * form-style dictionary, sends it with `_callApi.CallAPI` to the base address in the "IP"
 * configuration key plus a path, and parses the reply text with Newtonsoft. Any reply whose `r` is
 * not 0 counts as a failure. Page actions pass results to views through ViewBag and report
 * outcomes through the TempData keys "IsSuccess" and "msg". AJAX actions return a ResultModel, or
 * HTML text. The request language is read once in the constructor and chooses between English and
 * Chinese message text.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using backstage.Helpers;
using backstage.Models;
using backstage.Models.TokenVault;
using backstage.Models.Users;
using Microsoft.AspNetCore.Authorization;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TokenVault_management.Models;
using Microsoft.AspNetCore.Routing;
using System.Security.Claims;
using NLog;


namespace backstage.Controllers
{
    /// <summary>
    /// Every action carries the "AdminOnly" policy. Most calls send the signed-in user's "token"
    /// claim. Calls to the "/v2/vault" endpoints send `Merchant_id`, the vault `id` and an `info`
    /// kind instead; the kind is one of INFO, FIELDS, USERS or MASKS.
    /// </summary>
    public class TokenVaultController : Controller
    {
        /// <summary>
        /// Static logger shared by all instances of the controller. Only the List action writes to
        /// it.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IConfiguration _config;
        private readonly ICallApi _callApi;
        private readonly IStringLocalizer<UserController> _localizer;
        /// <summary>
        /// Two-letter language code of the request culture, such as "en" for en-US or "zh" for
        /// zh-TW. Every message switch in this class treats any code other than "en" as Chinese.
        /// </summary>
        private readonly string _currentLanguage;

        /// <summary>
        /// Reads the request culture while the controller is being built. This only works because
        /// ASP.NET Core creates a controller for each request, so a live HttpContext is available
        /// here.
        /// </summary>
        public TokenVaultController(IConfiguration config,
            ICallApi callApi,
            IHttpContextAccessor httpContextAccessor,
             IStringLocalizer<UserController> localizer)
        {
            _config = config;
            _callApi = callApi;
            _httpContextAccessor = httpContextAccessor;
            _localizer = localizer;

            // IRequestCultureFeature is set by the request localization middleware. The next line
            // dereferences it, so that middleware must run before MVC.
            var requestCultureFeature = _httpContextAccessor.HttpContext.Features.Get<IRequestCultureFeature>();
            CultureInfo currentCulture = requestCultureFeature.RequestCulture.Culture;
            // For example, a culture of zh-TW yields "zh", and en-GB yields "en".
            _currentLanguage = currentCulture.TwoLetterISOLanguageName;


        }



        /// <summary>
        /// Renders the vault list page for a merchant. Only the merchant dropdown is loaded here.
        /// The vault rows are fetched afterwards through ListTokenVaultAjax.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> List(int merchantId)
        {

            // Passes the merchant id to the view unchanged. It is 0 when the query has no
            // merchantId, for example after the redirects from Permission or ListFields.
            ViewBag.Merchant_id = merchantId;
            logger.Info("merchantId=" + merchantId);

            #region 獲取部門清單
            DepartmentsResponse DepartmentsResponse = new DepartmentsResponse();

            // Paths are appended directly to the configured base, so "IP" must not end with a
            // slash. Otherwise the URL would contain "//".
            var url = _config["IP"] + "/merchant/list";
            var httpMethod = HttpMethod.Post;
            // The remote API token is kept as a claim on the cookie identity. FindFirstValue
            // returns null when that claim is absent, and the null is then sent as the token
            // value.
            var token = User.FindFirstValue("token");

            var postData = new Dictionary<string, string>
            {
                {"token", token }
            };

            // CallAPI reports transport success in IsSuccess. Data holds the reply body and
            // Message holds an error text. Whether the API accepted the request is decided
            // separately, from `r` in the body.
            var result = await _callApi.CallAPI(url, postData, httpMethod);
            if (result.IsSuccess)
            {
                // Data is turned into text and parsed again into the typed response, so the
                // model's property names must match the API's JSON keys.
                DepartmentsResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());

                // An `r` of 0 is the API's success code throughout this controller.
                if (DepartmentsResponse.r == 0)
                {
                    // Each dropdown entry shows "id_name". For example, merchant 7 named "Sales"
                    // displays as "7_Sales" and posts the value "7".
                    ViewBag.DepartmentsList = DepartmentsResponse.merchants.Select(o => new SelectListItem
                    {
                        Value = o.merchant_id.ToString(),
                        Text = o.merchant_id.ToString() + "_" + o.name
                    }).ToList();
                }

            }
            #endregion


            // The view is rendered even when the merchant call failed. DepartmentsList is then
            // simply not set.
            return View();
        }






        /// <summary>
        /// Builds the access page for one vault in three steps. It first reads the existing access
        /// entries, then the vault's INFO record, then all users. Users who already hold an entry
        /// are removed from the "add" dropdown. A failure in the first step sends the user back to
        /// List, while failures in the later steps only leave their ViewBag values unset.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> Permission(int merchant_id, int vault_id)
        {
            // 將merchantId放到ViewBag
            ViewBag.Merchant_id = merchant_id;
            // Kept in ViewBag so that the view can send merchant_id and vault_id back with
            // AddUserPermission and ModUserPermission.
            ViewBag.vault_id = vault_id;


            string access_list = string.Empty;

            #region 列出Vault權限
            // Access entries are read with the user's token, unlike the "/v2/vault/get" calls
            // below, which send no token.
            var url = _config["IP"] + "/merchant/vault/access/get";
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");

            var postData = new Dictionary<string, string>{
                { "token", token },
                { "vault_id",vault_id.ToString() },
                { "merchant_id",merchant_id.ToString() },
            };

            // This first result decides whether the page can be shown at all. Each failure branch
            // below redirects to List with a message in TempData.
            var result = await _callApi.CallAPI(url, postData, httpMethod);

            List<Permission> permissionList = new List<Permission>();

            if (result.IsSuccess)
            {

                // The reply is first read as the generic Response wrapper so that `r`, `m` and
                // `data` can be checked before the payload is parsed.
                var resPermissions = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(result.Data.ToString());
                if (resPermissions.r == 0)
                {
                    try
                    {
                        // The data member is written out as text again and then parsed as the list
                        // of access entries. A shape mismatch throws and is reported through the
                        // catch below.
                        permissionList = JsonConvert.DeserializeObject<List<Permission>>(resPermissions.data.ToString());
                        ViewBag.permissionList = permissionList;
                    }
                    catch (Exception ex)
                    {
                        // TempData lasts until the next request reads it, so the message survives
                        // the redirect to List.
                        TempData["IsSuccess"] = false;
                        TempData["msg"] = ex.Message + ex.InnerException?.Message;
                        // No merchantId is passed with the redirect, so List receives 0.
                        return RedirectToAction("List");
                    }

                }
                else
                {
                    TempData["IsSuccess"] = false;
                    // `m` may be null. The null-conditional then stores null as the message.
                    TempData["msg"] = resPermissions.m?.ToString();
                    return RedirectToAction("List");
                }




            }
            else
            {
                TempData["IsSuccess"] = false;
                // On transport failure the CallAPI error text is shown.
                TempData["msg"] = result.Message;
                return RedirectToAction("List");
            }
            #endregion

            #region Token Vault資訊
            // INFO returns the vault's own record. `Merchant_id` is capitalised here, as in every
            // "/v2/vault" call in this class.
            httpMethod = HttpMethod.Post;
            url = _config["IP"] + "/v2/vault/get";
            postData = new Dictionary<string, string>{
                { "Merchant_id",merchant_id.ToString() },
                { "id", vault_id.ToString()},
                { "info","INFO"}
            };

            var VaultResult = await _callApi.CallAPI(url, postData, httpMethod);

            TokenVaultResponse tokenVaultResponse;
            if (VaultResult.IsSuccess)
            {
                tokenVaultResponse = JsonConvert.DeserializeObject<TokenVaultResponse>(VaultResult.Data.ToString());
                if (tokenVaultResponse.r == 0)
                {
                    // An empty info list means the vault id does not belong to this merchant, so
                    // the page is abandoned. If `r` is not 0, or the call failed, the page
                    // continues without VaultInfo.
                    if (tokenVaultResponse.info.Count > 0)
                    {
                        ViewBag.VaultInfo = tokenVaultResponse.info[0];
                    }
                    else
                    {
                        return RedirectToAction("List");
                    }

                }

            }

            #endregion

            #region 取得使用者
            // Fetches every user so that the page can offer those not yet granted access.
            httpMethod = HttpMethod.Post;
            url = _config["IP"] + "/user/list";

            UserResponse UserResponse = new UserResponse();

            // The types filter is sent as JSON text inside a form field. Serialising `{ types =
            // ["all"] }` gives {"types":["all"]}.
            string[] array = new string[] { "all" };
            var data = new { types = array };
            postData = new Dictionary<string, string> {
                        {"token",token },
                        {"types",JsonConvert.SerializeObject(data)},
                        {"email","1" },
                        {"phone","1" }
                    };

            // `result` is reused. From here on it holds the user-list reply.
            result = await _callApi.CallAPI(url, postData, httpMethod);

            if(result.IsSuccess)
            {
                // If this call fails, UserResponse stays as the freshly constructed object and is
                // still tested below.
                UserResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
            }

            List<backstage.Models.Users.User> Users = new List<backstage.Models.Users.User>();

            // The dropdown is built only when the API reports success and at least one user.
            if(UserResponse.r == 0 && UserResponse.userCount > 0)
            {
                foreach (var user in UserResponse.Users)
                {

                    // Only users with enabled == 1 are offered. A user is also dropped when any
                    // access entry has a user_id equal to their uid. For example, if entries exist
                    // for users 3 and 5, enabled users 3, 4 and 5 leave only 4.
                    if (user.enabled == 1)
                    {
                        var found = permissionList.Where(u => u.user_id == user.uid).FirstOrDefault();
                        if (found == null) Users.Add(user);
                    }


                }
                // Entries display as "uid_username", such as "4_ops". The value is the uid that
                // AddUserPermission expects as user_id.
                ViewBag.newUser = Users.Select(o => new SelectListItem
                {
                    Value = o.uid.ToString(),
                    Text = o.uid.ToString() + "_" + o.username
                }).ToList();
            }


            #endregion

            return View();

        }


        #region 使用者權限
        /// <summary>
        /// Grants a user access to a vault with the given access code. The method is called by AJAX
        /// and returns a ResultModel, which MVC serialises as JSON. It uses POST on the same path
        /// that ModUserPermission uses with PUT.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> AddUserPermission(int merchant_id, int vault_id, int user_id, int access_code)
        {
            var result = new ResultModel();


            // The API token travels in the form body, not in a header.
            var token = User.FindFirstValue("token");

            var url = _config["IP"] + "/merchant/vault/access";
            var httpMethod = HttpMethod.Post;
            var postData = new Dictionary<string, string>{
                { "vault_id" , vault_id.ToString()},
                { "merchant_id" , merchant_id.ToString()},
                { "token",token },
                { "user_id" , user_id.ToString()},
                { "access_code" , access_code.ToString()},
            };

            var res = await _callApi.CallAPI(url, postData, httpMethod);

            if (res.IsSuccess)
            {
                try
                {
                    var resUserVaultPermission = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(res.Data.ToString());

                    if (resUserVaultPermission.r == 0)
                    {
                        string msg;
                        // Only "en" gets English. "zh" and every other language get the Chinese
                        // text.
                        switch (this._currentLanguage)
                        {
                            case "en":
                                msg = "Create user permission success.";
                                break;
                            case "zh":
                                msg = "新增使用者權限成功";
                                break;
                            default:
                                msg = "新增使用者權限成功";
                                break;
                        }

                        // Success means both transport success and `r` equal to 0.
                        result.IsSuccess = true;
                        result.Message = msg;
                        return result;

                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = Regex.Unescape(String.Join(", ", resUserVaultPermission.failInfo));
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Parse errors and the null failInfo case end here, with the exception text
                    // plus any inner exception text.
                    result.IsSuccess = false;
                    result.Message = ex.Message + ex.InnerException?.Message;
                    return result;
                }

            }
            // Reached only when the transport itself failed.
            result.IsSuccess = false;
            result.Message = res.Message;
            return result;
        }

        /// <summary>
        /// Changes an existing access entry. Unlike AddUserPermission, this sends PUT, identifies
        /// the entry by its access id sent as "id" rather than by user_id, and also sends the
        /// enabled flag.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> ModUserPermission(int merchant_id, int vault_id, int access_id, int access_code, int enabled)
        {
            var result = new ResultModel();


            var token = User.FindFirstValue("token");

            var url = _config["IP"] + "/merchant/vault/access";
            var httpMethod = HttpMethod.Put;
            var postData = new Dictionary<string, string>{
                { "vault_id" , vault_id.ToString()},
                { "merchant_id" , merchant_id.ToString()},
                { "token",token },
                { "id" , access_id.ToString()},
                { "access_code" , access_code.ToString()},
                { "enabled" , enabled.ToString()},
            };

            // Replies are handled exactly as in AddUserPermission. Only the success text differs.
            var res = await _callApi.CallAPI(url, postData, httpMethod);

            if (res.IsSuccess)
            {
                try
                {
                    var resUserVaultPermission = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(res.Data.ToString());

                    if (resUserVaultPermission.r == 0)
                    {
                        string msg;
                        switch (this._currentLanguage)
                        {
                            case "en":
                                msg = "Edit user permission success.";
                                break;
                            case "zh":
                                msg = "編輯使用者權限成功";
                                break;
                            default:
                                msg = "編輯使用者權限成功";
                                break;
                        }

                        result.IsSuccess = true;
                        result.Message = msg;
                        return result;

                    }
                    else
                    {
                        result.IsSuccess = false;
                        // Same handling as AddUserPermission: joined and unescaped failInfo. A
                        // null failInfo lands in the catch.
                        result.Message = Regex.Unescape(String.Join(", ", resUserVaultPermission.failInfo));
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message + ex.InnerException?.Message;
                    return result;
                }

            }
            result.IsSuccess = false;
            result.Message = res.Message;
            return result;
        }

        #endregion

        #region 欄位
        /// <summary>
        /// Shows the field list of a vault. The same endpoint is called twice, first with info INFO
        /// for the header record and then with FIELDS for the list passed as the model.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> ListFields([FromQuery] int Merchant_id, int vault_id)
        {

            TokenVaultResponse tokenVaultResponse = new TokenVaultResponse();

            // The AdminOnly policy already requires an authenticated user, so this redirect to the
            // login page is only a second guard.
            if (!User.Identity.IsAuthenticated)
            {
                return RedirectToAction("Login", "User");
            }

            ViewBag.Merchant_id = Merchant_id;
            ViewBag.vault_id = vault_id;
            var token = User.FindFirstValue("token");

            #region 取得Token Vault資訊
            var httpMethod = HttpMethod.Post;
            var url = _config["IP"] + "/v2/vault/get";
            var postData = new Dictionary<string, string>{
                    { "Merchant_id",Merchant_id.ToString() },
                    { "id", vault_id.ToString()},
                    { "info","INFO"}
             };
            // This call sends no token, only merchant and vault ids.
            var VaultResult = await _callApi.CallAPI(url, postData, httpMethod);

            if (VaultResult.IsSuccess)
            {
                tokenVaultResponse = JsonConvert.DeserializeObject<TokenVaultResponse>(VaultResult.Data.ToString());
                if (tokenVaultResponse.r == 0)
                {
                    if (tokenVaultResponse.info.Count > 0)
                    {
                        ViewBag.VaultInfo = tokenVaultResponse.info[0];
                    }
                    else
                    {
                        // A vault that is unknown for this merchant goes back to List. That List
                        // request then has merchantId 0.
                        return RedirectToAction("List");
                    }
                }
            }
            #endregion

            #region Field list
            httpMethod = HttpMethod.Post;
            url = _config["IP"] + "/v2/vault/get";
            postData = new Dictionary<string, string>{
                {"Merchant_id",Merchant_id.ToString() },
                {"id",vault_id.ToString() },
                {"info","FIELDS" }
            };

            // FIELDS returns the vault's fields in a FieldsResponse.
            var result = await _callApi.CallAPI(url, postData, httpMethod);

            if (result.IsSuccess)
            {
                var fieldsResponse = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());
                if (fieldsResponse.r == 0)
                {
                    // On success the whole FieldsResponse is the model. Every other outcome falls
                    // through to a view with no model.
                    return View(fieldsResponse);
                }

            }

            #endregion

            return View();
        }


        /// <summary>
        /// Builds the page listing users of one field together with their masks. USERS gives each
        /// field's users, and the chosen field is picked from it. The full user list then supplies
        /// an "add" dropdown without the users already on the field. MASKS finally gives the
        /// field's masks, for a dropdown and for a readable summary per user.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> ListUsers(int Merchant_id, int vault_id, int field_id)
        {
            TokenVaultResponse tokenVaultResponse = new TokenVaultResponse();
       
            ViewBag.Merchant_id = Merchant_id;
            ViewBag.vault_id = vault_id;
            ViewBag.field_id = field_id;

            // The same `url`, `httpMethod` and `postData` variables are reassigned for each later
            // call in this method.
            var url = _config["IP"] + "/v2/vault/get";
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            var postData = new Dictionary<string, string>{
                {"Merchant_id",Merchant_id.ToString() },
                {"id",vault_id.ToString() },
                {"info","USERS" },
            };

            var result = await _callApi.CallAPI(url, postData, httpMethod);

            if (result.IsSuccess)
            {
                var fieldsResponse = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());
                if (fieldsResponse.r == 0)
                {
                    // Picks the field whose id equals field_id from the USERS reply. If there is
                    // none, the view is rendered without a model or dropdowns.
                    var field = fieldsResponse.fields.Where(f => f.id == field_id).FirstOrDefault();
                    if (field == null) return View();
                    foreach (var user in field.users)
                    {
                        // The mask ids become display text. For example, masks [1, 3] become "[1,
                        // 3]", and an empty list becomes "[]".
                        user.masksText = "[" + String.Join(", ", user.masks) + "]";
                    }

                    // The user list is requested with the same {"types":["all"]} filter as in
                    // Permission.
                    url = _config["IP"] + "/user/list";
                    httpMethod = HttpMethod.Post;

                    string[] array = new string[] { "all" };
                    var data = new { types = array };
                    postData = new Dictionary<string, string> {
                        {"token",token },
                        {"types",JsonConvert.SerializeObject(data)},
                        {"email","1" },
                        {"phone","1" }
                    };


                    result = await _callApi.CallAPI(url, postData, httpMethod);

                    if (result.IsSuccess)
                    {
                        // 解析getListData
                        var userResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());

                        // 取得所有Token Vault User
                        List<backstage.Models.Users.User> Users = new List<backstage.Models.Users.User>();

                        if (userResponse.userCount > 0)
                        {
                            // 篩選user，排除不能加入的使用者
                            foreach (var u in userResponse.Users)
                            {
                                // 假如使用者在清單找到，就不能放進Users
                                var duplicate = field.users.Where(uu => uu.id == u.uid).Any();
                                if (!duplicate)
                                {
                                    Users.Add(u);
                                }

                            }
                        }
                    

                        // Entries display as "uid_name, username". For example, uid 12 with name
                        // "N" and username "u" shows "12_N, u".
                        ViewBag.users = Users.Select(o => new SelectListItem
                        {
                            Value = o.uid.ToString(),
                            Text = o.uid.ToString() + "_" + o.name + ", " + o.username
                        }).ToList();
                    }

                    #region Mask權限
                    // MASKS uses the same endpoint and ids as the USERS call above.
                    url = _config["IP"] + "/v2/vault/get";
                    httpMethod = HttpMethod.Post;
                    postData = new Dictionary<string, string>{
                        {"Merchant_id",Merchant_id.ToString() },
                        {"id",vault_id.ToString() },
                        {"info","MASKS" }
                    };


                    result = await _callApi.CallAPI(url, postData, httpMethod);

                    if (result.IsSuccess)
                    {
                        // The MASKS reply has the same shape as the other field lists, but each
                        // field carries its masks.
                        var masksResponse = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());

                        // The field is looked up by id again, this time in the masks reply,
                        // because the USERS reply's field objects are not used for mask details.
                        Field currentField = masksResponse.fields.FirstOrDefault(f => f.id == field_id);

                        // 組合mask select list元件
                        ViewBag.masks = currentField.masks.Select(o => new SelectListItem
                        {
                            Value = o.id.ToString(),
                            Text = o.id.ToString() + "_" + o.name
                        }).ToList();


                        // For each user with masks, builds an HTML summary of those masks from the
                        // field's mask definitions.
                        foreach (var user in field.users)
                        {

                            if (user.masks.Count > 0)
                            {
                                List<string> maskId_SettingText = new List<string>();

                                foreach (var maskId in user.masks)
                                {
                                    // Mask ids that the field does not define are skipped and
                                    // leave no text.
                                    Mask mask = currentField.masks.FirstOrDefault(m => m.id == maskId);
                                    if (mask != null)
                                    {
                                        // The text is meant to be rendered as HTML because of the
                                        // trailing <br/>, so name and setting pass through
                                        // HtmlText. For example, mask 2 named "head" with setting
                                        // {"mask":1} gives "[2] - head -
                                        // {&quot;mask&quot;:1}<br/>".
                                        string text = $"[{mask.id}] - {HtmlText(mask.name)} - {HtmlText(mask.setting)}<br/>";
                                        maskId_SettingText.Add(text);
                                    }
                                }

                                // Entries are joined with ", ", so a second entry follows the
                                // previous <br/> after a comma.
                                user.masksSettingText = string.Join(", ", maskId_SettingText);

                            }

                        }
                    }
                    #endregion



                    // The model is the field's user list, now carrying masksText and, where masks
                    // were found, masksSettingText.
                    return View(field.users);
                }
            }



            return View();
        }

        /// <summary>
        /// Adds a user to a field from an AJAX form. The form is validated first, and the user,
        /// merchant and field are each checked against the API. Then three writes are sent in
        /// order: the user is added to the merchant, given vault access, and given the field
        /// permission with its allowed masks. Each write goes out only after the previous one
        /// succeeded. Earlier writes stay in place when a later one fails.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> AddUsers(IFormCollection form)
        {
            var result = new ResultModel();
            var url = _config["IP"] + "/merchant/adduser";
            var httpMethod = HttpMethod.Post;

            TokenVaultResponse tokenVaultResponse = new TokenVaultResponse();
            // The guard below requires every key. allow_masks must be a comma-separated list of
            // integers; "1, 3" passes because int.TryParse accepts surrounding spaces, while "" or
            // "1,x" is rejected. The four allow flags and default_mask_id must each parse as a
            // single integer.
            string msg;

            //檢查form是否都輸入
            if (!form.ContainsKey("allow_decrypt") ||
                !form.ContainsKey("allow_new") ||
                !form.ContainsKey("allow_update") ||
                !form.ContainsKey("allow_del") ||
                !form.ContainsKey("allow_masks") ||
                !form.ContainsKey("default_mask_id") ||
                !form.ContainsKey("allow_masks") ||
                !form.ContainsKey("vault_id") ||
                !form.ContainsKey("field_id") ||
                !form.ContainsKey("merchant_id") ||
                !form["allow_masks"].ToString().Split(',').All(m => int.TryParse(m, out _)) ||
                !new[] { "allow_decrypt", "allow_new", "allow_update", "allow_del", "default_mask_id" }.All(k => int.TryParse(form[k], out _))
                )
            {
                // Any missing key or unparsable number gives the same "all fields required"
                // message, without naming the key.
                switch (this._currentLanguage)
                {
                    case "en":
                        msg = "All fields are required.";
                        break;
                    case "zh":
                        msg = "所有欄位必填";
                        break;
                    default:
                        msg = "所有欄位必填";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }


            // The validated form values are converted here. "id", the user id, is not among the
            // checked keys; a missing id converts from null to 0 and is then rejected by the user
            // lookup.
            int merchant_id = Convert.ToInt32(form["merchant_id"]);
            int vault_id = Convert.ToInt32(form["vault_id"]);
            int field_id = Convert.ToInt32(form["field_id"]);
            int user_id = Convert.ToInt32(form["id"]);


            // The token is needed for the user, merchant, merchant-add and vault-access calls. The
            // field checks and the field write go to "/v2/vault" endpoints without it.
            var token = User.FindFirstValue("token");


            #region 檢查user_id是否存在
            // Confirms the user exists by scanning the full user list for a uid equal to user_id.
            url = _config["IP"] + "/user/list";
            httpMethod = HttpMethod.Post;
            string[] array = new string[] { "all" };
            var data = new { types = array };
            var postData = new Dictionary<string, string> {
                        {"token",token },
                        {"types",JsonConvert.SerializeObject(data)},
                        {"email","1" },
                        {"phone","1" }
                    };

            var res = await _callApi.CallAPI(url, postData, httpMethod);

            if (res.IsSuccess)
            {
                var resUsers = JsonConvert.DeserializeObject<UserResponse>(res.Data.ToString());

                // An empty list is treated the same as not finding the user.
                if (resUsers.userCount > 0)
                {
                    var found = resUsers.Users.Where(u => u.uid == user_id).FirstOrDefault();

                    if (found == null)
                    {
                        switch (this._currentLanguage)
                        {
                            case "en":
                                msg = "User is not exist.";
                                break;
                            case "zh":
                                msg = "使用者不存在";
                                break;
                            default:
                                msg = "使用者不存在";
                                break;
                        }
                        result.IsSuccess = false;
                        result.Message = msg;
                        return result;
                    }
                }
                else
                {
                    switch (this._currentLanguage)
                    {
                        case "en":
                            msg = "User is not exist.";
                            break;
                        case "zh":
                            msg = "使用者不存在";
                            break;
                        default:
                            msg = "使用者不存在";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;

                }

            }
            else
            {

                switch (this._currentLanguage)
                {
                    case "en":
                        msg = "Check field_id failed.";
                        break;
                    case "zh":
                        msg = "檢查field_id失敗";
                        break;
                    default:
                        msg = "檢查field_id失敗";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }

            #endregion

            #region 檢查merchant_id是否存在
            // Confirms that merchant_id is one of the merchants the token can see.
            url = _config["IP"] + "/merchant/list";
            httpMethod = HttpMethod.Post;
            postData = new Dictionary<string, string> { { "token", token } };
            var res1 = await _callApi.CallAPI(url, postData, httpMethod);

            if (res1.IsSuccess)
            {
                var resDepts = JsonConvert.DeserializeObject<DepartmentsResponse>(res1.Data.ToString());
                // This check tests the merchant count rather than `r`. A count of 0 is reported as
                // an unknown merchant.
                if (resDepts.count > 0)
                {
                    var found = resDepts.merchants.Where(m => m.merchant_id == merchant_id).FirstOrDefault();
                    if (found == null)
                    {
                        switch (this._currentLanguage)
                        {
                            case "en":
                                msg = "Merchint_id is not exist.";
                                break;
                            case "zh":
                                msg = "merchant_id不存在";
                                break;
                            default:
                                msg = "merchant_id不存在";
                                break;
                        }
                        result.IsSuccess = false;
                        result.Message = msg;
                        return result;
                    }
                }
                else
                {
                    switch (this._currentLanguage)
                    {
                        case "en":
                            msg = "Merchint_id is not exist.";
                            break;
                        case "zh":
                            msg = "merchant_id不存在";
                            break;
                        default:
                            msg = "merchant_id不存在";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;

                }

            }
            else
            {

                switch (this._currentLanguage)
                {
                    case "en":
                        msg = "Check merchint_id failed.";
                        break;
                    case "zh":
                        msg = "檢查merchant_id失敗";
                        break;
                    default:
                        msg = "檢查merchant_id失敗";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }
            #endregion

            #region fields是否存在
            // Confirms that field_id exists in the vault. The FIELDS reply is scanned for a
            // matching id.
            url = _config["IP"] + "/v2/vault/get";
            httpMethod = HttpMethod.Post;
            postData = new Dictionary<string, string>{
                    { "Merchant_id" ,merchant_id.ToString() },
                    { "id", vault_id.ToString() },
                    { "info" , "FIELDS" }
                };

            var res2 = await _callApi.CallAPI(url, postData, httpMethod);

            if (res2.IsSuccess)
            {
                var resFields = JsonConvert.DeserializeObject<FieldsResponse>(res2.Data.ToString());

                // An empty field list is treated as the field not existing. A transport failure
                // also gives the same "not exist" message.
                if (resFields.fields.Count > 0)
                {
                    var found = resFields.fields.Where(m => m.id == field_id).FirstOrDefault();
                    if (found == null)
                    {
                        switch (this._currentLanguage)
                        {
                            case "en":
                                msg = "Field_id is not exist.";
                                break;
                            case "zh":
                                msg = "field_id不存在";
                                break;
                            default:
                                msg = "field_id不存在";
                                break;
                        }
                        result.IsSuccess = false;
                        result.Message = msg;
                        return result;
                    }

                }
                else
                {
                    switch (this._currentLanguage)
                    {
                        case "en":
                            msg = "Field_id is not exist.";
                            break;
                        case "zh":
                            msg = "field_id不存在";
                            break;
                        default:
                            msg = "field_id不存在";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;
                }

            }
            else
            {

                switch (this._currentLanguage)
                {
                    case "en":
                        msg = "Field_id is not exist.";
                        break;
                    case "zh":
                        msg = "field_id不存在";
                        break;
                    default:
                        msg = "field_id不存在";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }
            #endregion

            #region 建立使用者
            // First write: adds the user to the merchant.
            url = _config["IP"] + "/merchant/adduser";
            httpMethod = HttpMethod.Post;

            // The data payload is a JSON array with string values, such as
            // [{"uid":"5","merchant_id":"7"}].
            var users = new[]
            {
             
              new { uid = user_id.ToString(), merchant_id = merchant_id.ToString() }

            };

            postData = new Dictionary<string, string> { {
                        "token",token },
                        {"data",JsonConvert.SerializeObject(users)
            },
    };

            var res3 = await _callApi.CallAPI(url, postData, httpMethod);

            if (res3.IsSuccess)
            {
                // The reply is read as DepartmentsResponse only to get `r`. On failure the raw
                // reply text is appended to the message.
                var addUserResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(res3.Data.ToString());

                if (addUserResponse.r != 0)
                {
                    switch (this._currentLanguage)
                    {
                        case "en":
                            msg = "Add user into department failed.";
                            break;
                        case "zh":
                            msg = "加入部門失敗";
                            break;
                        default:
                            msg = "加入部門失敗";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg + res3.Data.ToString();
                    return result;
                }

            }
            else
            {
                result.IsSuccess = false;
                result.Message = res3.Message;
                return result;
            }



            #endregion

            #region 建立使用者Token Vault權限
            // Second write: grants the user access to the vault.
            tokenVaultResponse = new TokenVaultResponse();
            url = _config["IP"] + "/merchant/vault/access";
            httpMethod = HttpMethod.Post;

            // The access code is the fixed value 31, not one taken from the form.
            postData = new Dictionary<string, string> { { "token", token },
            {"vault_id",vault_id.ToString()},
            {"access_code","31" },
            {"merchant_id",merchant_id.ToString() },
            {"user_id",user_id.ToString()}
            
            
            };


            var res4 = await _callApi.CallAPI(url, postData, httpMethod);

            // Only transport failure stops the flow here. The reply's `r` is not read, so an
            // API-side refusal continues to the field step.
            if (!res4.IsSuccess)
            {
                switch (this._currentLanguage)
                {
                    case "en":
                        msg = "Field_id is not exist.";
                        break;
                    case "zh":
                        msg = "加入vault失敗";
                        break;
                    default:
                        msg = "加入vault失敗";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }


            //直接建立Fields使用者權限
            var fieldsResponse = new FieldsResponse();
            // Third write: adds the user to the field with the chosen rights and masks.
            url = _config["IP"] + "/v2/vault";
            httpMethod = HttpMethod.Post;
            try
            {
                // Convert the string array to an integer array
                var allowMasks = Array.ConvertAll(form["allow_masks"].ToString().Split(','), int.Parse);

                // Serialises to, for example,
                // [{"action":"ADD","user_id":5,"field_id":9,"allow_decrypt":1,"allow_new":0,"allow_update":0,"allow_del":0,"masks":[1,3],"default_mask_id":1}].
                // user_id and field_id take their names from the local variables.
                var fieldUsers = new[]
                    {
              new { action = "ADD", user_id, field_id, allow_decrypt = Convert.ToInt32(form["allow_decrypt"].ToString()), allow_new = Convert.ToInt32(form["allow_new"].ToString()), allow_update = Convert.ToInt32(form["allow_update"].ToString()), allow_del = Convert.ToInt32(form["allow_del"].ToString()), masks = allowMasks, default_mask_id = Convert.ToInt32(form["default_mask_id"]) }

                    };


                // postData is assigned inside the try. The catch returns, so the call below only
                // runs with this payload.
                postData = new Dictionary<string, string> { {
                        "id",vault_id.ToString()
                } ,
                { "info","USERS"},
                { "Merchant_id",merchant_id.ToString() },
                {"data" , JsonConvert.SerializeObject (fieldUsers )}
            };
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Message = ex.Message + ex.InnerException?.Message;
                return result;
            }



            // The field write is sent after the try block has built its data.
            var res5 = await _callApi.CallAPI(url, postData, httpMethod);

            if (res5.IsSuccess)
            {
                var addField = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(res5.Data.ToString());
                // A non-zero `r` is reported with the code and the API message appended, for
                // example "...failed.5,<message>".
                if (addField.r != 0)
                {
                    switch (this._currentLanguage)
                    {
                        case "en":
                            msg = "Add user into Field_id failed.";
                            break;
                        case "zh":
                            msg = "加入Fields失敗";
                            break;
                        default:
                            msg = "加入Fields失敗";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg + addField.r.ToString() + "," + addField.m?.ToString();
                    return result;
                }

                // Only here does the whole sequence count as successful.
                switch (this._currentLanguage)
                {
                    case "en":
                        msg = "Add user into fields Success.";
                        break;
                    case "zh":
                        msg = "加入Fields成功";
                        break;
                    default:
                        msg = "加入Fields成功";
                        break;
                }
                result.IsSuccess = true;
                result.Message = msg;
                return result;
            }
            else
            {
                switch (this._currentLanguage)
                {
                    case "en":
                        msg = "Add user into Field_id failed.";
                        break;
                    case "zh":
                        msg = "加入Fields失敗";
                        break;
                    default:
                        msg = "加入Fields失敗";
                        break;
                }
                result.IsSuccess = false;
                // On transport failure, the reply data, not CallAPI's Message, is appended to the
                // message.
                result.Message = msg + res5.Data.ToString();
                return result;
            }


            #endregion


        }

        /// <summary>
        /// Removes a user from a field. Unlike the other AJAX actions, it takes a JSON body such as
        /// {"Merchant_id":7,"vault_id":3,"field_id":9,"user_id":5}. GetProperty is case-sensitive
        /// and throws when a name is missing. GetInt32 throws when the value is not a number, so a
        /// malformed body fails before any API call.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> DelUsers([FromBody] JsonElement requestData)
        {
            var result = new ResultModel();
            string msg;

            // Access individual properties
            int Merchant_id = requestData.GetProperty("Merchant_id").GetInt32();
            int vault_id = requestData.GetProperty("vault_id").GetInt32();
            int field_id = requestData.GetProperty("field_id").GetInt32();
            int user_id = requestData.GetProperty("user_id").GetInt32();


            var token = User.FindFirstValue("token");

            var url = _config["IP"] + "/v2/vault";
            var httpMethod = HttpMethod.Post;

            // The removal is a single DEL entry on the USERS list of the vault, identified by user
            // and field.
            var users = new[]
            {

              new { action = "DEL", user_id, field_id }

            };

            var postData = new Dictionary<string, string> { { "id", vault_id.ToString()
                },
                { "data" , JsonConvert.SerializeObject (users )},
                { "info","USERS"},
                { "Merchant_id",Merchant_id.ToString() },



            };

            var res = await _callApi.CallAPI(url, postData, httpMethod);

            if (res.IsSuccess)
            {
                var addField = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(res.Data.ToString());
                // Success requires `r` equal to 0. Otherwise the API's `m` is returned as the
                // message.
                if (addField.r == 0)
                {
                    switch (this._currentLanguage)
                    {
                        case "en":
                            msg = "Remove user success.";
                            break;
                        case "zh":
                            msg = "移除使用者成功";
                            break;
                        default:
                            msg = "移除使用者成功";
                            break;
                    }
                    result.IsSuccess = true;
                    result.Message = msg;
                    return result;
                }

                result.IsSuccess = false;
                result.Message = addField.m.ToString();
                return result;
            }

            // Reached only when the transport failed.
            result.IsSuccess = false;
            result.Message = res.Message;
            return result;


        }


        #endregion

        #region 遮罩

        /// <summary>
        /// Shows the masks of one field. The vault name comes from INFO and the masks from MASKS.
        /// If the masks cannot be found for field_id, the user is sent back to ListFields for the
        /// same vault.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> ListMasks(int Merchant_id, int vault_id, int field_id)
        {
            if (!User.Identity.IsAuthenticated)
            {
                return RedirectToAction("Login", "User");
            }

            // 設置動態選單標題
            ViewBag.Merchant_id = Merchant_id;
            ViewBag.vault_id = vault_id;
            ViewBag.field_id = field_id;

            // Route values for the ListFields redirect. They carry the ids back as query-string
            // parameters with the same names.
            var queryString = new RouteValueDictionary
    {
        { "Merchant_id", Merchant_id },
        { "vault_id", vault_id },
        { "field_id", field_id }
    };

            //get token vault
            var url = _config["IP"] + "/v2/vault/get";
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            var postData = new Dictionary<string, string>{
                { "Merchant_id",Merchant_id.ToString() },
                { "id", vault_id.ToString()},
                { "info","INFO"}
            };

            // A failure here only leaves VaultName unset. The page still continues.
            var result = await _callApi.CallAPI(url, postData, httpMethod);
            if (result.IsSuccess)
            {
                var tokenVaultResponse = JsonConvert.DeserializeObject<TokenVaultResponse>(result.Data.ToString());
                // Both `r` equal to 0 and a non-empty info list are needed before info[0] is read.
                if (tokenVaultResponse.r == 0 && tokenVaultResponse.info.Count > 0)
                {
                    ViewBag.VaultName = tokenVaultResponse.info[0].name;
                }

            }

            //get field
            postData = new Dictionary<string, string>{
                { "Merchant_id",Merchant_id.ToString() },
                { "id", vault_id.ToString()},
                { "info","MASKS"}
            };


            // Reuses the "/v2/vault/get" URL and POST from the INFO call, with info MASKS.
            result = await _callApi.CallAPI(url, postData, httpMethod);

            if (result.IsSuccess)
            {
                var fieldsResponse = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());
                if (fieldsResponse.r == 0 && fieldsResponse.fields.Count > 0)
                {
                    // The requested field is picked from the reply. Its masks become the view
                    // model.
                    var field = fieldsResponse.fields.Where(f => f.id == field_id).FirstOrDefault();
                    if (field != null)
                    {
                        ViewBag.FieldName = field.name;
                        return View(field.masks);
                    }
                }
            }
            // Reached on transport failure, a non-zero `r`, an empty list or an unknown field_id.
            return RedirectToAction("ListFields", queryString);

        }

        /// <summary>
        /// Creates a field in a vault from a posted form, then redirects to that vault's ListFields
        /// page with the outcome in TempData. The message is "Create success" only when the API
        /// returns `r` equal to 0 and no failInfo.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> CreateField(backstage.Models.TokenVault.FieldForCreate FieldForCreate)
        {
            //跳回去用
            var queryString = new RouteValueDictionary
            {
                { "Merchant_id", FieldForCreate.merchant_id },
                { "vault_id", FieldForCreate.vault_id }
            };

            // The try covers the API call and the reply parsing. Any exception there is reported
            // through TempData on the same redirect.
            try
            {
                var url = _config["IP"] + "/v2/vault";

                if (!User.Identity.IsAuthenticated)
                {
                    return RedirectToAction("Login", "User");
                }

                // An empty name stops here without calling the API.
                if (string.IsNullOrEmpty(FieldForCreate.name))
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = "名稱不能為空";
                    return RedirectToAction("ListFields", queryString);
                }


                var httpMethod = HttpMethod.Post;
                var token = User.FindFirstValue("token");

                // The field is sent as a one-entry ADD array, using the name for both name and
                // desc and marking it enabled. For example:
                // [{"action":"ADD","name":"card","desc":"card","format_exp":"...","enabled":true}].
                var fields = new[]
                {

              new { action = "ADD", name = FieldForCreate.name, desc = FieldForCreate.name, format_exp = FieldForCreate.format_exp, enabled = true }

            };

                var postData = new Dictionary<string, string> { {
                        "Merchant_id",FieldForCreate.merchant_id.ToString()
                },
                { "info","FIELDS"},
                { "id",FieldForCreate.vault_id.ToString() },
                {"data" , JsonConvert.SerializeObject (fields )}



                };

                var res = await _callApi.CallAPI(url, postData, httpMethod);


                if (res.IsSuccess)
                {
                    var fieldsResponse = JsonConvert.DeserializeObject<FieldsResponse>(res.Data.ToString());

                    if (fieldsResponse.r == 0)
                    {
                        // `r` can be 0 while failInfo still lists per-entry errors. Only a null
                        // failInfo counts as success.
                        if (fieldsResponse.failInfo == null)
                        {
                            TempData["IsSuccess"] = true;
                            TempData["msg"] = "Create success";
                            return RedirectToAction("ListFields", queryString);
                        }


                        TempData["IsSuccess"] = false;
                        // The failInfo messages are joined with ", " and unescaped, as in the
                        // permission actions.
                        TempData["msg"] = Regex.Unescape(String.Join(", ", fieldsResponse.failInfo));
                        return RedirectToAction("ListFields", queryString);
                    }
                    else
                    {
                        TempData["IsSuccess"] = false;
                        // For a non-zero `r`, the CallAPI Message is shown rather than the API's
                        // own message.
                        TempData["msg"] = res.Message;
                        return RedirectToAction("ListFields", queryString);
                    }


                }


            }
            catch (Exception ex)
            {
                TempData["IsSuccess"] = false;
                TempData["msg"] = ex.Message + ex.InnerException?.Message;
                return RedirectToAction("ListFields", queryString);
            }




            // Reached only when the transport itself failed.
            TempData["IsSuccess"] = false;
            TempData["msg"] = "Create fail.";
            return RedirectToAction("ListFields", queryString);
        }


        /// <summary>
        /// Turns any value into HTML-encoded text. Convert.ToString gives "" for null. HtmlEncode
        /// replaces &lt;, &gt;, &amp;, quotes and apostrophes. For example, a&lt;b becomes
        /// a&amp;lt;b.
        /// </summary>
        private static string HtmlText(object value)
        {
            return System.Net.WebUtility.HtmlEncode(Convert.ToString(value));
        }

        /// <summary>
        /// Parses an integer and falls back to 0 for null, empty or non-numeric text. For example,
        /// "12" gives 12, while "" and "x" give 0. A form key holding two values arrives as "1,2"
        /// and also gives 0.
        /// </summary>
        private int GetValidIntegerValue(string input)
        {
            if (int.TryParse(input, out int intValue))
            {
                return intValue;
            }
            else
            {
                return 0;
            }
        }

        // * merchant_id (Number): 商戶 ID
        // * vault_id (Number): Vault ID
        // * field_id (Number): Vault Field ID
        // * ---
        // * mask (Number): bit 0 ('|'), and bit 1 ('#')
        // * size_init (Number): size of head
        // * size_end (Number): size of tail
        // * type (Number): mask type
        // * name (String): mask name
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> CreateMask(IFormCollection form)
        {
            // Creates or updates a mask from an AJAX form. A form carrying an integer mask_id
            // sends a MOD for that id. Without one it sends an ADD, and mask_id stays null.
            var result = new ResultModel();

            // 檢查是否包含 "mask_id" 和其值是否為整數
            int? mask_id = form.ContainsKey("mask_id") && int.TryParse(form["mask_id"], out int maskIdValue)
                ? maskIdValue
                : null;

            try
            {
                var url = _config["IP"] + "/v2/vault";
                string msg;
                // An absent "name" key gives empty StringValues, which converts to null, so a
                // missing key is caught the same way as an empty value.
                if (string.IsNullOrEmpty(form["name"]))
                {
                    switch (this._currentLanguage)
                    {
                        case "en":
                            msg = "Name is empty.";
                            break;
                        case "zh":
                            msg = "名稱不能為空";
                            break;
                        default:
                            msg = "名稱不能為空";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;
                }
                var httpMethod = HttpMethod.Post;
                var token = User.FindFirstValue("token");
                // mask, size_init and size_end fall back to 0 when missing or non-numeric, so they
                // never stop the request. field_id and type, by contrast, go through
                // Convert.ToInt32, which throws on bad text; that is caught below.
                int mask = GetValidIntegerValue(form["mask"]);
                int size_init = GetValidIntegerValue(form["size_init"]);
                int size_end = GetValidIntegerValue(form["size_end"]);

                var type = "ADD";
                // The presence of mask_id alone switches the action to modify.
                if (mask_id != null)
                {
                    type = "MOD";
                }

                // setting is serialised to its own JSON string first, so it travels as a string
                // inside the data JSON. For example, mask 1, size_init 3, size_end 4 give
                // "setting":"{\"mask\":1,\"size_init\":3,\"size_end\":4}". For an ADD, id is
                // written as null.
                var masks = new[]
                {
             
              new { action = type, field_id = Convert.ToInt32(form["field_id"]), name = form["name"].ToString(), type = Convert.ToInt32(form["type"]), setting = System.Text.Json.JsonSerializer.Serialize(new { mask, size_init, size_end }), id = mask_id }
            };
                // merchant_id and vault_id are forwarded as raw form text, without parsing.
                var postData = new Dictionary<string, string> { {
                        "Merchant_id",form["merchant_id"]
                },
                { "info","MASKS"},
                { "id",form["vault_id"] },
                {"data" , JsonConvert.SerializeObject (masks )},
            };

                var res = await _callApi.CallAPI(url, postData, httpMethod);
                if (res.IsSuccess)
                {
                    var Response = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(res.Data.ToString());
                    if (Response.r == 0)
                    {
                        // As in CreateField, `r` equal to 0 with a non-null failInfo still counts
                        // as failure.
                        if (Response.failInfo == null)
                        {
                            // The success text depends on whether an add or a modify was sent.
                            if (mask_id == null)
                            {
                                switch (this._currentLanguage)
                                {
                                    case "en":
                                        msg = "Create mask success.";
                                        break;
                                    case "zh":
                                        msg = "新增遮罩成功";
                                        break;
                                    default:
                                        msg = "新增遮罩成功";
                                        break;
                                }
                                result.IsSuccess = true;
                                result.Message = msg;

                            }
                            else
                            {
                                switch (this._currentLanguage)
                                {
                                    case "en":
                                        msg = "Revise mask success.";
                                        break;
                                    case "zh":
                                        msg = "編輯遮罩成功";
                                        break;
                                    default:
                                        msg = "編輯遮罩成功";
                                        break;
                                }
                                result.IsSuccess = true;
                                result.Message = msg;

                            }
                            return result;
                        }
                        else
                        {
                            result.IsSuccess = false;
                            // The failInfo entries are joined and unescaped for display.
                            result.Message = Regex.Unescape(String.Join(", ", Response.failInfo));

                            return result;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        // A non-zero `r` reports the API's `m`.
                        result.Message = Response.m.ToString();
                        return result;
                    }
                }
                else
                {
                    result.IsSuccess = false;
                    result.Message = res.Message;
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Conversion errors from field_id or type, and reply parsing errors, end up here.
                result.IsSuccess = false;
                result.Message = ex.Message + ex.InnerException?.Message;
                return result;
            }

        }

        /// <summary>
        /// Deletes one mask, identified only by its id within the vault's MASKS list, and returns a
        /// ResultModel.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> DeleteMask(int merchant_id, int vault_id, int mask_id)
        {

            var result = new ResultModel();

            var url = _config["IP"] + "/v2/vault";
            var httpMethod = HttpMethod.Post;
            string msg;

            // The payload is a one-entry DEL array, for example [{"action":"DEL","id":4}].
            var masks = new[]
            {
              new { action = "DEL", id = mask_id }
            };

            var postData = new Dictionary<string, string> { {
                        "id",vault_id.ToString()
                },
                { "Merchant_id",merchant_id.ToString() },
                { "info","MASKS"},
                { "data" , JsonConvert.SerializeObject (masks )},
            };

            var res = await _callApi.CallAPI(url, postData, httpMethod);

            if (res.IsSuccess)
            {

                try
                {
                    var resMasks = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(res.Data.ToString());
                    // Success is judged by failInfo alone. The reply's `r` is not read in this
                    // method.
                    if (resMasks.failInfo == null)
                    {
                        switch (this._currentLanguage)
                        {
                            case "en":
                                msg = "Delete mask success.";
                                break;
                            case "zh":
                                msg = "遮罩刪除成功";
                                break;
                            default:
                                msg = "遮罩刪除成功";
                                break;
                        }
                        result.IsSuccess = true;
                        result.Message = msg;
                        return result;

                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = Regex.Unescape(String.Join(", ", resMasks.failInfo));
                        return result;

                    }
                }
                catch (Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message + ex.InnerException?.Message;
                    return result;
                }
            }

            // Reached only when the transport failed.
            result.IsSuccess = false;
            result.Message = res.Message;
            return result;

        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> EditMask(IFormCollection form)
        {
            ResultModel result = new ResultModel();
            return result;
        }

        #endregion




        /// <summary>
        /// Returns the vault table rows for a merchant as an HTML fragment, sorted by vault_id. If
        /// the call fails, `r` is not 0 or there are no vaults, it returns 200 with an empty body,
        /// so the caller finds no rows to insert.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> ListTokenVaultAjax(int merchantId)
        {


            var token = User.FindFirstValue("token");

            var url = _config["IP"] + "/v2/vault/get";
            var httpMethod = HttpMethod.Post;
            // Without an info key the request asks for every vault of the merchant.
            var postData = new Dictionary<string, string>{
                { "Merchant_id",merchantId.ToString() }
            };
            var result = await _callApi.CallAPI(url, postData, httpMethod);

            if (result.IsSuccess)
            {
                var tokenVaultResponse = JsonConvert.DeserializeObject<TokenVaultResponse>(result.Data.ToString());
                if (tokenVaultResponse.r == 0)
                {
                    if (tokenVaultResponse.info.Count > 0)
                    {
                        // 按vault_id升序排序
                        var sortedList = tokenVaultResponse.info.OrderBy(a => a.vault_id);

                        string btnStatus, rows, tab_Permission, tab_Fields;
                        // This starting label is replaced for every row inside the loop.
                        btnStatus = (this._currentLanguage == "en") ? "Disable" : (this._currentLanguage == "zh") ? "停用" : "停用";
                        rows = "";
                        (tab_Permission, tab_Fields) = (this._currentLanguage == "en") ? ("Permission", "Fields") : (this._currentLanguage == "zh") ? ("權限", "欄位") : ("權限", "欄位");


                        foreach (var tokenVault in sortedList)
                        {
                            // The status label is chosen per vault from enabled == 1, again in
                            // English only for "en".
                            if (tokenVault.enabled == 1)
                            {
                                btnStatus = (this._currentLanguage == "en") ? "Enable" : (this._currentLanguage == "zh") ? "啟用" : "啟用";
                            }
                            else
                            {
                                btnStatus = (this._currentLanguage == "en") ? "Disable" : (this._currentLanguage == "zh") ? "停用" : "停用";
                            }


                            //Token Vault 列
                            var row = $@"<tr class=""expense-color"">
												<td><a href=""/TokenVault/Edit/{tokenVault.vault_id}?merchantid={merchantId}""> {tokenVault.vault_id}</a></td>
												<td class=""tokenVaultRow"" data-merchantid=""{merchantId}""  data-vaultid=""{tokenVault.vault_id}"" >{HtmlText(tokenVault.name)}</td>
												<td>{HtmlText(tokenVault.desc)}</td>
												<td>{HtmlText(tokenVault.type)}</td>
												<td>{HtmlText(tokenVault.created)}</td>
                                                    <td>{btnStatus}</td>
                                                      <td>
                                                        <button class=""btn btnPermission btn-sm permissionBtn"" data-Merchant_id=""{merchantId}"" data-vault_id=""{tokenVault.vault_id}"">{tab_Permission}</button>
                                                        <button class=""btn btn-sm btnPermission fieldsBtn"" data-Merchant_id=""{merchantId}"" data-vault_id=""{tokenVault.vault_id}"" >{tab_Fields}</button>
                                                      </td>
												<td>{tokenVault.tokenCount}</td>
												<td>{tokenVault.userCount}</td>
												
												</tr>";


                            // Rows are appended in sorted order to form one fragment.
                            rows = rows + row;

                           
                        }
                        // Content(string) sends the fragment with ASP.NET Core's default
                        // text/plain content type.
                        return Content(rows);
                    }
                    else
                    {
                        //沒有Token Vault
                        return Ok();
                    }
                }
                else
                {
                    return Ok();
                }
            }
            else
            {
                return Ok();
            }
        }

        /// <summary>
        /// Shows the empty create form with only the merchant dropdown filled.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> CreateTokenVault()
        {
            #region 獲取部門清單
            DepartmentsResponse DepartmentsResponse = new DepartmentsResponse();

            var url = _config["IP"] + "/merchant/list";
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");

            var postData = new Dictionary<string, string>
            {
                {"token", token }
            };

            var result = await _callApi.CallAPI(url, postData, httpMethod);
            if (result.IsSuccess)
            {
                DepartmentsResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());

                if (DepartmentsResponse.r == 0)
                {
                    ViewBag.DepartmentsList = DepartmentsResponse.merchants.Select(o => new SelectListItem
                    {
                        Value = o.merchant_id.ToString(),
                        Text = o.merchant_id.ToString() + "_" + o.name
                    }).ToList();
                }

            }
            #endregion

            return View();
        }


        // /TokenVault/Edit/1046
        [Authorize(Policy = "AdminOnly")]
        [HttpGet("/TokenVault/Edit/{id}")]
        public async Task<IActionResult> Edit(int id, [FromQuery] int merchantid)
        {
            #region 獲取部門清單
            // Shows the edit page for vault `id`. The route id is the vault id and merchantid
            // comes from the query string, matching the links built in ListTokenVaultAjax. The
            // merchant dropdown is loaded first, then the vault's INFO record becomes the model.
            DepartmentsResponse DepartmentsResponse = new DepartmentsResponse();
            var url = _config["IP"] + "/merchant/list";
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");

            var postData = new Dictionary<string, string>
            {
                {"token", token }
            };

            // A failure here only leaves the dropdown empty. The vault is still fetched.
            var result = await _callApi.CallAPI(url, postData, httpMethod);
            if (result.IsSuccess)
            {
                DepartmentsResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());

                if (DepartmentsResponse.r == 0)
                {
                    ViewBag.DepartmentsList = DepartmentsResponse.merchants.Select(o => new SelectListItem
                    {
                        Value = o.merchant_id.ToString(),
                        Text = o.merchant_id.ToString() + "_" + o.name
                    }).ToList();
                }

            }
            #endregion


            var httpMethod2 = HttpMethod.Post;
            var url2 = _config["IP"] + "/v2/vault/get";
            var postData2 = new Dictionary<string, string>{
                { "Merchant_id",merchantid.ToString() },
                { "id", id.ToString()},
                { "info","INFO"}
            };

            var result2 = await _callApi.CallAPI(url2, postData2, httpMethod2);
            if (result2.IsSuccess)
            {
                var tokenVaultResponse = JsonConvert.DeserializeObject<TokenVaultResponse>(result2.Data.ToString());
                if (tokenVaultResponse.r == 0)
                {
                    // An unknown vault for this merchant redirects to List. A failed call or a
                    // non-zero `r` falls through to a view with no model.
                    if (tokenVaultResponse.info.Count > 0)
                    {

                        return View(tokenVaultResponse.info[0]);
                    }
                    else
                    {
                        return RedirectToAction("List");
                    }

                }

            }






            return View();
        }



        /// <summary>
        /// Handles the create form. The merchant dropdown is loaded first, so it is ready whenever
        /// the form is shown again. The form is then validated, and the vault is sent to the API.
        /// Success redirects to List. An API refusal shows the form again with the error in
        /// TempData.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> CreateTokenVault(TokenVaultForCreate tokenVault)
        {
            DepartmentsResponse DepartmentsResponse = new DepartmentsResponse();
            var url = _config["IP"] + "/merchant/list";
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");

            var postData = new Dictionary<string, string>
                    {
                        {"token", token }
                    };

            var result = await _callApi.CallAPI(url, postData, httpMethod);
            if (result.IsSuccess)
            {
                DepartmentsResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());

                if (DepartmentsResponse.r == 0)
                {
                    ViewBag.DepartmentsList = DepartmentsResponse.merchants.Select(o => new SelectListItem
                    {
                        Value = o.merchant_id.ToString(),
                        Text = o.merchant_id.ToString() + "_" + o.name
                    }).ToList();
                }

            }


            //validation
            string msg;
            // Errors go into ModelState under the property names, so the view can show them beside
            // the matching inputs.
            if (string.IsNullOrEmpty(tokenVault.name))
            {
                msg = (this._currentLanguage == "en") ? " can't be empty." : (this._currentLanguage == "zh") ? "不能為空" : "不能為空";
                this.ModelState.AddModelError("name", msg);
            }


            // merchant_id is 0 when no merchant was picked, because the unbound int keeps its
            // default.
            if (tokenVault.merchant_id == 0)
            {
                msg = (this._currentLanguage == "en") ? " can't be empty." : (this._currentLanguage == "zh") ? "部門不能為空" : "部門不能為空";
                this.ModelState.AddModelError("merchant_id", msg);
            }
            // Any validation error redisplays the posted values without calling the API.
            if (!ModelState.IsValid)
            {
                return View(tokenVault);
            }




            // Vault creation goes to a "/tsp" path rather than "/v2/vault".
            url = _config["IP"] + "/tsp/merchant/vault/add";

            // The whole bound model is serialised as the data JSON, so its property names decide
            // the keys the API receives.
            postData = new Dictionary<string, string>{
                        { "token",token },
                        {"data", JsonConvert.SerializeObject (tokenVault) }
    };


            // `httpMethod` is still the POST set for the merchant list call.
            result = await _callApi.CallAPI(url, postData, httpMethod);
            if (result.IsSuccess)
            {
                var Response = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());

                if (Response.r == 0)
                {
                    msg = (this._currentLanguage == "en") ? "Create Token Vault success." : (this._currentLanguage == "zh") ? "新增Token Vault成功" : "新增Token Vault成功";
                    TempData["IsSuccess"] = true;
                    TempData["msg"] = msg;
                    return RedirectToAction("List");

                }
                else
                {

                    TempData["IsSuccess"] = false;
                    // `m` is stored as serialised JSON, so a plain string message appears with
                    // quotes.
                    TempData["msg"] = JsonConvert.SerializeObject(Response.m);
                    DepartmentsResponse = new DepartmentsResponse();

                    url = _config["IP"] + "/merchant/list";
                    httpMethod = HttpMethod.Post;
                    // The merchant dropdown is loaded again before the form is redisplayed with
                    // the posted values.
                    postData = new Dictionary<string, string>
                    {
                        {"token", token }
                    };

                    result = await _callApi.CallAPI(url, postData, httpMethod);
                    if (result.IsSuccess)
                    {
                        DepartmentsResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());

                        if (DepartmentsResponse.r == 0)
                        {
                            ViewBag.DepartmentsList = DepartmentsResponse.merchants.Select(o => new SelectListItem
                            {
                                Value = o.merchant_id.ToString(),
                                Text = o.merchant_id.ToString() + "_" + o.name
                            }).ToList();
                        }

                    }


                    return View(tokenVault);
                }


            }

            // Reached when the create call failed at the transport level. The view gets no model,
            // and no message is set.
            return View();

        }

    }


}
