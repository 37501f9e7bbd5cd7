/*
 * Gives administrators management of the encryption keys held by the backend, through a list page
 * and POST actions that return a ResultModel. Each action builds a URL from the "IP" setting,
 * calls ICallApi, deserializes the JSON in ResultModel.Data and treats r == 0 as success.
 * Otherwise it passes back the backend's m text, the call's failure message or an exception
 * message. CreateKey runs two backend steps in order, generate and then combine, and between them
 * downloads each returned key-part image into a folder under the content root; KeyImage later
 * serves each part once. User-facing messages are picked from the request culture's two-letter
 * language, which the constructor captures.
 */
using backstage.Helpers;
using backstage.Models;
using backstage.Models.Keys;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TokenVault_management.Models;

namespace backstage.Controllers
{
    /// <summary>
    /// Sign-in is required for the whole class, and each action also adds the "AdminOnly" policy.
    /// </summary>
    [Authorize]
    public class KeyController : Controller
    {
        private readonly IConfiguration _config;
        private readonly ICallApi _callApi;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStringLocalizer<UserController> _localizer;
        private readonly string _currentLanguage;
        private readonly IWebHostEnvironment _webHostEnvironment;

        public KeyController(IConfiguration config, ICallApi callApi, IHttpContextAccessor httpContextAccessor, IStringLocalizer<UserController> localizer, IWebHostEnvironment webHostEnvironment)
        {
            _config = config;
            _callApi = callApi;
            _httpContextAccessor = httpContextAccessor;
            _localizer = localizer;
            // Requires the request localization feature to be present on the current request,
            // since it is dereferenced here without a null check.
            var requestCulture = _httpContextAccessor.HttpContext.Features.Get<IRequestCultureFeature>();
            var cultureName = requestCulture.RequestCulture.Culture;
            // For example, "zh-TW" yields "zh" and "en-US" yields "en"; these are the only two
            // values the message switches recognize.
            _currentLanguage = cultureName.TwoLetterISOLanguageName;
            _webHostEnvironment = webHostEnvironment;
        }

        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> ListKeys() 
        {
            ListKeysResponse ListKeysResponse = new ListKeysResponse();
            string url = _config["IP"] + @"/security/key/list";
            HttpMethod action = HttpMethod.Post;
            Dictionary<string, string> param = new Dictionary<string, string>();
            // The key list call sends no parameters.
            ResultModel ResponseMessage = await _callApi.CallAPI(url, param, action);
            if (ResponseMessage.IsSuccess)
            {
                try
                {

                    ListKeysResponse = JsonConvert.DeserializeObject<ListKeysResponse>(ResponseMessage.Data.ToString());
                    if (ListKeysResponse.r == 0)
                    {
                        // The view gets the d payload as its model only when r == 0; on every
                        // other path it renders with no model and the error text goes into
                        // TempData.
                        return View(ListKeysResponse.d);
                    }
                    else
                    {
                        TempData["IsSuccess"] = false;
                        TempData["msg"] = ListKeysResponse.m;
                        return View();
                    }
                }
                catch (Exception ex)
                {
                    TempData["IsSuccess"] = false;
                    // The inner exception's message, when present, is appended directly after the
                    // outer message with no separator.
                    TempData["msg"] = ex.Message + ex.InnerException?.Message;
                    return View();
                }
            }
            else
            {
                TempData["IsSuccess"] = false;
                TempData["msg"] = ResponseMessage.Message;
                return View();
            }
        }
            
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> CreateKey(string key_name,string key1, string key2)
        {
            ResultModel result = new ResultModel();
            var message = "";
            // Validation runs before any backend call, and only the name is checked; a failure
            // returns at once with IsSuccess false.
            if (string.IsNullOrEmpty(key_name))
            {
                result.IsSuccess = false;
                // "en" gets English text, while "zh" and any other language both get the same
                // Chinese text.
                switch (_currentLanguage)
                {
                    case "en":
                        message = "Key name is empty."; break;
                    case "zh":
                        message = "鑰匙名稱不得為空"; break;
                    default:
                        message = "鑰匙名稱不得為空"; break;
                }
                result.Message = message;
                return result;
            }

            string url = _config["IP"] + @"/security/key/generate";
            HttpMethod action = HttpMethod.Post;
            Dictionary<string, string> param = new Dictionary<string, string>();
            // QRData is sent only when both parts are given, as a bracketed pair built by plain
            // concatenation, so "a" and "b" become "[a,b]" with no quoting or escaping. Otherwise
            // generate is called with no parameters.
            if(!string.IsNullOrEmpty(key1) && !string.IsNullOrEmpty(key2))
            {
                param = new Dictionary<string, string>
                {
                    { "QRData", "["+key1+","+key2+"]" }
                };
            }
            var ResponseMessage = await _callApi.CallAPI(url, param, action);
            if (ResponseMessage.IsSuccess)
            {
                try
                {

                    // A successful generate response supplies img, an array of image URLs with one
                    // entry per key part.
                    Response Response = JsonConvert.DeserializeObject<Response>(ResponseMessage.Data.ToString());
                    if (Response.r == 0)
                    {

                        // CreateDirectory does nothing when the folder already exists.
                        Directory.CreateDirectory(ImagesFolder);

                        var downloadPaths = new List<string>();
                        // A random 16-byte batch id, hex-encoded to 32 lowercase characters, keeps
                        // file names hard to guess and stops concurrent creations from overwriting
                        // each other. For example, the second part becomes "key_part2_" plus those
                        // 32 characters plus ".png".
                        var nameBytes = new byte[16];
                        RandomNumberGenerator.Fill(nameBytes);
                        var batchId = BitConverter.ToString(nameBytes).Replace("-", "").ToLowerInvariant();
                        for (int i = 0; i < Response.img.Length; i++)
                        {
                            var key = Response.img[i];
                            var fileName = $"key_part{i + 1}_{batchId}.png";
                            var imagePath = Path.Combine(ImagesFolder, fileName);

                            // Download the image from URL
                            using (var client = new HttpClient())
                            {
                                // Each image is fetched with its own HttpClient. A download
                                // failure throws into the outer catch, which returns a failure
                                // even though generate succeeded and earlier parts may already be
                                // on disk.
                                var imageData = await client.GetByteArrayAsync(key);

                                // Save the image to file
                                System.IO.File.Delete(imagePath);
                                System.IO.File.WriteAllBytes(imagePath, imageData);

                                // Check if the image was saved successfully
                                if (System.IO.File.Exists(imagePath))
                                {
                                    // Only files confirmed on disk get a link; each link targets
                                    // KeyImage with the file name as its route value.
                                    var downloadPath = Url.Action(nameof(KeyImage), new { fileName });
                                    downloadPaths.Add(downloadPath);
                                }
                            }
                        }
                        // Set before combine runs, so the download links stay in result.Data on
                        // every later return path, including combine failures.
                        result.Data = downloadPaths;

                        // Combine runs only after generate succeeded, and it sends just the chosen
                        // key name.
                        url = _config["IP"] + @"/security/key/combine";
                        param = new Dictionary<string, string>
                        {
                            { "name", key_name }
                        };
                        ResponseMessage = await _callApi.CallAPI(url, param, action);
                        if (ResponseMessage.IsSuccess)
                        {
                            try
                            {
                                Response = JsonConvert.DeserializeObject<Response>(ResponseMessage.Data.ToString());
                                if (Response.r == 0)
                                {
                                    switch (_currentLanguage)
                                    {
                                        case "en":
                                            message = "Create key success."; break;
                                        case "zh":
                                            message = "新增鑰匙成功"; break;
                                        default:
                                            message = "新增鑰匙成功"; break;
                                    }
                                    result.IsSuccess = true;
                                    result.Message = message;
                                    return result;
                                }
                                else
                                {
                                    result.IsSuccess = false;
                                    result.Message = Response.m.ToString();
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
                        else
                        {
                            result.IsSuccess = false;
                            result.Message = ResponseMessage.Message;
                            return result;
                        }

                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = Response.m.ToString();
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
            else
            {
                result.IsSuccess = false;
                result.Message = ResponseMessage.Message;
                return result;
            }

        }

        // Key parts are kept outside the web root and handed out once by KeyImage.
        private string ImagesFolder => Path.Combine(_webHostEnvironment.ContentRootPath, "images");

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public IActionResult KeyImage(string fileName)
        {
            // Path.GetFileName strips any directory part, so a value such as "../x.png" resolves
            // to "x.png" inside ImagesFolder.
            var imagePath = Path.Combine(ImagesFolder, Path.GetFileName(fileName));
            if (!System.IO.File.Exists(imagePath))
            {
                return NotFound();
            }
            var imageData = System.IO.File.ReadAllBytes(imagePath);
            // The file is read into memory before it is deleted, so each part can be downloaded
            // only once; a second request for the same name gets 404.
            System.IO.File.Delete(imagePath);
            return File(imageData, "image/png", Path.GetFileName(imagePath));
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> DeleteKey(int keyId)
        {
            ResultModel result = new ResultModel();
            var message = "";
            // DeleteKey and EditKey share this endpoint and are told apart by the HTTP method,
            // DELETE or PUT.
            string url = _config["IP"] + @"/security/key";
            HttpMethod action = HttpMethod.Delete;
            Dictionary<string, string> param = new Dictionary<string, string>
            {
                { "id", keyId.ToString() }
            };
            // The call result is handled exactly as in EditKey: a backend error text, a failed
            // call's message or an exception message becomes result.Message with IsSuccess false.
            var ResponseMessage = await _callApi.CallAPI(url, param, action);
            if (ResponseMessage.IsSuccess)
            {
                try
                {

                    Response Response = JsonConvert.DeserializeObject<Response>(ResponseMessage.Data.ToString());
                    if (Response.r == 0)
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                message = "Delete key success."; break;
                            case "zh":
                                message = "鑰匙刪除成功"; break;
                            default:
                                message = "鑰匙刪除成功"; break;
                        }
                        result.IsSuccess = true;
                        result.Message = message;
                        return result;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = Response.m.ToString();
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
            else
            {
                result.IsSuccess = false;
                result.Message = ResponseMessage.Message;
                return result;
            }

        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> EditKey(int keyId, string name,int active)
        {
            ResultModel result = new ResultModel();
            var message = "";
            string url = _config["IP"] + @"/security/key";
            HttpMethod action = HttpMethod.Put;
            // active is sent as its decimal string, so 1 becomes "1"; which values it may take is
            // decided by the backend.
            Dictionary<string, string> param = new Dictionary<string, string>
            {
                { "id", keyId.ToString() },
                { "name",name },
                { "active",active.ToString() }
            };
            var ResponseMessage = await _callApi.CallAPI(url, param, action);
            if (ResponseMessage.IsSuccess)
            {
                try
                {

                    Response Response = JsonConvert.DeserializeObject<Response>(ResponseMessage.Data.ToString());
                    if (Response.r == 0)
                    {
                        // Only the success message is localized; failure paths return the
                        // backend's or the exception's text unchanged.
                        switch (_currentLanguage)
                        {
                            case "en":
                                message = "Edit key success."; break;
                            case "zh":
                                message = "編輯鑰匙成功"; break;
                            default:
                                message = "編輯鑰匙成功"; break;
                        }
                        result.IsSuccess = true;
                        result.Message = message;
                        return result;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = Response.m.ToString();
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
            else
            {
                result.IsSuccess = false;
                result.Message = ResponseMessage.Message;
                return result;
            }

        }

    }


}
