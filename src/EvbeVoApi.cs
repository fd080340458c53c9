/*
 * Talks to the cloud server over HTTP. Login posts phone and password as JSON and stores the
 * returned tokens in the session. UploadCapture posts a multipart form with an image and optional
 * text to create a draft, and FetchDraftStatus re-reads a draft by id. Both draft calls send the
 * session token as a bearer header and pass the body through ReadResponseText and
 * ParseDraftResponse into an ApiUploadResult. They report failures in that result instead of
 * throwing. Responses are read as JSON with code, message and data, where code 200 means success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PriteTro
{
    /// <summary>
    /// Ok is true only when the body's code is 200 and a data object came back. A draft whose
    /// Status is FAILED is still Ok but also carries ErrorMessage. AuthExpired is set for an HTTP
    /// 401 or a body code of 401.
    /// </summary>
    public class ApiUploadResult
    {
        public bool Ok;
        public string ErrorMessage;
        public string DraftId;
        public string Status;
        public string PetName;
        public bool DuplicateDetected;
        public string DuplicateMessage;
        public int InfusionCount;
        public int ItemCount;
        public bool AuthExpired;
    }

    public static class EvbeVoApi
    {
        /// <summary>
        /// Runs once, before the first EvbeVoApi call, and changes process-wide networking
        /// defaults, so other HttpWebRequest users in the process are affected too. Turning off
        /// Expect100Continue sends POST bodies without first waiting for a 100 Continue reply.
        /// Clearing the default proxy skips proxy discovery.
        /// </summary>
        static EvbeVoApi()
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
            }
            catch { }
            System.Net.ServicePointManager.Expect100Continue = false;
            // HIS 连续打印时放开默认 2 并发连接数，避免新请求因复用连接竞争而等待
            System.Net.ServicePointManager.DefaultConnectionLimit = 16;
            try { System.Net.WebRequest.DefaultWebProxy = null; } catch { }
        }

        /// <summary>
        /// Timeout bounds GetRequestStream and GetResponse, and ReadWriteTimeout bounds each read
        /// or write on the streams, so a slow body read is cut off at the same limit. KeepAlive
        /// lets consecutive calls reuse the connection.
        /// </summary>
        private static HttpWebRequest CreateFastRequest(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Proxy = null;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.KeepAlive = true;
            return req;
        }

        /// <summary>
        /// Trims whitespace and every trailing slash so that paths starting with a slash can be
        /// appended; for example " srv// " becomes "srv". Null or empty falls back to the built-in
        /// default address.
        /// </summary>
        public static string NormalizeBaseUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "https://his-cloud.example";
            return url.Trim().TrimEnd('/');
        }

        /// <summary>调用服务器手机号 + 密码登录接口，成功返回 token 写入会话。</summary>
        public static string Login(AgentSession session, string serverUrl, string phone, string password)
        {
            // Returns null on success and a user-facing message otherwise. Network and JSON
            // exceptions are not caught here and reach the caller.
            string baseUrl = NormalizeBaseUrl(serverUrl);
            string url = baseUrl + "/api/v1/auth/phone/login";
            var ser = new JavaScriptSerializer();
            var payload = new Dictionary<string, object>();
            payload["phone"] = phone.Trim();
            payload["password"] = password;
            byte[] body = Encoding.UTF8.GetBytes(ser.Serialize(payload));

            var req = CreateFastRequest(url, 15000);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.ContentLength = body.Length;
            // ContentLength has to be set before the request stream is opened, so the body is
            // serialized in full first and written in one pass.
            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);

            // ReadResponseText also returns error bodies, so a 4xx reply with a JSON message ends
            // up in the code check below.
            string respText = ReadResponseText(req);
            var resp = ser.Deserialize<Dictionary<string, object>>(respText);
            if (resp == null) return "服务器返回格式异常";
            int code = GetInt(resp, "code");
            if (code != 200) return GetString(resp, "message", "登录失败，请检查手机号或密码");
            var data = resp.ContainsKey("data") ? resp["data"] as Dictionary<string, object> : null;
            // Success needs code 200 and a non-empty token. Missing tenant fields fall back to
            // defaults, and a missing nickname falls back to the trimmed phone number.
            if (data == null || string.IsNullOrEmpty(GetString(data, "token", "")))
                return "登录响应缺少访问令牌";

            session.ServerUrl = baseUrl;
            session.Phone = phone.Trim();
            session.Token = GetString(data, "token", "");
            session.RefreshToken = GetString(data, "refreshToken", "");
            session.TenantId = GetLong(data, "tenantId");
            session.TenantName = GetString(data, "tenantName", "已绑定医院");
            session.Nickname = GetString(data, "nickname", phone.Trim());
            // The session is saved only after every field is set. A login that fails before this
            // point returns without touching the session.
            SessionStore.Save(session);
            return null;
        }

        /// <summary>上传截图或文本并返回草稿识别结果。asyncStream=true 时服务器秒回，可随后轮询后台精修状态。</summary>
        public static ApiUploadResult UploadCapture(AgentSession session, byte[] imageBytes, string fileName, string mimeType, string sourceType, string sourceApp, bool asyncStream, string clientDraftId, string extractedText = null)
        {
            var result = new ApiUploadResult();
            try
            {
                string baseUrl = NormalizeBaseUrl(session.ServerUrl);
                string url = baseUrl + "/api/v1/admin/his-capture/drafts";

                // The boundary carries the current tick count in hex, so it changes from call to
                // call.
                string boundary = "----EvbeVoBoundary" + DateTime.Now.Ticks.ToString("x");
                var req = CreateFastRequest(url, 95000);
                req.Method = "POST";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Headers["Authorization"] = "Bearer " + session.Token;

                // The whole body is built in memory because ContentLength must be known before
                // GetRequestStream. Parts go in this order: sourceType, sourceApp,
                // workstationName, optional clientDraftId, text and async, then the image part
                // last.
                using (var ms = new MemoryStream())
                {
                    WriteFormField(ms, boundary, "sourceType", sourceType);
                    WriteFormField(ms, boundary, "sourceApp", string.IsNullOrEmpty(sourceApp) ? "医院HIS" : sourceApp);
                    WriteFormField(ms, boundary, "workstationName", Environment.MachineName);
                    if (!string.IsNullOrEmpty(clientDraftId))
                        WriteFormField(ms, boundary, "clientDraftId", clientDraftId);
                    // 文本通道：传入已抓取并清洗的处方原文，后端优先据文本识别（更准、不依赖 OCR）
                    if (!string.IsNullOrWhiteSpace(extractedText))
                        WriteFormField(ms, boundary, "text", extractedText);
                    if (asyncStream) WriteFormField(ms, boundary, "async", "true");
                    WriteFileField(ms, boundary, "image", fileName, mimeType, imageBytes);

                    // The closing boundary has two trailing dashes and ends the multipart body.
                    var end = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                    ms.Write(end, 0, end.Length);

                    byte[] payload = ms.ToArray();
                    req.ContentLength = payload.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(payload, 0, payload.Length);
                }

                string respText = ReadResponseText(req);
                // HTTP error responses that carry a body are parsed like successes, so a JSON code
                // of 401 there is mapped to AuthExpired by ParseDraftResponse.
                return ParseDraftResponse(respText);
            }
            catch (WebException wex)
            {
                // A WebException that still carries a 401 response is treated as an expired login.
                // Timeouts and connection failures become a network error message instead.
                var resp = wex.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result.AuthExpired = true;
                    result.ErrorMessage = "登录已过期，请重新登录";
                    return result;
                }
                result.ErrorMessage = "网络请求失败：" + wex.Message;
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception, including a body that is not valid JSON, becomes a
                // processing error instead of escaping.
                result.ErrorMessage = "处理异常：" + ex.Message;
                return result;
            }
        }

        /// <summary>轮询已落库草稿的实时识别结果（用于异步流式入库后的精细识别回写）。</summary>
        public static ApiUploadResult FetchDraftStatus(AgentSession session, string draftId)
        {
            var result = new ApiUploadResult();
            try
            {
                string baseUrl = NormalizeBaseUrl(session.ServerUrl);
                // The draft id is percent-escaped so it stays one path segment, and the 10-second
                // limit keeps polling short. Any exception, including ArgumentNullException for a
                // null draftId, becomes a bare ErrorMessage. An expired login is still detected
                // when the JSON body carries code 401.
                string url = baseUrl + "/api/v1/admin/his-capture/drafts/" + Uri.EscapeDataString(draftId);
                var req = CreateFastRequest(url, 10000);
                req.Method = "GET";
                req.Headers["Authorization"] = "Bearer " + session.Token;
                string respText = ReadResponseText(req);
                return ParseDraftResponse(respText);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        // ===================== 内部工具 =====================

        private static ApiUploadResult ParseDraftResponse(string respText)
        {
            // Reads the common envelope in order: code 401 sets AuthExpired, any other code but
            // 200 returns the server's message, and a missing data object is an error. Only after
            // these checks is Ok set.
            var result = new ApiUploadResult();
            var ser = new JavaScriptSerializer();
            var resp = ser.Deserialize<Dictionary<string, object>>(respText);
            if (resp == null) { result.ErrorMessage = "云端返回内容异常"; return result; }
            int code = GetInt(resp, "code");
            if (code == 401) { result.AuthExpired = true; result.ErrorMessage = "登录已过期，请重新登录"; return result; }
            if (code != 200)
            {
                result.ErrorMessage = GetString(resp, "message", "识别失败，请稍后重试");
                return result;
            }
            var data = resp.ContainsKey("data") ? resp["data"] as Dictionary<string, object> : null;
            if (data == null) { result.ErrorMessage = "未返回处方草稿信息"; return result; }
            result.Ok = true;
            result.DraftId = GetString(data, "draftId", "");
            result.Status = GetString(data, "status", "PENDING");
            result.DuplicateDetected = GetBool(data, "duplicateDetected");
            result.DuplicateMessage = GetString(data, "duplicateMessage", "");
            result.PetName = GetString(data, "matchedPetName", "");
            // A FAILED status still counts as Ok because the draft exists, so callers must also
            // check Status or ErrorMessage.
            if (result.Status == "FAILED")
                result.ErrorMessage = GetString(data, "errorMessage", "AI 识别未完成");
            // The serializer turns JSON objects into Dictionary<string, object> and arrays into
            // ArrayList, hence these casts; any other shape gives null and a count of 0, and an
            // items array of three entries gives ItemCount 3. The matched pet name takes priority
            // over the recognized one.
            var recognized = data.ContainsKey("recognized") ? data["recognized"] as Dictionary<string, object> : null;
            if (recognized != null)
            {
                if (string.IsNullOrEmpty(result.PetName)) result.PetName = GetString(recognized, "petName", "未命名宠物");
                var infu = recognized.ContainsKey("infusionGroups") ? recognized["infusionGroups"] as ArrayList : null;
                var items = recognized.ContainsKey("items") ? recognized["items"] as ArrayList : null;
                result.InfusionCount = infu != null ? infu.Count : 0;
                result.ItemCount = items != null ? items.Count : 0;
            }

            return result;
        }

        /// <summary>读取响应；即使是 HTTP 4xx/5xx 也会带回响应体（body 里有友好报错）。</summary>
        private static string ReadResponseText(HttpWebRequest req)
        {
            // A WebException with no response, such as a timeout or name-resolution failure, is
            // rethrown for the caller. Both paths decode the body as UTF-8 whatever charset the
            // server declares.
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    using (var sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        return sr.ReadToEnd();
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Writes one part: the boundary line, a Content-Disposition header, a blank line, the
        /// value and CRLF. A null value becomes an empty field, and name and value are inserted
        /// without escaping.
        /// </summary>
        private static void WriteFormField(Stream s, string boundary, string name, string value)
        {
            string chunk = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n",
                boundary, name, value ?? "");
            byte[] b = Encoding.UTF8.GetBytes(chunk);
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Uses the same layout plus a filename and Content-Type header, then the raw bytes. The
        /// trailing CRLF separates the bytes from the next boundary line.
        /// </summary>
        private static void WriteFileField(Stream s, string boundary, string name, string fileName, string mimeType, byte[] data)
        {
            string head = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
                boundary, name, fileName, mimeType);
            byte[] hb = Encoding.UTF8.GetBytes(head);
            s.Write(hb, 0, hb.Length);
            s.Write(data, 0, data.Length);
            byte[] eb = Encoding.UTF8.GetBytes("\r\n");
            s.Write(eb, 0, eb.Length);
        }

        /// <summary>
        /// Each reader returns the fallback, 0 or false when the dictionary is null, the key is
        /// missing or the value is null. Otherwise the value goes through Convert.ToString.
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key, string fallback)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            return Convert.ToString(dict[key]);
        }

        /// <summary>
        /// Parses the text form, so 200 and "200" both give 200, while 200.5 or "abc" give 0.
        /// </summary>
        private static int GetInt(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return 0;
            int v;
            return int.TryParse(Convert.ToString(dict[key]), out v) ? v : 0;
        }

        private static long GetLong(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return 0;
            long v;
            return long.TryParse(Convert.ToString(dict[key]), out v) ? v : 0;
        }

        /// <summary>
        /// Convert.ToString(true) is "True", which bool.TryParse accepts. A numeric 1 or the text
        /// "yes" gives false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return false;
            bool v;
            return bool.TryParse(Convert.ToString(dict[key]), out v) && v;
        }
    }
}
