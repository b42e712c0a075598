/*
 * Reads and writes the widget's files under Paths.Root. Settings and the task cache are plain
 * UTF-8 JSON, while the credential and session are JSON encrypted with DPAPI for the current
 * Windows user with a fixed entropy. Every save goes through AtomicWrite. Every load swallows
 * errors and returns defaults or null, so null means nothing is stored or it is no longer usable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlriLin
{
    public static class Store
    {
        public static AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(Paths.Settings))
                {
                    AppSettings s = Json.Parse<AppSettings>(File.ReadAllText(Paths.Settings, Encoding.UTF8));
                    if (s != null)
                    {
                        // Out-of-range sizes are treated differently at each end: a width of 300
                        // resets to the default 380 instead of the minimum 320, while 700 is
                        // capped at 620. Heights work the same way with 440, 560 and 900.
                        if (s.Width < 320) s.Width = 380;
                        if (s.Height < 440) s.Height = 560;
                        if (s.Width > 620) s.Width = 620;
                        if (s.Height > 900) s.Height = 900;
                        // Only the intervals 0, 1, 3, 5, 10 and 30 minutes survive; any other
                        // stored value, such as 7, becomes 3.
                        if (s.RefreshMinutes != 0 && s.RefreshMinutes != 1 && s.RefreshMinutes != 3
                            && s.RefreshMinutes != 5 && s.RefreshMinutes != 10 && s.RefreshMinutes != 30)
                        {
                            s.RefreshMinutes = 3;
                        }
                        if (s.LastUser == null) s.LastUser = "";
                        return s;
                    }
                }
            }
            catch
            {
            }
            // Reached when the file is missing, unreadable or malformed, or deserializes to null.
            return new AppSettings();
        }

        public static void SaveSettings(AppSettings settings)
        {
            try
            {
                // Failures are ignored without notice, so a settings change may last only for this
                // run.
                AtomicWrite(Paths.Settings, Encoding.UTF8.GetBytes(Json.Stringify(settings)));
            }
            catch
            {
            }
        }

        public static CacheDoc LoadCache()
        {
            try
            {
                if (!File.Exists(Paths.Cache)) return null;
                CacheDoc c = Json.Parse<CacheDoc>(File.ReadAllText(Paths.Cache, Encoding.UTF8));
                if (c != null)
                {
                    if (c.Tasks == null) c.Tasks = new List<TaskItem>();
                    // Drops null entries, nameless tasks and tasks whose Start or End is zero or
                    // negative, so every cached task keeps both timestamps set.
                    c.Tasks = c.Tasks.Where(t => t != null && !string.IsNullOrEmpty(t.Name) && t.Start > 0 && t.End > 0).ToList();
                    return c;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public static void SaveCache(CacheDoc cache)
        {
            try
            {
                AtomicWrite(Paths.Cache, Encoding.UTF8.GetBytes(Json.Stringify(cache)));
            }
            catch
            {
            }
        }

        public static void ClearCache()
        {
            TryDelete(Paths.Cache);
        }

        // ---------- 凭据 / sid（DPAPI；CurrentUser scope，只有本 Windows 用户在这台机器上能解开）----------

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlriLin.v1");

        private static byte[] LoadSecret(string path)
        {
            if (!File.Exists(path)) return null;
            byte[] data = File.ReadAllBytes(path);
            // Throws when the bytes were not protected for this Windows user with the same
            // entropy, or are damaged; the callers' catch turns that into null.
            return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
        }

        public static Credential LoadCredential()
        {
            try
            {
                byte[] plain = LoadSecret(Paths.Credential);
                if (plain == null) return null;
                Credential c = Json.Parse<Credential>(Encoding.UTF8.GetString(plain));
                if (c == null || string.IsNullOrEmpty(c.Name) || string.IsNullOrEmpty(c.Password)) return null;
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A credential counts as expired one minute early: a KeepUntil 30 seconds from now
                // already returns null, while zero means no limit.
                if (c.KeepUntil > 0 && c.KeepUntil < now + 60000L) return null;
                return c;
            }
            catch
            {
                return null;
            }
        }

        public static bool SaveCredential(Credential c)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(Json.Stringify(c));
                byte[] enc = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                AtomicWrite(Paths.Credential, enc);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void ClearCredential()
        {
            TryDelete(Paths.Credential);
        }

        public static SessionData LoadSession()
        {
            try
            {
                byte[] plain = LoadSecret(Paths.Session);
                if (plain == null) return null;
                SessionData s = Json.Parse<SessionData>(Encoding.UTF8.GetString(plain));
                if (s == null || string.IsNullOrEmpty(s.Sid)) return null;
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // 有 KeepUntil 时以它判断是否过期，否则看 Expires；两者都留出 1 分钟余量
                if (s.KeepUntil > 0)
                {
                    // Example: a session whose Expires has passed is still returned as long as its
                    // KeepUntil is more than a minute away.
                    if (s.KeepUntil < now + 60000L) return null;
                }
                else
                {
                    // An Expires of zero or less means the session does not expire here.
                    if (s.Expires > 0 && s.Expires < now + 60000L) return null;
                }
                return s;
            }
            catch
            {
                return null;
            }
        }

        public static bool SaveSession(SessionData s)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(Json.Stringify(s));
                byte[] enc = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                AtomicWrite(Paths.Session, enc);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void ClearSession()
        {
            TryDelete(Paths.Session);
        }

        /// <summary>
        /// Removes only the secrets and the cache; settings.json, including LastUser, is kept.
        /// </summary>
        public static void ClearAll()
        {
            ClearCredential();
            ClearSession();
            ClearCache();
        }

        // 先写 .tmp 再覆盖，掉电时至多丢当前这个文件的"本次改动"，不会把历史好文件写坏。
        // File.Replace 首选（原子），若 Replace 失败则退化为 Copy+Delete —— Copy 虽然不是原子，
        // 但总比让 Replace 的异常冒泡后整个 catch {} 吞掉导致"永远什么都不存"强。
        private static void AtomicWrite(string path, byte[] bytes)
        {
            // The .tmp file sits next to the target, so both are on one volume, as File.Replace
            // requires.
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(path))
            {
                try
                {
                    // A null backup name means no copy of the old file is kept.
                    File.Replace(tmp, path, null);
                    return;
                }
                catch
                {
                    // Replace 失败时走 copy+delete 兜底
                }
            }
            // A first save also takes this path; if Copy throws, the exception reaches the caller
            // and the .tmp file stays behind.
            File.Copy(tmp, path, true);
            TryDelete(tmp);
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Missing files are skipped, and delete errors such as a locked file are ignored.
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
