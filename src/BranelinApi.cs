/*
 * Signs in to the timetable site, keeps its sid login cookie, and reads and writes the user's task
 * list over JSON. One HttpClient and its CookieContainer hold the session, so every request
 * carries the cookie the login set. The session can be exported as a sid with a Unix-millisecond
 * expiry and loaded again on the next start. Responses are checked in a set order: 401 first, then
 * other failures, then the body is parsed into UserInfo and TaskItem objects. Tasks with bad
 * fields are dropped, long text is cut short, and a missing colour gets a fixed fallback. Every
 * failure comes back as ApiResult.Error and is never thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AlriLin
{
    // Branelin 课表的接口实现。
    // 网站和软件共用同一套接口；软件只保存服务器给的 sid 登录态。
    public class BranelinApi : IDisposable
    {
        /// <summary>
        /// Every request URL is built from this, and it is also the Uri used to look up cookies, so
        /// the sid is found only under this host.
        /// </summary>
        public const string BaseUrl = "https://branelin.example";

        /// <summary>
        /// This container is the one wired into the current handler; CreateClient always replaces
        /// the two together, so session reads and requests see the same cookies.
        /// </summary>
        private CookieContainer _cookies;
        private HttpClient _http;

        public BranelinApi()
        {
            // 提前确保老一些的 .NET 环境也用 Tls12。
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // SecurityProtocol is process-wide, and the |= adds Tls12 without removing protocols
            // that are already enabled.
            CreateClient();
        }

        private void CreateClient()
        {
            // The old client and its handler are disposed before the new container is built, so
            // the old cookies go with them.
            if (_http != null)
            {
                try { _http.Dispose(); } catch { }
            }
            _cookies = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler
            {
                UseCookies = true,
                CookieContainer = _cookies,
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseProxy = true // 走系统代理
            };
            _http = new HttpClient(handler);
            // When a request runs past these 20 seconds HttpClient throws TaskCanceledException,
            // which the async methods report as a timeout.
            _http.Timeout = TimeSpan.FromSeconds(20);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("AlriLin/1.0 (Windows)");
            _http.DefaultRequestHeaders.Accept.ParseAdd("application/json, text/plain, */*");
        }

        // 是否还有可用的登录态（有一个未过期的 sid cookie）。
        public bool HasSession
        {
            // A cookie whose Expires is DateTime.MinValue has no expiry date, so it counts as
            // valid; an expired or empty sid does not count.
            get
            {
                try
                {
                    CookieCollection cols = _cookies.GetCookies(new Uri(BaseUrl));
                    foreach (Cookie c in cols)
                    {
                        if (c.Name == "sid" && !string.IsNullOrEmpty(c.Value))
                        {
                            if (c.Expires == DateTime.MinValue || c.Expires > DateTime.Now)
                                return true;
                        }
                    }
                }
                catch { }
                return false;
            }
        }

        // 把本地保存的 sid 装回 cookie，启动后不用重新输密码。
        public void LoadSession(SessionData s)
        {
            // A null session or empty sid leaves the container as it was, so the caller keeps any
            // cookie already there.
            if (s == null || string.IsNullOrEmpty(s.Sid))
                return;
            try
            {
                Cookie c = new Cookie("sid", s.Sid);
                c.Path = "/";
                c.Secure = true;
                c.HttpOnly = true;
                // Expires is in Unix milliseconds; zero or a negative value leaves a cookie with
                // no expiry, which HasSession treats as valid.
                if (s.Expires > 0)
                    c.Expires = DateTimeOffset.FromUnixTimeMilliseconds(s.Expires).LocalDateTime;
                // Any failure while adding, such as a sid value the cookie rules reject, is
                // swallowed and the user simply has to log in again.
                _cookies.Add(new Uri(BaseUrl), c);
            }
            catch { }
        }

        /// <summary>
        /// Returns the first non-empty sid for the base host with its expiry in Unix milliseconds,
        /// or null when there is none or reading fails.
        /// </summary>
        public SessionData ExportSession()
        {
            try
            {
                CookieCollection cols = _cookies.GetCookies(new Uri(BaseUrl));
                foreach (Cookie c in cols)
                {
                    if (c.Name == "sid" && !string.IsNullOrEmpty(c.Value))
                    {
                        long exp;
                        // A sid with no expiry date is saved as lasting seven days from now, so
                        // LoadSession later gives it a real expiry.
                        if (c.Expires == DateTime.MinValue)
                            exp = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeMilliseconds();
                        else
                        {
                            DateTime dt = c.Expires;
                            // An Unspecified time is read as local before conversion, to match
                            // LoadSession, which sets Expires from LocalDateTime.
                            if (dt.Kind == DateTimeKind.Unspecified)
                                dt = DateTime.SpecifyKind(dt, DateTimeKind.Local);
                            exp = new DateTimeOffset(dt).ToUnixTimeMilliseconds();
                        }
                        return new SessionData { Sid = c.Value, Expires = exp };
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// After this HasSession is false, because the new container starts empty.
        /// </summary>
        public void ClearSession()
        {
            // 换一个干净的 Cookie 容器，避免残留 Cookie 影响下一个用户。
            CreateClient();
        }

        // -------------------------------------------------------------
        // 登录：账号密码交给服务器校验，成功后服务器发 sid cookie。
        // -------------------------------------------------------------
        public async Task<ApiResult<UserInfo>> LoginAsync(string name, string password)
        {
            ApiResult<UserInfo> r = new ApiResult<UserInfo>();
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["name"] = name;
                body["password"] = password;
                StringContent content = new StringContent(Json.Stringify(body), Encoding.UTF8, "application/json");
                // ConfigureAwait(true) resumes on the caller's context, so a Windows Forms caller
                // can touch controls after the await.
                HttpResponseMessage resp = await _http.PostAsync(BaseUrl + "/api/login", content).ConfigureAwait(true);
                r.Status = (int)resp.StatusCode;
                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode)
                {
                    r.Error = ErrorOf(text, r.Status, true);
                    // On 401 a fixed wrong-credentials message replaces whatever error text the
                    // server sent.
                    if (r.Status == 401) r.Error = "账号或密码不对";
                    return r;
                }
                Dictionary<string, object> root = Json.Object(text);
                UserInfo user = null;
                object u;
                if (root.TryGetValue("user", out u))
                    user = ParseUser(u);
                // Success does not depend on the user: Data is null when "user" is missing or has
                // no name.
                r.Ok = true;
                r.Data = user;
                return r;
            }
            catch (TaskCanceledException)
            {
                r.Error = "连接超时，请检查网络后再试";
                return r;
            }
            catch (HttpRequestException)
            {
                r.Error = "连不上 branelin.example，请检查网络";
                return r;
            }
            catch (Exception ex)
            {
                r.Error = "登录失败：" + ex.Message;
                return r;
            }
        }

        // -------------------------------------------------------------
        // 拉取课表。带着 sid cookie，服务器用它识别是当前登录的账户。
        // -------------------------------------------------------------
        public async Task<ApiResult<TimetablePayload>> GetTimetableAsync()
        {
            ApiResult<TimetablePayload> r = new ApiResult<TimetablePayload>();
            try
            {
                HttpResponseMessage resp = await _http.GetAsync(BaseUrl + "/api/timetable").ConfigureAwait(true);
                r.Status = (int)resp.StatusCode;
                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                // 401 is tested before IsSuccessStatusCode and sets Unauthorized, so callers can
                // tell an expired session apart from other failures.
                if (r.Status == 401)
                {
                    r.Unauthorized = true;
                    r.Error = "登录已过期，请重新登录";
                    return r;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    r.Error = ErrorOf(text, r.Status, false);
                    return r;
                }
                Dictionary<string, object> root = Json.Object(text);
                TimetablePayload payload = new TimetablePayload();
                object u;
                if (root.TryGetValue("user", out u))
                    payload.User = ParseUser(u);
                payload.Tasks = new List<TaskItem>();
                object tasksNode;
                if (root.TryGetValue("tasks", out tasksNode))
                {
                    // Only an array of tasks is read; any other shape of "tasks" gives an empty
                    // list, and elements that ParseTask rejects are skipped.
                    object[] arr = tasksNode as object[];
                    if (arr != null)
                    {
                        foreach (object o in arr)
                        {
                            TaskItem t = ParseTask(o);
                            if (t != null) payload.Tasks.Add(t);
                        }
                    }
                }
                // Sorts by start time in ascending order; List.Sort is not stable, so tasks with
                // the same Start may come back in any order.
                payload.Tasks.Sort(delegate(TaskItem a, TaskItem b) { return a.Start.CompareTo(b.Start); });
                r.Ok = true;
                r.Data = payload;
                return r;
            }
            catch (TaskCanceledException)
            {
                r.Error = "连接超时，请稍后再试";
                return r;
            }
            catch (HttpRequestException)
            {
                r.Error = "连不上 branelin.example，先显示本地缓存";
                return r;
            }
            catch (Exception ex)
            {
                r.Error = "同步失败：" + ex.Message;
                return r;
            }
        }

        // 保存全部任务。
        public async Task<ApiResult<bool>> SaveTimetableAsync(IList<TaskItem> tasks)
        {
            ApiResult<bool> r = new ApiResult<bool>();
            try
            {
                List<object> arr = new List<object>();
                if (tasks != null)
                {
                    foreach (TaskItem t in tasks)
                    {
                        // Null tasks and tasks without a name are left out of the body; since the
                        // whole list goes up in one PUT, they are not saved.
                        if (t == null || string.IsNullOrEmpty(t.Name)) continue;
                        Dictionary<string, object> o = new Dictionary<string, object>();
                        o["id"] = t.Id == null ? "" : t.Id;
                        o["name"] = t.Name;
                        o["detail"] = t.Detail == null ? "" : t.Detail;
                        o["start"] = t.Start;
                        o["end"] = t.End;
                        o["done"] = t.Done;
                        // ColorIndex is sent rather than Ci, so a fallback colour picked by
                        // ParseTask gets saved as the task's own index.
                        o["ci"] = t.ColorIndex;
                        arr.Add(o);
                    }
                }
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["tasks"] = arr;
                StringContent content = new StringContent(Json.Stringify(body), Encoding.UTF8, "application/json");
                HttpResponseMessage resp = await _http.PutAsync(BaseUrl + "/api/timetable", content).ConfigureAwait(true);
                r.Status = (int)resp.StatusCode;
                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                if (r.Status == 401)
                {
                    r.Unauthorized = true;
                    r.Error = "登录已过期，请重新登录";
                    return r;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    r.Error = ErrorOf(text, r.Status, false);
                    return r;
                }
                r.Ok = true;
                r.Data = true;
                return r;
            }
            catch (TaskCanceledException)
            {
                r.Error = "连接超时，任务未保存";
                return r;
            }
            catch (HttpRequestException)
            {
                r.Error = "连不上 branelin.example，任务未保存";
                return r;
            }
            catch (Exception ex)
            {
                r.Error = "保存失败：" + ex.Message;
                return r;
            }
        }

        // 服务器失败时优先使用服务器返回的 error，兜底给出用户能看懂的中文。
        private static string ErrorOf(string text, int status, bool login)
        {
            try
            {
                // The body is parsed as JSON first; a body that is not JSON, or has no non-empty
                // "error", falls through to the status messages.
                Dictionary<string, object> root = Json.Object(text);
                object e;
                if (root.TryGetValue("error", out e) && e != null)
                {
                    string s = Convert.ToString(e, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            if (status == 401) return login ? "账号或密码不对" : "登录已过期，请重新登录";
            if (status == 429) return "尝试太频繁了，请过几分钟再试";
            // Any status of 500 or above shows its code in the message: 503 gives the server-error
            // text with "（503）".
            if (status >= 500) return "网站服务器暂时出错了（" + status + "）";
            return "请求失败（" + status + "）";
        }

        /// <summary>
        /// Returns null when the node is not an object or the name is empty; other missing fields
        /// become "" through GetString.
        /// </summary>
        private static UserInfo ParseUser(object obj)
        {
            Dictionary<string, object> d = obj as Dictionary<string, object>;
            if (d == null) return null;
            UserInfo u = new UserInfo();
            u.Id = GetString(d, "id");
            u.Name = GetString(d, "name");
            u.Avatar = GetString(d, "avatar");
            u.LevelName = GetString(d, "levelName");
            return string.IsNullOrEmpty(u.Name) ? null : u;
        }

        private static TaskItem ParseTask(object obj)
        {
            Dictionary<string, object> d = obj as Dictionary<string, object>;
            if (d == null) return null;
            string name = GetString(d, "name");
            if (string.IsNullOrEmpty(name)) return null;
            object startObj, endObj;
            // A task lacking either time key is dropped whole.
            if (!d.TryGetValue("start", out startObj) || !d.TryGetValue("end", out endObj))
                return null;
            long start = ToLong(startObj);
            long end = ToLong(endObj);
            // After conversion a missing, non-numeric, zero or negative time is 0 or less, so the
            // task is dropped; end is not compared with start.
            if (start <= 0 || end <= 0) return null;              // 时间不合法也不显示
            TaskItem t = new TaskItem();
            t.Id = GetString(d, "id");
            // The name is cut to 80 characters and the detail to 500, so a longer server value is
            // shortened when the list is saved again.
            t.Name = name.Length > 80 ? name.Substring(0, 80) : name;
            t.Detail = GetString(d, "detail");
            if (t.Detail != null && t.Detail.Length > 500)
                t.Detail = t.Detail.Substring(0, 500);
            t.Start = start;
            t.End = end;
            object doneObj;
            if (d.TryGetValue("done", out doneObj)) t.Done = ToBool(doneObj);
            // 旧数据可能没有颜色索引：按任务 ID 做稳定兜底，避免全部挤在同一色块。
            object ciObj;
            int ci = -1;
            if (d.TryGetValue("ci", out ciObj))
            {
                // Convert rounds a fractional number, so 3.6 becomes 4, while a value it cannot
                // convert leaves -1.
                try { ci = Convert.ToInt32(ciObj, CultureInfo.InvariantCulture); } catch { ci = -1; }
            }
            // Ci keeps the raw value (-1 when missing or bad), while ColorIndex is always 0 to 7:
            // a ci of 9 keeps Ci 9 but takes its colour from StableColor.
            t.Ci = ci;
            if (ci >= 0 && ci <= 7) t.ColorIndex = ci;
            else t.ColorIndex = StableColor(string.IsNullOrEmpty(t.Id) ? t.Name : t.Id);
            return t;
        }

        /// <summary>
        /// Runs each char of the key through an xor-then-multiply hash in unsigned 32-bit
        /// arithmetic, wrapping on overflow; the hash modulo 8 always gives 0 to 7, and the same
        /// key always gives the same result.
        /// </summary>
        private static int StableColor(string key)
        {
            unchecked
            {
                uint h = 2166136261;
                for (int i = 0; i < key.Length; i++)
                {
                    h ^= key[i];
                    h *= 16777619;
                }
                return (int)(h % 8);
            }
        }

        private static string GetString(Dictionary<string, object> d, string key)
        {
            object v;
            // A missing key or null value gives "" rather than null, so callers test for empty
            // with IsNullOrEmpty.
            if (!d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static long ToLong(object v)
        {
            if (v == null) return 0;
            // A string such as "1700000000000" converts as well as a number; text that cannot be
            // converted becomes 0, which ParseTask treats as invalid.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        private static bool ToBool(object v)
        {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            bool b;
            // Strings are tried as "true"/"false" in any case first; after that 1 gives true, 0
            // gives false, and "yes" fails to convert and gives false.
            if (bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out b)) return b;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture) != 0; }
            catch { return false; }
        }

        public void Dispose()
        {
            // Disposing the client also disposes the handler passed to it; the cookies are not
            // exported here.
            try { if (_http != null) _http.Dispose(); } catch { }
        }
    }
}
