/*
 * Holds the data shapes passed between the widget, the JSON files on disk and the encrypted secret
 * files, and works out where those files live. Times in TaskItem, Credential and SessionData are
 * Unix milliseconds, and TaskItem converts them to local dates. Paths resolves the data folder
 * once, from ALRILIN_DATA or LocalApplicationData, and builds every file name from it.
 */
using System;
using System.Collections.Generic;

namespace AlriLin
{
    public class UserInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Avatar { get; set; }
        public string LevelName { get; set; }
    }

    public class TaskItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public long Start { get; set; }
        public long End { get; set; }
        public bool Done { get; set; }
        public int Ci { get; set; }
        public int ColorIndex { get; set; }

        // 未设置显示日期时，以本地开始日期为准
        private DateTime _displayDate;
        /// <summary>
        /// A value that was never assigned reads back as the local calendar date of Start; CloneFor
        /// is the method here that assigns one. It is left out of the JSON cache, so a cached task
        /// reads its date from Start again instead of a UTC date written by the serializer.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public DateTime DisplayDate
        {
            get { return _displayDate == DateTime.MinValue ? LocalStart.Date : _displayDate; }
            set { _displayDate = value; }
        }

        /// <summary>
        /// A task counts as long only if it spans at least 86,400,000 ms (one day) and starts and
        /// ends on different local dates. For example, 09:00 Monday to 09:00 Tuesday is long, while
        /// 23:00 to 01:00 the next day is not, because it lasts two hours.
        /// </summary>
        public bool IsLong
        {
            get { return End - Start >= 86400000L && LocalEnd.Date > LocalStart.Date; }
        }

        /// <summary>
        /// Copies every field and pins DisplayDate to the date part of day, so the copy reports
        /// that day instead of its start date.
        /// </summary>
        public TaskItem CloneFor(DateTime day)
        {
            return new TaskItem
            {
                Id = this.Id, Name = this.Name, Detail = this.Detail, Start = this.Start, End = this.End,
                Done = this.Done, Ci = this.Ci, ColorIndex = this.ColorIndex, DisplayDate = day.Date
            };
        }

        public DateTime LocalStart
        {
            // Start is read as UTC milliseconds since 1970 and converted to the machine's local
            // time zone.
            get { return DateTimeOffset.FromUnixTimeMilliseconds(Start).ToLocalTime().DateTime; }
        }

        public DateTime LocalEnd
        {
            get { return DateTimeOffset.FromUnixTimeMilliseconds(End).ToLocalTime().DateTime; }
        }
    }

    public class CacheDoc
    {
        public UserInfo User { get; set; }
        public List<TaskItem> Tasks { get; set; }
        public long FetchedAt { get; set; }
    }

    public class AppSettings
    {
        public int RefreshMinutes { get; set; }
        public bool TopMost { get; set; }
        public bool StartWithWindows { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public string LastUser { get; set; }
        public bool TrayTipShown { get; set; }
        public bool SetupDone { get; set; }
        public bool AutoStartDefaultApplied { get; set; }

        public AppSettings()
        {
            // These defaults apply on a first run and whenever a settings load fails; LoadSettings
            // also falls back to 380 by 560 when a stored size is too small.
            RefreshMinutes = 3;
            TopMost = false;
            StartWithWindows = false;
            Width = 380;
            Height = 560;
            // X and Y start at Int32.MinValue rather than 0, so an unsaved position can be told
            // apart from the screen's top-left corner.
            X = Int32.MinValue;
            Y = Int32.MinValue;
            LastUser = "";
            TrayTipShown = false;
            SetupDone = false;
            AutoStartDefaultApplied = false;
        }
    }

    public class Credential
    {
        public string Name { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Unix milliseconds; a value of zero or less means LoadCredential applies no expiry.
        /// </summary>
        public long KeepUntil { get; set; }
    }

    public class SessionData
    {
        public string Sid { get; set; }
        public long Expires { get; set; }
        /// <summary>
        /// Unix milliseconds; when positive it alone decides expiry in LoadSession, and Expires is
        /// ignored.
        /// </summary>
        public long KeepUntil { get; set; }
    }

    /* 数据文件的存放位置：可用环境变量 ALRILIN_DATA 指定目录，
       否则放在 %LOCALAPPDATA%\AlriLin 下。 */
    public static class Paths
    {
        private static string _root;
        public static string Root
        {
            get
            {
                // The folder is resolved on first access only, so later changes to ALRILIN_DATA
                // go unseen by this process; an empty variable counts as unset.
                if (_root == null)
                {
                    string overrideDir = Environment.GetEnvironmentVariable("ALRILIN_DATA");
                    if (!string.IsNullOrEmpty(overrideDir))
                    {
                        _root = overrideDir;
                    }
                    else
                    {
                        _root = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "AlriLin");
                    }
                    System.IO.Directory.CreateDirectory(_root);
                }
                return _root;
            }
        }
        public static string Settings { get { return System.IO.Path.Combine(Root, "settings.json"); } }
        public static string Cache    { get { return System.IO.Path.Combine(Root, "cache.json"); } }
        public static string Credential { get { return System.IO.Path.Combine(Root, "cred.bin"); } }
        public static string Session    { get { return System.IO.Path.Combine(Root, "session.bin"); } }
    }
}
