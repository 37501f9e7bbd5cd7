/*
 * A back-office controller that keeps almost no data of its own: each action fills a string
 * dictionary, sends it through ICallApi to the address in the "IP" setting plus a path, and reads
 * the JSON reply with Newtonsoft. Login is the entry point. It checks the credentials against the
 * bare "IP" address, picks the Admin or Merchant role, and signs in a cookie principal holding
 * username, token and role claims. The other API-calling actions read that token back with
 * FindFirstValue("token"). Messages shown to the user come from a switch on the two-letter request
 * language, and page-to-page outcomes travel in TempData "IsSuccess" and "msg".
 */
using backstage.Helpers;
using backstage.Models;
using backstage.Models.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using TokenVault_management.Models;

namespace backstage.Controllers
{
    /// <summary>
    /// Controller for logins, users, departments and admin flags. The AdminOnly actions depend on
    /// the Role claim that Login writes, which is always either "Admin" or "Merchant".
    /// </summary>
    public class UserController : Controller
    {
        /// <summary>
        /// Static, so every controller instance shares one NLog logger named after this class.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IConfiguration _config;
        private readonly ICallApi _callApi;
        private readonly IStringLocalizer<UserController> _localizer;
        /// <summary>
        /// Two-letter language code, fixed once in the constructor. Every message switch compares
        /// it with "en" and "zh"; any other code falls to the default branch, which uses the same
        /// text as "zh".
        /// </summary>
        private readonly string _currentLanguage;

        public UserController(
            IConfiguration config, 
            ICallApi callApi,
            IHttpContextAccessor httpContextAccessor,
            IStringLocalizer<UserController> localizer)
        {
            _config = config;
            _callApi = callApi;
            _httpContextAccessor = httpContextAccessor;
            _localizer = localizer;
            // Reads the culture chosen by the request localization middleware. If that feature is
            // absent, Get returns null and the next line throws while the controller is being
            // built.
            var requestCulture = _httpContextAccessor.HttpContext.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>();
            var currentculture = requestCulture.RequestCulture.Culture;
            // TwoLetterISOLanguageName reduces a full culture to its language, so both zh-TW and
            // zh-CN give "zh", and en-US gives "en".
            _currentLanguage = currentculture.TwoLetterISOLanguageName;
        }

        [HttpGet]
        public async Task<IActionResult> Login()
        {
            // Shows the empty login form; the POST overload below does all the work.
            return View();
        }

        /// <summary>
        /// Login submit. It posts the credentials first with the admin-login permission flag. An r
        /// of 0 with a token signs the user in and redirects to Home, an r of 65796 retries once
        /// with merchant-login, and any other r shows the API message on the form.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Login(User user, string returnUrl)
        {
            logger.Info("test");
            // This first check catches binding and annotation errors before the manual empty-field
            // checks; View(user) redisplays what was typed.
            if (!ModelState.IsValid) return View(user);

            // Adds the error under the "username" key so the view shows it beside that field. In
            // English the text is the localized label plus " can't be empty.", and in Chinese the
            // label is followed directly by the suffix.
            if (string.IsNullOrEmpty(user.username))
            {
                string msg;
                switch (_currentLanguage)
                {
                    case "en":
                        msg = " can't be empty.";
                        break;
                    case "zh":
                        msg = "不得空白";
                        break;
                    default:
                        msg = "不得空白";
                        break;
                }
                ModelState.AddModelError("username", _localizer["username"] + msg);
            }
            // Same pattern for the password, keyed "pwd" to match the bound property, with the
            // label looked up under "password".
            if (string.IsNullOrEmpty(user.pwd))
            {
                string msg;
                switch (_currentLanguage)
                {
                    case "en":
                        msg = " can't be empty.";
                        break;
                    case "zh":
                        msg = "不得空白";
                        break;
                    default:
                        msg = "不得空白";
                        break;
                }
                ModelState.AddModelError("pwd", _localizer["password"] + msg);
            }
            // Second validity check, which now includes any errors the two manual checks added.
            if (!ModelState.IsValid) return View(user);
            UserLogin Response = new UserLogin();
            // The login call goes to the bare "IP" setting with no path appended; every other
            // endpoint here adds a path to the same base.
            var url = _config["IP"];
            var parameters = new Dictionary<string, string>();
            parameters.Add("username", user.username);
            parameters.Add("pwd", user.pwd);
            // The form-style indexed key carries the permission being requested. It starts as
            // admin-login, and the 65796 branch rewrites this same key in place for the second
            // attempt.
            parameters.Add("reqPermFlag[0]", "admin-login");
            var httpMethod = HttpMethod.Post;

            // Two attempts at most. Trace: the first reply has r 65796, so currentTry becomes 1,
            // the flag turns into merchant-login and the loop runs again. If the second reply is
            // also 65796, currentTry reaches 2, the loop ends and the generic error at the bottom
            // is shown.
            var maxTry = 2;
            int currentTry = 0;
            while (currentTry < maxTry)
            {
                try
                {
                    // Any exception from the call, the JSON parsing or the role lookup below lands
                    // in the outer catch and ends the request with a 500, without a retry.
                    ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);
                    if (result.IsSuccess)
                    {
                        Response = JsonConvert.DeserializeObject<UserLogin>(result.Data.ToString());
                        // Sign-in needs both r equal to 0 and a non-empty token, because the token
                        // becomes a claim that later API calls send.
                        if (Response.r == 0 && !string.IsNullOrEmpty(Response.token))
                        {
                            //get user info to check pemission
                            string role = "";
                            // assume they are all merchant
                            // if username is "theone" it gets the admin role
                            if (user.username == "theone")
                            {
                                role = "Admin";
                            }
                            else//if not cheack if its in admin list, if yes get admin role
                            {
                                // Overwriting url and parameters here cannot disturb the retry
                                // loop, because this branch always ends in the redirect below.
                                url = _config["IP"] + "/admin/list";
                                httpMethod = HttpMethod.Post;
                                string[] types = new string[] { "admin" };
                                var typeBody = new { types = types };
                                // Merchant is the fallback. A failed list call, a non-zero r, a
                                // missing entry or a disabled entry all leave the user a Merchant
                                // instead of failing the login.
                                role = "Merchant";
                                parameters = new Dictionary<string, string>();
                                parameters.Add("token", Response.token);
                                // The types array travels as a JSON string inside a form field,
                                // giving {"types":["admin"]}.
                                parameters.Add("types", JsonConvert.SerializeObject(typeBody));
                                result = await _callApi.CallAPI(url, parameters, httpMethod);
                                UserResponse UserResponse = new UserResponse();
                                if (result.IsSuccess)
                                {
                                    UserResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
                                    if (UserResponse.r == 0)
                                    {
                                        // Matches by username. The entry must also have enabled
                                        // equal to 1, so a listed but disabled admin still signs
                                        // in as Merchant.
                                        User foundUser = UserResponse.Users.Where(t => t.username == user.username).FirstOrDefault();
                                        if (foundUser != null && foundUser.enabled == 1)
                                        {
                                            role = "Admin";
                                        }
                                    }
                                }
                            }
                            // Convert.ToInt32 on a missing setting (null) returns 0, which makes
                            // the session expire right away. A non-numeric value throws
                            // FormatException, and the outer catch turns that into a 500.
                            int LoginExpireMinute = Convert.ToInt32(_config["LoginExpireMinute"]);
                            var tokenKey = _config["TokenKey"];
                            var cookieOptions = new CookieOptions();
                            cookieOptions.Expires = DateTime.Now.AddMinutes(LoginExpireMinute);
                            cookieOptions.HttpOnly = true;
                            // Passing the non-empty authentication type "Cookies" is what makes
                            // the identity count as authenticated; the three claims are what the
                            // other actions and the AdminOnly policy read.
                            var identity = new ClaimsIdentity(new[]
                            {
                                new Claim("username", user.username),
                                new Claim("token", Response.token),
                                new Claim(ClaimTypes.Role, role),
                            }, "Cookies");
                            var principal = new ClaimsPrincipal(identity);

                            try
                            {
                                // Signs in under the "Cookies" scheme. IsPersistent keeps the
                                // cookie across browser restarts, and its lifetime is
                                // LoginExpireMinute minutes from now.
                                await HttpContext.SignInAsync("Cookies", principal,
                                        new AuthenticationProperties
                                        {
                                            AllowRefresh = true,
                                            // Refreshing the authentication session should be allowed.
                                            IsPersistent = true,
                                            ExpiresUtc = DateTime.Now.AddMinutes(LoginExpireMinute),
                                        });
                            }
                            catch (Exception ex)
                            {
                                // A sign-in failure is only traced; the redirect to Home below
                                // still runs.
                                logger.Trace(ex.Message + ex.InnerException?.Message);
                            }
                            return RedirectToAction(nameof(HomeController.Index), "Home");
                        }
                        else if(Response.r == 65796)// no permission
                        {
                            // Counts the attempt and swaps the permission flag. The credentials
                            // stay in the same dictionary, so continue resends them to the same
                            // URL.
                            currentTry++;
                            parameters["reqPermFlag[0]"] = "merchant-login";
                            continue;
                        }
                        // Any other non-zero r ends the attempt; the API's message m is passed to
                        // the page through TempData.
                        TempData["IsSuccess"] = false;
                        TempData["msg"] = Response.m;
                        return View(result.Message);
                    }
                    else
                    {
                        // A transport-level failure is not retried and returns 400 with the call's
                        // message.
                        logger.Debug(result.Message);
                        return BadRequest(result.Message);
                    }

                }
                catch (Exception ex)
                {
                    logger.Debug(ex.Message);
                    // The exception text is sent in the 500 body.
                    return StatusCode(500, $"API 呼叫發生錯誤：{ex.Message}");
                }
            }

            // 超過重試次數後返回錯誤訊息
            TempData["IsSuccess"] = false;
            // Reached only when both attempts were answered with 65796.
            TempData["msg"] = "發生錯誤";
            logger.Debug("login error");
            return View();
        }

        /// <summary>
        /// Builds the user list page. It makes two list calls, one for all users and one for
        /// admins, then sets isAdmin on the matching user rows before rendering.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> ListUsers()
        {
            // get user data
            UserResponse UserResponse = new UserResponse();
            // The session token saved as a claim at login; every upstream call below sends it.
            var token = User.FindFirstValue("token");
            var url = _config["IP"] + "/user/list";
            var httpMethod = HttpMethod.Post;
            string[] types = new string[] { "all" };
            var typeBody = new { types = types };
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            parameters.Add("types", JsonConvert.SerializeObject(typeBody));
            // The email and phone fields are sent as the string "1", and the admin list call
            // repeats them.
            parameters.Add("email", "1");
            parameters.Add("phone", "1");
            var result = await _callApi.CallAPI(url, parameters, httpMethod);
            // On a failed call UserResponse stays the freshly constructed default and is rendered
            // as it is.
            if (result.IsSuccess)
            {
                UserResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
            }
            //get admin data
            url = _config["IP"] + "/admin/list";
            httpMethod = HttpMethod.Post;
            types = new string[] { "admin" };
            typeBody = new { types = types };
            parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            parameters.Add("types", JsonConvert.SerializeObject(typeBody));
            parameters.Add("email", "1");
            parameters.Add("phone", "1");
            result = await _callApi.CallAPI(url, parameters, httpMethod);
            UserResponse adminResponse = new UserResponse();
            if (result.IsSuccess)
            {
                // On a failed call adminResponse keeps its default r and userCount, which normally
                // skips the flag mapping.
                adminResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
            }

            //mapping isAdmin flag
            if (adminResponse.r == 0 && adminResponse.userCount > 0)
            {
                // Nested loop over admins × users. Trace: admins uid 5 (enabled 1) and uid 7
                // (enabled 0), users uid 1, 5 and 7. Uid 1 gets true through the preset rule, uid
                // 5 through the match, and uid 7 keeps its deserialized value.
                foreach (var admin in adminResponse.Users)
                {
                    foreach (var donwUser in UserResponse.Users)
                    {
                        // Uid 1 is forced to admin on every pass, but only inside this loop, so it
                        // is flagged only when the admin list is non-empty.
                        if (donwUser.uid == 1) // preset case
                        {
                            donwUser.isAdmin = true;
                        }
                        if (admin.uid == donwUser.uid && admin.enabled == 1)
                        {
                            donwUser.isAdmin = true;
                        }
                    }
                }
            }

            // Both counts come straight from the API replies, not from the lengths of the lists.
            ViewBag.adminCount = adminResponse.userCount;
            ViewBag.userCount = UserResponse.userCount;
            return View(UserResponse); 
        }

        /// <summary>
        /// Finds one user by uid when the account type is not known. It asks /user/get with type
        /// merchant, then admin, then user, and stops at the first reply that carries a username.
        /// </summary>
        [Authorize]
        [HttpGet("/User/GetUser/{uid}")]
        public async Task<IActionResult> GetUser(int uid)
        {
            var url = _config["IP"] + "/user/get";
            var httpMethod = System.Net.Http.HttpMethod.Post;
            var token = User.FindFirstValue("token");
            string[] types = new string[] { "merchant", "admin", "user" };
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            // The search always starts at merchant, the first entry of types.
            parameters.Add("type", "merchant");
            parameters.Add("uid", uid.ToString());
            // Three passes, one for each type. A transport failure also uses up a pass without
            // moving to the next type.
            var maxRetries = types.Length;
            var currentRetry = 0;
            while (currentRetry < maxRetries)
            {
                // The position is recomputed each pass from the type being sent, so the advance
                // below always steps from the current type.
                int currentIndex = Array.IndexOf(types, parameters["type"]);
                var result = await _callApi.CallAPI(url, parameters, httpMethod);

                if (result.IsSuccess)
                {
                    try
                    {
                        GetUserResponse Response = JsonConvert.DeserializeObject<GetUserResponse>(result.Data.ToString());
                        if (Response.r == 0)
                        {
                            // r 0 with an empty username means no user of this type, so the search
                            // moves on. A filled username ends it here.
                            if (!string.IsNullOrEmpty(Response.user.username))
                            {
                                if (Response.email != null)
                                {
                                    // The email comes back outside the user object and is copied
                                    // in only when present, so a missing email leaves the bound
                                    // value alone.
                                    Response.user.email = Response.email;
                                }
                                // The route uid is written onto the model so the view always
                                // carries the id that was asked for.
                                Response.user.uid = uid;
                                return View(Response.user);
                            }
                            currentRetry++;
                            // On the last type (index 2) there is nothing to step to. currentRetry
                            // has then reached 3, so the loop ends.
                            if (currentIndex < types.Length - 1)
                            {
                                parameters["type"] = types[currentIndex + 1];
                            }
                        }
                        else
                        {
                            // A non-zero r stops the whole search at once and redirects to the
                            // list with a not-found message, even if types remain untried.
                            string msg;
                            switch (_currentLanguage)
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
                            TempData["IsSuccess"] = false;
                            TempData["msg"] = msg;
                            return RedirectToAction("ListUsers");
                        }
                    }
                    catch (Exception ex)//if data not exist try next type
                    {
                        currentRetry++;
                        if (currentIndex < types.Length - 1)
                        {
                            parameters["type"] = types[currentIndex + 1];
                        }
                    }
                }
                else
                {
                    // Transport failure: the count rises but the type stays, so the next pass
                    // resends the same type. Trace: merchant fails, then merchant again, then
                    // merchant a third time, and the loop ends.
                    currentRetry++;
                }
            }
            // After three passes without a match the view gets no model.
            return View();
        }

        /// <summary>
        /// Shows the password form for one user, found by username in the full user list. Every
        /// failure redirects through RedirectToLocal with a message.
        /// </summary>
        [Authorize]
        [HttpGet]
        public async Task<IActionResult> ChangePassword(string username, string returnUrl)
        {
            string msg = string.Empty;
            var url = _config["IP"] + "/user/list";
            // Kept in ViewBag so the form can send returnUrl back and failures can return to the
            // page that linked here.
            ViewBag.returnUrl = returnUrl;
            var httpMethod = System.Net.Http.HttpMethod.Post;
            var token = User.FindFirstValue("token");
            string[] types = new string[] { "all" };
            var typeBody = new { types = types };
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            parameters.Add("types", JsonConvert.SerializeObject(typeBody));
            var result = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result.IsSuccess)
            {
                try
                {
                    UserResponse Response = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
                    if (Response.r == 0)
                    {
                        if (Response.userCount > 0)
                        {
                            // Exact, case-sensitive username match against the whole list; the
                            // first match wins.
                            User foundUser = Response.Users.Where(u => u.username == username).FirstOrDefault();
                            if (foundUser == null)
                            {
                                switch (_currentLanguage)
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
                                TempData["IsSuccess"] = false;
                                TempData["msg"] = msg;
                                return RedirectToLocal(returnUrl);
                            }
                            return View(foundUser);
                        }
                        else
                        {
                            // An empty list (userCount 0) is reported as a user that does not
                            // exist.
                            switch (_currentLanguage)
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
                            TempData["IsSuccess"] = false;
                            TempData["msg"] = msg;
                            return RedirectToLocal(returnUrl);
                        }
                    }
                    else if (Response.r != 65537)
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = "Error.";
                                break;
                            case "zh":
                                msg = "發生錯誤";
                                break;
                            default:
                                msg = "發生錯誤";
                                break;
                        }
                        TempData["IsSuccess"] = false;
                        TempData["msg"] = msg;
                        return RedirectToLocal(returnUrl);
                    }
                }
                catch (Exception ex)
                {
                    TempData["IsSuccess"] = false;
                    // A parsing or other exception is shown to the user as its raw message.
                    TempData["msg"] = ex.Message;
                    return RedirectToLocal(returnUrl);
                }
            }
            // Reached when the list call fails or r is 65537. Both show the generic error text.
            switch (_currentLanguage)
            {
                case "en":
                    msg = "Error.";
                    break;
                case "zh":
                    msg = "發生錯誤";
                    break;
                default:
                    msg = "發生錯誤";
                    break;
            }
            TempData["IsSuccess"] = false;
            TempData["msg"] = msg;
            return RedirectToLocal(returnUrl);
        }

        /// <summary>
        /// Redirects to a returnUrl inside this application, and otherwise to ListUsers.
        /// </summary>
        private IActionResult RedirectToLocal(string returnUrl)
        {
            var target = "~" + returnUrl;
            if (Url.IsLocalUrl(target))
            {
                return this.Redirect(target);
            }
            return RedirectToAction("ListUsers");
        }

        /// <summary>
        /// Submits a new password for the signed-in session. Both password fields must be filled;
        /// success goes to ListUsers, and an API error goes back to the user's detail page.
        /// </summary>
        [Authorize]
        [HttpPost]
        public async Task<IActionResult> ChangePassword(User user, string returnUrl)
        {
            var url = _config["IP"] + "/admin/changepassword";
            string msg;
            if (string.IsNullOrEmpty(user.password) || string.IsNullOrEmpty(user.newPassword))
            {
                switch (_currentLanguage)
                {
                    case "en":
                        msg = " can't be empty.";
                        break;
                    case "zh":
                        msg = "不能為空";
                        break;
                    default:
                        msg = "不能為空";
                        break;
                }
                // One error, keyed "Password", covers either field being empty.
                ModelState.AddModelError("Password", msg);
            }
            if (!ModelState.IsValid) return View(user);
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            // The request carries the session token and newPassword under the key "newpwd".
            parameters.Add("newpwd", user.newPassword);
            var result = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result.IsSuccess)
            {
                UserAddResponse Response = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());
                if (Response.r == 0)
                {
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Change password success.";
                            break;
                        case "zh":
                            msg = "更改密碼成功";
                            break;
                        default:
                            msg = "更改密碼成功";
                            break;
                    }
                    TempData["IsSuccess"] = true;
                    TempData["msg"] = msg;
                    return RedirectToAction("ListUsers");
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    // m is serialized, so a plain text message arrives wrapped in JSON quotes and
                    // an object arrives as JSON.
                    TempData["msg"] = JsonConvert.SerializeObject(Response.m);
                    // Goes back through the route "/User/GetUser/{uid}" using the uid posted with
                    // the form.
                    return RedirectToAction("GetUser", new { uid = user.uid });
                }
            }
            // A transport failure redisplays the view with no model.
            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> CreateUser()
        {
            return View();
        }

        /// <summary>
        /// Creates a user. Password, name and username must be non-empty; the whole bound User is
        /// then sent as JSON to /user/add.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> CreateUser(User user)
        {
            // create api call
            var url = _config["IP"] + "/user/add";
            string msg;
            // The three checks run in order (password, name, username) and all run before the
            // single validity test, so every empty field is reported at once.
            if (string.IsNullOrEmpty(user.password))
            {
                switch (_currentLanguage)
                {
                    case "en":
                        msg = " can't be empty.";
                        break;
                    case "zh":
                        msg = "不得空白";
                        break;
                    default:
                        msg = "不得空白";
                        break;
                }
                ModelState.AddModelError("password", _localizer["password"] + msg);
            }
            if (string.IsNullOrEmpty(user.name))
            {
                switch (_currentLanguage)
                {
                    case "en":
                        msg = " can't be empty.";
                        break;
                    case "zh":
                        msg = "不得空白";
                        break;
                    default:
                        msg = "不得空白";
                        break;
                }
                ModelState.AddModelError("name", _localizer["name"] + msg);
            }
            if (string.IsNullOrEmpty(user.username))
            {
                switch (_currentLanguage)
                {
                    case "en":
                        msg = " can't be empty.";
                        break;
                    case "zh":
                        msg = "不得空白";
                        break;
                    default:
                        msg = "不得空白";
                        break;
                }
                ModelState.AddModelError("username", _localizer["username"] + msg);
            }
            if (!ModelState.IsValid) return View(user);
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            // The entire User object, with all its bound properties, is serialized into the "data"
            // field.
            parameters.Add("data", JsonConvert.SerializeObject(user));
            var result = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result.IsSuccess)
            {
                UserAddResponse Response = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());
                if (Response.r == 0)
                {
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Create user success.";
                            break;
                        case "zh":
                            msg = "新增使用者成功";
                            break;
                        default:
                            msg = "新增使用者成功";
                            break;
                    }
                    TempData["IsSuccess"] = true;
                    TempData["msg"] = msg;
                    return RedirectToAction("ListUsers");
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = JsonConvert.SerializeObject(Response.m);
                    // On an API error the form is shown again with the typed values, and the error
                    // appears through TempData.
                    return View(user);
                }
            }
            return View();
        }

        /// <summary>
        /// Saves edits to a user. It checks the posted name and username against the full list,
        /// copies them onto the stored record, sends that record to /user/mod, and can then change
        /// the password by logging in as that user.
        /// </summary>
        [Authorize]
        [HttpPost]
        public async Task<IActionResult> GetUser(User user)
        {
            string msg = string.Empty;
            var token = User.FindFirstValue("token");
            var url = _config["IP"] + "/user/list";
            var httpMethod = HttpMethod.Post;
            string[] types = new string[] { "all" };
            var typeBody = new { types = types };
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            parameters.Add("types", JsonConvert.SerializeObject(typeBody));
            parameters.Add("email", "1");
            parameters.Add("phone", "1");
            var result = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result.IsSuccess)
            {
                UserResponse userListResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
                // An empty list, like a failed call, falls to the not-found message at the bottom.
                if (userListResponse.userCount > 0)
                {
                    User? existUser = userListResponse.Users.Where(u => u.uid == user.uid).FirstOrDefault();
                    if (existUser == null)
                    {
                        // A posted uid that is not in the list returns to the list without any
                        // message.
                        return RedirectToAction("ListUsers");
                    }
                    if (string.IsNullOrEmpty(user.name))
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = " can't be empty.";
                                break;
                            case "zh":
                                msg = "不得空白";
                                break;
                            default:
                                msg = "不得空白";
                                break;
                        }
                        ModelState.AddModelError("name", msg);
                    }
                    //check name
                    var exUserName = userListResponse.Users.Where(u => u.name == user.name).FirstOrDefault();
                    // A name counts as a duplicate only when another uid holds it. Trace: uid 5
                    // posts name "A" while uid 8 already has "A", so an error is added; if uid 5
                    // keeps its own name "A", the first match is uid 5 itself and no error is
                    // added.
                    if (exUserName != null && exUserName.uid != user.uid)
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = " exist.";
                                break;
                            case "zh":
                                msg = "重複";
                                break;
                            default:
                                msg = "重複";
                                break;
                        }
                        ModelState.AddModelError("name", msg);
                    }

                    if (string.IsNullOrEmpty(user.username))
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = " can't be empty.";
                                break;
                            case "zh":
                                msg = "不得空白";
                                break;
                            default:
                                msg = "不得空白";
                                break;
                        }
                        ModelState.AddModelError("username", msg);
                    }
                    //check username
                    var exUserUserName = userListResponse.Users.Where(u => u.username == user.username).FirstOrDefault();
                    // Same rule for username: a match on the user's own uid is allowed.
                    if (exUserUserName != null && exUserUserName.uid != user.uid)
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = " exist.";
                                break;
                            case "zh":
                                msg = "重複";
                                break;
                            default:
                                msg = "重複";
                                break;
                        }
                        ModelState.AddModelError("username", msg);
                    }
                    if (!ModelState.IsValid) return View(user);
                    // Only name and username are copied onto the stored record, so every other
                    // field goes back to /user/mod exactly as the list returned it.
                    existUser.name = user.name;
                    existUser.username = user.username;

                    url = _config["IP"] + "/user/mod";
                    parameters = new Dictionary<string, string>();
                    parameters.Add("token", token);
                    parameters.Add("data", JsonConvert.SerializeObject(existUser));
                    // Reuses the POST method set for the list call.
                    result = await _callApi.CallAPI(url, parameters, httpMethod);
                    // The edit message is set as soon as /user/mod succeeds at transport level;
                    // the password branch below may overwrite it.
                    if (result.IsSuccess)
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = "Edit success.";
                                break;
                            case "zh":
                                msg = "編輯成功";
                                break;
                            default:
                                msg = "編輯成功";
                                break;
                        }
                        TempData["IsSuccess"] = true;
                        TempData["msg"] = msg;
                        // The password step runs only when newPassword is filled. A blank
                        // newPassword finishes with the edit alone.
                        if (!string.IsNullOrEmpty(user.newPassword))
                        {
                            //get user login token
                            UserLogin loginResponse = new UserLogin();
                            var newAcutalToken = "";
                            // Logs in as the edited user with the posted current password and the
                            // merchant-login flag, to get a token for that account rather than the
                            // admin session's token.
                            url = _config["IP"];
                            parameters = new Dictionary<string, string>();
                            parameters.Add("username", user.username);
                            parameters.Add("pwd", user.password);
                            parameters.Add("reqPermFlag[0]", "merchant-login");
                            result = await _callApi.CallAPI(url, parameters, httpMethod);
                            if (result.IsSuccess)
                            {
                                loginResponse = JsonConvert.DeserializeObject<UserLogin>(result.Data.ToString());
                                if (loginResponse.r == 0 && !string.IsNullOrEmpty(loginResponse.token))
                                {
                                    newAcutalToken = loginResponse.token;
                                    //update existUser obj
                                    existUser.password = user.newPassword;
                                    //chagne password
                                    url = _config["IP"] + "/user/changepassword";
                                    parameters = new Dictionary<string, string>();
                                    parameters.Add("token", newAcutalToken);
                                    parameters.Add("oldpwd", user.password);
                                    parameters.Add("newpwd", user.newPassword);
                                    // Changes the password with the token just obtained, sending
                                    // both the old and the new password.
                                    result = await _callApi.CallAPI(url, parameters, httpMethod);

                                    if (result.IsSuccess)
                                    {
                                        Response UserResponse = JsonConvert.DeserializeObject<Response>(result.Data.ToString());
                                        if (UserResponse.r == 0)
                                        {
                                            switch (_currentLanguage)
                                            {
                                                case "en":
                                                    msg = "Edit success.";
                                                    break;
                                                case "zh":
                                                    msg = "編輯成功";
                                                    break;
                                                default:
                                                    msg = "編輯成功";
                                                    break;
                                            }
                                            TempData["IsSuccess"] = true;
                                            TempData["msg"] = msg;
                                        }
                                        else
                                        {
                                            TempData["IsSuccess"] = false;
                                            // The failure message is "r,m", for example
                                            // "123,text". The null-conditional lets a missing m
                                            // give "123,".
                                            TempData["msg"] = UserResponse.r.ToString() + "," + UserResponse.m?.ToString();
                                            return RedirectToAction("GetUser", new { uid = user.uid });
                                        }
                                        // Full success: both the edit and the password change
                                        // worked, and the page returns to the list.
                                        return RedirectToAction("ListUsers");
                                    }
                                    else
                                    {
                                        TempData["IsSuccess"] = false;
                                        TempData["msg"] = result.Message;
                                        // Each failure in the password step returns to the user's
                                        // detail page. The name and username edit has already been
                                        // saved by then.
                                        return RedirectToAction("GetUser", new { uid = user.uid });
                                    }
                                }
                                else
                                {
                                    TempData["IsSuccess"] = false;
                                    TempData["msg"] = loginResponse.r.ToString() + "," + loginResponse.m.ToString();
                                    return RedirectToAction("GetUser", new { uid = user.uid });
                                }
                            }
                            else
                            {
                                TempData["IsSuccess"] = false;
                                TempData["msg"] = result.Message;
                                return RedirectToAction("GetUser", new { uid = user.uid });
                            }
                        }
                        return RedirectToAction("ListUsers");
                    }
                }
            }
            // Reached when the list call fails, when the list is empty, or when /user/mod fails at
            // transport level. All three show the not-found text.
            switch (_currentLanguage)
            {
                case "en":
                    msg = "User is not exist.";
                    break;
                case "zh":
                    msg = "查無使用者";
                    break;
                default:
                    msg = "查無使用者";
                    break;
            }
            TempData["IsSuccess"] = false;
            TempData["msg"] = msg;
            return RedirectToAction("ListUsers");
        }


        /// <summary>
        /// Lists departments from /merchant/list for any signed-in user.
        /// </summary>
        [Authorize]
        [HttpGet]
        public async Task<IActionResult> ListDepartments()
        {
            DepartmentsResponse Response = new DepartmentsResponse();
            var url = _config["IP"] + "/merchant/list";
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            var result = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result.IsSuccess)
            {
                Response = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
                if (Response.r == 0)
                {
                    return View(Response);
                }
            }
            // When the call or r fails, the raw response text is returned as a plain 200 body
            // instead of the view.
            return Ok(result.Data.ToString());
        }

        /// <summary>
        /// Loads one department by id from /merchant/get, sent as merchant_id.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpGet("/User/GetDepartment/{id}")]
        public async Task<IActionResult> GetDepartment(int id)
        {
            var url = _config["IP"] + "/merchant/get";
            var httpMethod = System.Net.Http.HttpMethod.Post;
            var token = User.FindFirstValue("token");
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            parameters.Add("merchant_id", id.ToString());
            var result = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result.IsSuccess)
            {
                DepartmentsResponse Response = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
                if (Response.r == 0)
                {
                    // The view's model is the merchant object nested in the reply.
                    return View(Response.merchant);
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = Response.m?.ToString();
                    // An API error goes to the user list, not the department list, with m as the
                    // message.
                    return RedirectToAction("ListUsers");
                }
            }
            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> CreateDepartment()
        {
            return View();
        }

        /// <summary>
        /// Creates a department. The name is required; the bound object is serialized into the
        /// "data" field for /merchant/add.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> CreateDepartment(DepartmentForCreate department)
        {
            var url = _config["IP"] + "/merchant/add";
            if (string.IsNullOrEmpty(department.name))
            {
                string msg;
                switch (_currentLanguage)
                {
                    case "en":
                        msg = "can't be empty.";
                        break;
                    case "zh":
                        msg = "部門名稱不能為空";
                        break;
                    default:
                        msg = "部門名稱不能為空";
                        break;
                }
                ModelState.AddModelError("name", msg);
            }
            // The check comes before the phone substitution, so a redisplayed form shows what the
            // user typed.
            if (!ModelState.IsValid) return View(department);
            if (string.IsNullOrEmpty(department.phone))
            {
                // An empty phone is replaced with the four-letter string "null", not a JSON null.
                department.phone = "null";
            }
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            parameters.Add("data", JsonConvert.SerializeObject(department));
            var result = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result.IsSuccess)
            {
                UserAddResponse Response = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());
                if (Response.r == 0)
                {
                    TempData["IsSuccess"] = true;
                    // The success text is the same for every language.
                    TempData["msg"] = "新增部門成功";
                    return RedirectToAction("ListDepartments");
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = JsonConvert.SerializeObject(Response.m);
                    return View(department);
                }
            }
            return View();
        }

        /// <summary>
        /// Renames a department through /merchant/mod. Every outcome redirects to the department
        /// list, and only the message differs.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> EditDepartment(Department department)
        {
            var url = _config["IP"] + "/merchant/mod";
            string msg;
            if (string.IsNullOrEmpty(department.name))
            {
                switch (_currentLanguage)
                {
                    case "en":
                        msg = "can't be empty.";
                        break;
                    case "zh":
                        msg = "部門名稱不能為空";
                        break;
                    default:
                        msg = "部門名稱不能為空";
                        break;
                }
                ModelState.AddModelError("name", msg);
            }
            if (string.IsNullOrEmpty(department.phone))
            {
                department.phone = "null";
            }
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            // Only the name is wrapped into the "merchant" JSON object; other department fields
            // are not part of this payload.
            var merchant = new { name = department.name };
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            parameters.Add("merchant", JsonConvert.SerializeObject(merchant));
            // The department's merchant_id is sent under the key "uid".
            parameters.Add("uid", department.merchant_id.ToString());
            var result = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result.IsSuccess)
            {
                UserAddResponse Response = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());
                if (Response.r == 0)
                {
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Edit department success.";
                            break;
                        case "zh":
                            msg = "編輯部門成功";
                            break;
                        default:
                            msg = "編輯部門成功";
                            break;
                    }
                    TempData["IsSuccess"] = true;
                    TempData["msg"] = msg;
                    return RedirectToAction("ListDepartments");
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = JsonConvert.SerializeObject(Response.m);
                    return RedirectToAction("ListDepartments");
                }
            }
            return RedirectToAction("ListDepartments");
        }

        /// <summary>
        /// Ajax toggle for a user's admin entry. It returns a ResultModel, not a view: it adds an
        /// admin entry when none exists and isAdmin is 1, and otherwise sets the existing entry's
        /// enabled value to isAdmin.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> AdminAddAjax(int uid, int isAdmin)
        {
            ResultModel result = new ResultModel();
            string msg;
            // Uid 1 is refused before any call is made; ListUsers always shows it as admin.
            if (uid == 1)
            {
                switch (_currentLanguage)
                {
                    case "en":
                        msg = "This user can't be remove from admin permission.";
                        break;
                    case "zh":
                        msg = "此帳號不得移除Admin";
                        break;
                    default:
                        msg = "此帳號不得移除Admin";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }
            var token = User.FindFirstValue("token");
            var url = _config["IP"] + "/admin/add";
            var httpMethod = HttpMethod.Post;
            // Payload for /admin/add: an array with one entry, an empty pem, exp [1] and enabled
            // 1.
            var userData = new[]{
                new {
                    uid = uid,
                    pem = "",
                    exp = new[] { 1 },
                    enabled = 1
                }
            };

            //已設定過Admin的人
            User existAdmin = new User();
            url = _config["IP"] + "/admin/list";
            httpMethod = HttpMethod.Post;
            string[] types = new string[] { "admin" };
            var typeBody = new { types = types };
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            parameters.Add("types", JsonConvert.SerializeObject(typeBody));
            var result2 = await _callApi.CallAPI(url, parameters, httpMethod);
            UserResponse adminResponse = new UserResponse();
            if (result2.IsSuccess)
            {
                adminResponse = JsonConvert.DeserializeObject<UserResponse>(result2.Data.ToString());
                // Matches by uid; FirstOrDefault gives null when the user has no admin entry yet.
                existAdmin = adminResponse.Users.Where(u => u.uid == uid).FirstOrDefault();
            }

            if (existAdmin == null)
            {
                // A new entry is created only when isAdmin is 1.
                if (isAdmin == 1)//新增
                {
                    url = _config["IP"] + "/admin/add";
                    parameters = new Dictionary<string, string>();
                    parameters.Add("token", token);
                    parameters.Add("user", JsonConvert.SerializeObject(userData));

                    result2 = await _callApi.CallAPI(url, parameters, httpMethod);

                    if (result2.IsSuccess)
                    {
                        Response Response = JsonConvert.DeserializeObject<Response>(result2.Data.ToString());
                        if (Response.r == 0)
                        {
                            switch (_currentLanguage)
                            {
                                case "en":
                                    msg = "Set permission success.";
                                    break;
                                case "zh":
                                    msg = "權限調整成功";
                                    break;
                                default:
                                    msg = "權限調整成功";
                                    break;
                            }
                            result.IsSuccess = true;
                            result.Message = msg;
                            return result;
                        }
                        else
                        {
                            result.IsSuccess = false;
                            result.Message = Response.m.ToString();
                            return result;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = result2.Message;
                        return result;
                    }
                }
                else
                {
                    // Asking to remove admin from a user who has no admin entry is answered with
                    // "Not admin." and no call is made.
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Not admin.";
                            break;
                        case "zh":
                            msg = "非admin";
                            break;
                        default:
                            msg = "非admin";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;
                }
            }
            else// 修改權限
            {
                // The user already has an entry, so its enabled value is set to isAdmin. Trace:
                // isAdmin 0 disables the entry and isAdmin 1 enables it again.
                url = _config["IP"] + "/admin/mod";
                httpMethod = HttpMethod.Post;
                existAdmin.enabled = isAdmin;
                // The modify payload carries pem "1", while the add payload used an empty pem.
                var userData2 = new { uid = uid, pem = "1", enabled = isAdmin };
                parameters = new Dictionary<string, string>();
                parameters.Add("token", token);
                parameters.Add("data", JsonConvert.SerializeObject(userData2));
                result2 = await _callApi.CallAPI(url, parameters, httpMethod);

                if (result2.IsSuccess)
                {
                    Response Response = JsonConvert.DeserializeObject<Response>(result2.Data.ToString());
                    if (Response.r == 0)
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = "Set permission success.";
                                break;
                            case "zh":
                                msg = "權限調整成功";
                                break;
                            default:
                                msg = "權限調整成功";
                                break;
                        }
                        result.IsSuccess = true;
                        result.Message = msg;
                        return result;
                    }
                    // A non-zero r returns the API's m as the message.
                    result.IsSuccess = false;
                    result.Message = Response.m.ToString();
                    return result;
                }
                result.IsSuccess = false;
                result.Message = result2.Message;
                return result;
            }
        }

        /// <summary>
        /// Ajax toggle for a user's enabled flag. It confirms the uid is in the full user list,
        /// then sends only uid and enabled to /user/mod.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> UserEnableAjax(int uid, int enabled)

        {
            ResultModel result = new ResultModel();
            var token = User.FindFirstValue("token");
            string msg;
            // Uid 1 can never be disabled, and no call is made.
            if (uid == 1)
            {
                switch (_currentLanguage)
                {
                    case "en":
                        msg = "This user can't be disable.";
                        break;
                    case "zh":
                        msg = "此帳號不得disable";
                        break;
                    default:
                        msg = "此帳號不得disable";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }
            var url = _config["IP"] + "/user/list";
            var httpMethod = HttpMethod.Post;
            string[] types = new string[] { "all" };
            var typeBody = new { types = types };
            var parameters = new Dictionary<string, string>();
            parameters.Add("token", token);
            parameters.Add("types", JsonConvert.SerializeObject(typeBody));
            parameters.Add("email", "1");
            parameters.Add("phone", "1");
            var result2 = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result2.IsSuccess)
            {
                UserResponse userListResponse = JsonConvert.DeserializeObject<UserResponse>(result2.Data.ToString());
                if (userListResponse.userCount > 0)
                {
                    // Lookup by uid; a uid that is not in the list is reported as not existing,
                    // and no update is sent.
                    User? foundUser = userListResponse.Users.Where(u => u.uid == uid).FirstOrDefault();
                    if (foundUser == null)
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = "user_id is not exist.";
                                break;
                            case "zh":
                                msg = "user_id不存在";
                                break;
                            default:
                                msg = "user_id不存在";
                                break;
                        }
                        result.IsSuccess = false;
                        result.Message = msg;
                        return result;
                    }
                    url = _config["IP"] + "/user/mod";
                    // Only uid and enabled are sent, unlike the user edit action, which sends the
                    // whole stored record.
                    var userData = new { uid = uid, enabled = enabled };
                    parameters = new Dictionary<string, string>();
                    parameters.Add("token", token);
                    parameters.Add("data", JsonConvert.SerializeObject(userData));
                    result2 = await _callApi.CallAPI(url, parameters, httpMethod);
                    if (result2.IsSuccess)
                    {
                        Response Response2 = JsonConvert.DeserializeObject<Response>(result2.Data.ToString());
                        if (Response2.r == 0)
                        {
                            switch (_currentLanguage)
                            {
                                case "en":
                                    // The success text reuses the permission-change wording.
                                    msg = "Set permission success.";
                                    break;
                                case "zh":
                                    msg = "權限調整成功";
                                    break;
                                default:
                                    msg = "權限調整成功";
                                    break;
                            }
                            result.IsSuccess = true;
                            result.Message = msg;
                            return result;
                        }
                    }
                    // Reached when /user/mod fails at transport level or returns a non-zero r;
                    // both give the generic error text.
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Errors occoured.";
                            break;
                        case "zh":
                            msg = "發生錯誤";
                            break;
                        default:
                            msg = "發生錯誤";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;
                }
                else
                {
                    // An empty user list gives the generic error, not the not-found text.
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Errors occoured.";
                            break;
                        case "zh":
                            msg = "發生錯誤";
                            break;
                        default:
                            msg = "發生錯誤";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;
                }
            }
            // Reached when the user list call fails.
            switch (_currentLanguage)
            {
                case "en":
                    msg = "Errors occoured.";
                    break;
                case "zh":
                    msg = "發生錯誤";
                    break;
                default:
                    msg = "發生錯誤";
                    break;
            }
            result.IsSuccess = false;
            result.Message = msg;
            return result;
        }

        /// <summary>
        /// Ends the session and returns to the login page.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Logout()
        {
            // Signs out of the default authentication scheme.
            await HttpContext.SignOutAsync();
            // Also removes the cookie named "backstage" from the response.
            HttpContext.Response.Cookies.Delete("backstage");
            return RedirectToAction("Login");
        }
    }
}
