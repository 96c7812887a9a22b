/*
 * Builds ArcGIS OAuth2 and REST request URLs, sends HTTP requests, downloads files, and describes
 * the JSON/XML shape of token replies. InitRequestDictionary must run before RequestDict is read.
 * Each entry turns string arguments into a Uri, which a caller puts into HttpRequestParameters.
 * WebRequestResponse and its async twin turn those parameters into an HttpWebRequest and return
 * the raw response, which WebRequestInvoke and WebRequestInvokeAsync read into an
 * HttpResponseResult. GenerateCodeChallenge makes the verifier/challenge pair carried by the login
 * and token URLs. Most methods report failure as false or null, but WebRequestResponse lets
 * exceptions other than WebException reach its caller.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Xml;

namespace ArcGIS.Common
{
    /// <summary>
    /// Every member is static, so RequestDict and the TLS setting applied by the request methods
    /// are shared by the whole process.
    /// </summary>
    public class NetHelper
    {
        /// <summary>
        /// HTTP请求类型
        /// </summary>
        public enum HttpRequestMethod
        {
            /// <summary>
            /// The member name becomes the HTTP verb through ToString in WebRequestResponse, so
            /// renaming a member changes the verb that is sent.
            /// </summary>
            GET = 0,
            POST,
        }
        /// <summary>
        /// 请求类型的枚举
        /// </summary>
        public enum RequestType
        {
            /// <summary>
            /// Keys of RequestDict. InitRequestDictionary gives each of these nine members an
            /// entry; a member added without one makes RequestDict[member] throw
            /// KeyNotFoundException.
            /// </summary>
            kLogin = 0, // 浏览器登陆
            kRequestToken, // 请求令牌
            kRequestRefreshToken, // 刷新令牌
            kRequestWebFeature,// 请求要素服务信息
            kQueryLayerById, // 请求某一个图层且无令牌
            kQueryLayerByIdWithToken, // 请求某一个图层且有令牌
            kRequestWebFeatureWithToken,// 请求要素服务信息
            kRequestMapImage, // 请求地图图像
            kRequestMapIdentify, // 空间标识
        }
        /// <summary>
        /// 包装http请求参数
        /// </summary>
        public class HttpRequestParameters
        {
            public HttpRequestParameters()
            {
                Initialize();
            }
            public HttpRequestParameters(CookieCollection cookies, HttpRequestMethod method = HttpRequestMethod.GET)
            {
                // Initialize runs first so that the cookie and method arguments override its
                // defaults. A null cookies argument is allowed, and WebRequestResponse then
                // attaches no cookie container.
                Initialize();
                Cookies = cookies;
                RequestMethod = method;
            }
            private void Initialize()
            {
                Accept = "application/json";
                Cookies = new CookieCollection();
                Body = "";
                BinaryBody = null;
                // -1 means "leave Content-Length unset"; WebRequestResponse copies only other
                // values onto the request.
                ContentLength = -1;
                // Must be set before sending, usually from a RequestDict entry; a null Uri makes
                // WebRequest.Create throw.
                Uri = null;
                RequestMethod = HttpRequestMethod.GET;
                // An empty ContentType, If_Match or X_Http_Method means the matching header is
                // left off the request.
                ContentType = "";
                If_Match = "";
                X_Http_Method = "";
            }
            public string Accept { get; set; }
            public CookieCollection Cookies { get; set; }
            public string Body { get; set; }
            public byte[] BinaryBody { get; set; }
            public int ContentLength { get; set; }
            public System.Uri Uri { get; set; }
            public HttpRequestMethod RequestMethod { get; set; }
            public string ContentType { get; set; }
            public string If_Match { get; set; }
            public string X_Http_Method { get; set; }
        }
        /// <summary>
        /// 包装HTTP响应结果
        /// </summary>
        public class HttpResponseResult
        {
            /// <summary>
            /// 初始化空值
            /// </summary>
            public HttpResponseResult()
            {
                Body = "";
                // A result that is never filled therefore reads as 404 with an empty body, for
                // example when WebRequestInvoke returns false before any response arrives.
                StatusCode = System.Net.HttpStatusCode.NotFound;
            }
            public HttpStatusCode StatusCode { get; set; }
            public string Body { get; set; }
        }

        /// <summary>
        /// Each element of formatter fills one {n} placeholder in order. Passing fewer elements
        /// than the template has placeholders makes string.Format throw FormatException.
        /// </summary>
        public delegate Uri RequestMethod(params string[] formatter);
        /// <summary>
        /// Null until InitRequestDictionary runs; each later call replaces the whole table.
        /// </summary>
        public static Dictionary<RequestType, RequestMethod> RequestDict;
        /// <summary>
        /// 授权失败的返回数据
        /// </summary>
        public class AuthorizeError
        {
            /// <summary>
            /// Matches a JSON reply of the form {"error": {"code", "error", "error_description",
            /// "message"}}; the outer "error" key holds the nested object.
            /// </summary>
            [JsonProperty("error")]
            public ErrorDetail ErrorDetails
            {
                get; set;
            }
            public class ErrorDetail
            {
                [JsonProperty("code")]
                public int Code
                {
                    get; set;
                }
                [JsonProperty("error")]
                public string Error
                {
                    get; set;
                }
                [JsonProperty("error_description")]
                public string ErrorDescription
                {
                    get; set;
                }
                [JsonProperty("message")]
                public string Message
                {
                    get; set;
                }
            }
        }
        /// <summary>
        /// 授权通过的解析类
        /// </summary>
        public class AuthorizeSuccessed
        {
            /// <summary>
            /// The JsonProperty names match the token reply. The XmlElement names let XmlSerializer
            /// write and read the same object under the same names.
            /// </summary>
            [JsonProperty("access_token")]
            [XmlElement("access_token")]
            public string AccessToken
            {
                get; set;
            }
            [JsonProperty("expires_in")]
            [XmlElement("expires_in")]
            public int ExpiresIn
            {
                get; set;
            }
            [JsonProperty("username")]
            [XmlElement("username")]
            public string Username
            {
                get; set;
            }
            [JsonProperty("ssl")]
            [XmlElement("ssl")]
            public bool SSL
            {
                get; set;
            }
            [JsonProperty("refresh_token")]
            [XmlElement("refresh_token")]
            public string RefreshToken
            {
                get; set;
            }
            [JsonProperty("refresh_token_expires_in")]
            [XmlElement("refresh_token_expires_in")]
            public int RefreshTokenExpiresIn
            {
                get; set;
            }
            /// <summary>
            /// This property has no JsonProperty, so Json.NET fills it only from a JSON member with
            /// its own name. It is stored as text.
            /// </summary>
            [XmlElement("RequestTime")]
            public string RequestTime
            {
                get; set;
            }
        }

        /// <summary>
        /// 生成OAuth2所需要的CodeChallenge参数
        /// </summary>
        /// <param name="szVerifier">out返回的验证码</param>
        /// <param name="szCodeChallenge">out返回的验证码的SHA256+Base64编码结果</param>
        public static void GenerateCodeChallenge(out string szVerifier, out string szCodeChallenge)
        {
            szVerifier = "";
            szCodeChallenge = "";
            // A GUID string without hyphens is 32 hex characters, so the verifier is 64 characters
            // drawn from 0-9 and a-f.
            string szGuid1 = Guid.NewGuid().ToString().Replace("-", "");
            string szGuid2 = Guid.NewGuid().ToString().Replace("-", "");
            szVerifier = szGuid1 + szGuid2;
            SHA256Managed sha256 = new SHA256Managed();
            // SHA-256 gives 32 bytes, whose Base64 form is 44 characters ending in one '='.
            // Trimming the '=' and swapping '/' for '_' and '+' for '-' yields the 43-character
            // base64url text that code_challenge_method=S256 in the login URL refers to.
            string szCodeChallengeTemp = Convert.ToBase64String(sha256.ComputeHash
                (Encoding.UTF8.GetBytes(szVerifier)))
                .TrimEnd('=').Replace("/", "_").Replace("+", "-");
            // Base64url uses only letters, digits, '-' and '_', which UrlEncode leaves unchanged,
            // so the result equals szCodeChallengeTemp.
            szCodeChallenge = HttpUtility.UrlEncode(szCodeChallengeTemp);
        }

        /// <summary>
        /// An ArcGIS Online address, moved to the server that the setting OnlineServer names (scheme
        /// and host, for example http://127.0.0.1:5000) when one is set; otherwise unchanged.
        /// </summary>
        public static string OnlineUrl(string szUrl)
        {
            // localSetting may be null; the ?. then yields null and the URL is returned unchanged.
            string szServer = CADFramework.RxEntryPoint<ArcGISLocalSetting>.localSetting?.OnlineServer;
            if (string.IsNullOrEmpty(szServer))
            {
                return szUrl;
            }
            return szServer.TrimEnd('/') + szUrl.Substring(szUrl.IndexOf('/', szUrl.IndexOf("//") + 2));
        }

        public static void InitRequestDictionary()
        {
            // A new table each call, so earlier entries are discarded.
            RequestDict = new Dictionary<RequestType, RequestMethod>();
            #region 网址的格式化方式
            // The string[] is passed as string.Format's params object[], so its elements fill
            // {0}..{3}; this template needs four arguments. Arguments go in verbatim, so the
            // caller must URL-encode them. OnlineUrl runs on each call, so a changed server
            // setting applies to later URLs.
            RequestDict[RequestType.kLogin] = (formatter) => // 参数：client_id、code_challenge
            {
                return new Uri(string.Format(CultureInfo.InvariantCulture,
            OnlineUrl(@"https://www.arcgis.com/sharing/oauth2/authorize?response_type=code&redirect_uri=urn%3Aietf%3Awg%3Aoauth%3A2.0%3Aoob&client_id={0}&code_challenge={1}&code_challenge_method=S256&locale={2}&style={3}"), formatter));
            };
            // code_verifier must be the szVerifier from the same GenerateCodeChallenge call whose
            // challenge went into the kLogin URL; otherwise the pair does not match.
            RequestDict[RequestType.kRequestToken] = (formatter) => // 参数：client_id、authcode、code_verifier
            {
                return new Uri(string.Format(CultureInfo.InvariantCulture,
            OnlineUrl(@"https://www.arcgis.com/sharing/oauth2/token?client_id={0}&grant_type=authorization_code&redirect_uri=urn%3Aietf%3Awg%3Aoauth%3A2.0%3Aoob&code={1}&code_verifier={2}"), formatter));
            };
            // Takes two arguments. Like the two entries above, its host follows OnlineUrl.
            RequestDict[RequestType.kRequestRefreshToken] = (formatter) => // 参数：client_id、refresh_token
            {
                return new Uri(string.Format(CultureInfo.InvariantCulture,
            OnlineUrl(@"https://www.arcgis.com/sharing/oauth2/token?client_id={0}&grant_type=refresh_token&refresh_token={1}"), formatter));
            };
            // From here on, {0} is the caller's service URL used as given, without OnlineUrl.
            // "?f=json" is appended directly, so {0} must not already have a query string.
            RequestDict[RequestType.kRequestWebFeature] = (formatter) => // 参数：url
            {
                return new Uri(string.Format(CultureInfo.InvariantCulture,
            @"{0}?f=json", formatter));
            };
            RequestDict[RequestType.kRequestWebFeatureWithToken] = (formatter) => // 参数：url、token
            {
                return new Uri(string.Format(CultureInfo.InvariantCulture,
            @"{0}?f=json&token={1}", formatter));
            };
            // The layer id becomes a path segment, e.g. ".../FeatureServer" with "3" gives
            // ".../FeatureServer/3?f=json".
            RequestDict[RequestType.kQueryLayerById] = (formatter) => // 参数：url、layerid
            {
                return new Uri(string.Format(CultureInfo.InvariantCulture,
            @"{0}/{1}?f=json", formatter));
            };
            RequestDict[RequestType.kQueryLayerByIdWithToken] = (formatter) => // 参数：url、layerid、token
            {
                return new Uri(string.Format(CultureInfo.InvariantCulture,
            @"{0}/{1}?f=json&token={2}", formatter));
            };
            // Needs seven arguments in the listed order; dpi is fixed at 96 and is not a
            // parameter.
            RequestDict[RequestType.kRequestMapImage] = (formatter) => // 参数：url、bbox、bboxsr、size、imageSR、format、transparent
            {
                return new Uri(string.Format(CultureInfo.InvariantCulture,
            @"{0}/export?f=json&bbox={1}&bboxSR={2}&size={3}&dpi=96&imageSR={4}&format={5}&transparent={6}", formatter));
            };
            // The template has ten placeholders, so ten arguments are needed: {8} fills SR and {9}
            // fills f.
            RequestDict[RequestType.kRequestMapIdentify] = (formatter) => // 参数:url、geometryType、geometry、tolerance、mapExtent、imageDisplay、returnGeometry、layers、建议f=json
            {
                return new Uri(string.Format(CultureInfo.InvariantCulture,
            @"{0}/identify?geometryType={1}&geometry={2}&tolerance={3}&mapExtent={4}&imageDisplay={5}&returnGeometry={6}&layers={7}&SR={8}&f={9}", formatter));
            };
            #endregion
        }

        /// <summary>
        /// 发起web请求，返回响应；服务器以错误状态应答时返回该应答，无应答时返回null
        /// </summary>
        /// <param name="param">请求体</param>
        /// <returns></returns>
        public static HttpWebResponse WebRequestResponse(HttpRequestParameters param)
        {
            // Only WebException is caught. Other exceptions reach the caller, such as a null Uri,
            // or the ProtocolViolationException raised when a body is written on a GET.
            try
            {
                // This is a process-wide ServicePointManager setting, applied again on every call
                // before the request is created.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                               SecurityProtocolType.Tls11 |
                                               SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(param.Uri);
                #region 网络参数设置
                // 120000 ms is two minutes, applied to getting the request stream and the
                // response.
                httpWebRequest.Timeout = 120000;
                httpWebRequest.Method = param.RequestMethod.ToString();
                httpWebRequest.Accept = param.Accept;
                if (param.ContentLength != -1) httpWebRequest.ContentLength = param.ContentLength;
                if (!string.IsNullOrEmpty(param.ContentType)) httpWebRequest.ContentType = param.ContentType;
                if (!string.IsNullOrEmpty(param.If_Match)) httpWebRequest.Headers.Add("If-Match", param.If_Match);
                if (!string.IsNullOrEmpty(param.X_Http_Method)) httpWebRequest.Headers.Add("X-HTTP-Method", param.X_Http_Method);
                if (param.Cookies != null)
                {
                    // Each call builds its own container from param.Cookies, so no cookie state is
                    // shared between requests.
                    CookieContainer cookieContainer = new CookieContainer();
                    cookieContainer.Add(param.Cookies);
                    httpWebRequest.CookieContainer = cookieContainer;
                }
                // The body must be written, and the writer disposed so the request stream closes,
                // before GetResponse. StreamWriter's default encoding is UTF-8.
                if (!string.IsNullOrEmpty(param.Body))
                {
                    // 以字符串形式发送数据流
                    using (StreamWriter stream = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        stream.Write(param.Body);
                    }
                }
                #endregion
                // The caller owns the returned response and must dispose it.
                return httpWebRequest.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                // An error status (4xx, 5xx) comes with the server's response: its status and body
                // go to the caller, who disposes it. With no answer there is no response.
                return ex.Response as HttpWebResponse;
            }
        }

        public static async Task<HttpWebResponse> WebRequestResponseAsync(HttpRequestParameters param)
        {
            try
            {
                // Same setup as WebRequestResponse; only the stream and response calls are
                // awaited.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                               SecurityProtocolType.Tls11 |
                                               SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(param.Uri);
                #region 网络参数设置
                httpWebRequest.Timeout = 120000;
                httpWebRequest.Method = param.RequestMethod.ToString();
                httpWebRequest.Accept = param.Accept;
                if (param.ContentLength != -1) httpWebRequest.ContentLength = param.ContentLength;
                if (!string.IsNullOrEmpty(param.ContentType)) httpWebRequest.ContentType = param.ContentType;
                if (!string.IsNullOrEmpty(param.If_Match)) httpWebRequest.Headers.Add("If-Match", param.If_Match);
                if (!string.IsNullOrEmpty(param.X_Http_Method)) httpWebRequest.Headers.Add("X-HTTP-Method", param.X_Http_Method);
                if (param.Cookies != null)
                {
                    CookieContainer cookieContainer = new CookieContainer();
                    cookieContainer.Add(param.Cookies);
                    httpWebRequest.CookieContainer = cookieContainer;
                }
                if (!string.IsNullOrEmpty(param.Body))
                {
                    // 以字符串形式发送数据流
                    using (Stream requestStream = await httpWebRequest.GetRequestStreamAsync())
                    {
                        using (StreamWriter stream = new StreamWriter(requestStream))
                        {
                            await stream.WriteAsync(param.Body);
                        }
                    }
                }
                #endregion
                // GetResponseAsync also throws WebException for 4xx/5xx statuses, so error
                // responses arrive through the catch below.
                return await httpWebRequest.GetResponseAsync() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                return ex.Response as HttpWebResponse;
            }
            catch
            {
                // Unlike the synchronous version, every other failure becomes null instead of
                // propagating.
                return null;
            }
        }

        public static bool WebRequestInvoke(
            HttpRequestParameters param,
            out HttpResponseResult result)
        {
            // result is always assigned. On false it holds the defaults, or a status that was set
            // before reading the body failed.
            result = new HttpResponseResult();
            try
            {
                // The using disposes the response, including error responses handed back by
                // WebRequestResponse.
                using (HttpWebResponse hResponse = WebRequestResponse(param))
                {
                    if (hResponse == null)
                    {
                        return false;
                    }
                    // Error statuses still lead to true, so callers must check StatusCode as well
                    // as the return value.
                    result.StatusCode = hResponse.StatusCode;
                    using (Stream responseStream = hResponse.GetResponseStream())
                    {
                        // The body is decoded as UTF-8 whatever charset the response declares.
                        using (StreamReader sReader = new StreamReader(responseStream,Encoding.UTF8))
                        {
                            result.Body = sReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Also catches the non-WebException errors that WebRequestResponse lets through.
                return false;
            }
            return true;
        }

        /// <summary>
        /// 执行一次http请求，并返回该请求中的信息（异步执行）
        /// 请求无应答时返回null
        /// </summary>
        /// <param name="param">请求信息包装体</param>
        /// <returns></returns>
        public async static Task<HttpResponseResult> WebRequestInvokeAsync(
            HttpRequestParameters param)
        {
            // Success returns this object even for error statuses; both no response and an
            // exception return null instead.
            HttpResponseResult result = new HttpResponseResult();
            try
            {
                using (HttpWebResponse hResponse = await WebRequestResponseAsync(param))
                {
                    if (hResponse == null)
                    {
                        return null;
                    }
                    result.StatusCode = hResponse.StatusCode;
                    using (Stream responseStream = hResponse.GetResponseStream())
                    {
                        using (StreamReader sReader = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            result.Body = await sReader.ReadToEndAsync();
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// 下载文件资源的数据流（GET）
        /// </summary>
        /// <param name="szUrl"></param>
        /// <returns></returns>
        public static byte[] DownloadData(string szUrl)
        {
            try
            {
                // The whole body is held in memory. Any failure, including an HTTP error status,
                // gives null.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                       SecurityProtocolType.Tls11 |
                                                       SecurityProtocolType.Tls12;

                using WebClient wc = new WebClient();
                return wc.DownloadData(szUrl);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 下载文件资源的数据流然后存储在本地文件中(GET)
        /// </summary>
        /// <param name="szUrl"></param>
        /// <param name="szFileName"></param>
        public static bool DownloadFile(string szUrl, string szFileName)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                       SecurityProtocolType.Tls11 |
                                                       SecurityProtocolType.Tls12;
                using WebClient webClient = new WebClient();
                // A relative or malformed URL makes new Uri throw; that is caught and reported as
                // false, like a failed transfer.
                webClient.DownloadFile(new Uri(szUrl), szFileName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 发起异步下载请求
        /// </summary>
        /// <param name="szUrl"></param>
        /// <param name="szFileName"></param>
        public async static Task<bool> DownloadFileAsync(string szUrl, string szFileName)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    var downloadCompletedTask = new TaskCompletionSource<bool>();
                    // The handler is attached before the download starts, so the completion event
                    // cannot be missed.
                    webClient.DownloadFileCompleted += (sender, e) =>
                    {
                        if (e.Cancelled)
                        {
                            // SetCanceled and SetException make the await below throw; the catch
                            // turns both into false.
                            downloadCompletedTask.SetCanceled();
                            return;
                        }
                        if (e.Error != null)
                        {
                            downloadCompletedTask.SetException(e.Error);
                            return;
                        }
                        downloadCompletedTask.SetResult(true);
                        return;
                    };
                    // Returns at once; completion arrives only through the handler.
                    webClient.DownloadFileAsync(new Uri(szUrl), szFileName);
                    // The await is inside the using, so the WebClient is disposed only after the
                    // download has finished.
                    return await downloadCompletedTask.Task;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 线程方式下载数据
        /// </summary>
        /// <param name="objParams"></param>
        public static void DownloadFile(object objParams)
        {
            // The single object parameter fits a thread start routine. objParams must be a
            // string[] holding the URL at [0] and the target path at [1]. Any failure, including a
            // wrong argument type, is swallowed and no result is reported.
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                               SecurityProtocolType.Tls11 |
                                               SecurityProtocolType.Tls12;
                using WebClient webClient = new WebClient();
                webClient.DownloadFile((objParams as string[])[0], (objParams as string[])[1]);
            }
            catch (Exception)
            {
            }
        }
    }
}
