/*
 * The widget's main window, titled 时间表, which Program.Main runs and which joins everything else.
 * It takes its size, place and options from AppSettings, keeps one BranelinApi for its life, and at
 * start restores the saved sid (showing the cache at once) or signs in with the remembered
 * credential; otherwise it shows the sign-in panel. Signed in, it lists the user's tasks under one
 * heading per local day, refreshes on a timer, and saves every edit as the whole task list, then
 * shows what the server holds. A rejected sid is dropped and the stored credential, when there is
 * one, signs in again once. Closing the window hides it to the tray (NativeTray, or a WinForms
 * NotifyIcon where the native call fails); only 退出 ends the program.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlriLin
{
    /// <summary>
    /// Load runs StartAsync, which either shows the cache and then LoadAsync, or signs in and then
    /// loads. The refresh timer and 刷新 also call LoadAsync. Every server call goes through
    /// CallAsync, which handles a rejected sid. Edits go through SaveTasksAsync, which changes a
    /// copy of tasks and then reloads, so tasks is replaced only by LoadAsync, StartAsync's cache
    /// read or SignOut. The signedIn flag, set by ShowLogin and ShowTimetable, decides whether the
    /// timer runs and which menu items are enabled. The shared settings object is written back with
    /// Store.SaveSettings after each change to it.
    /// </summary>
    public class WidgetForm : Form
    {
        // 任务颜色 0-7，列表和任务对话框共用这一套
        internal static readonly Color[] Palette =
        {
            Color.FromArgb(229, 115, 115), Color.FromArgb(240, 160, 75), Color.FromArgb(222, 184, 40),
            Color.FromArgb(124, 179, 66), Color.FromArgb(38, 166, 154), Color.FromArgb(66, 139, 202),
            Color.FromArgb(126, 87, 194), Color.FromArgb(141, 110, 99)
        };

        /// <summary>
        /// Opened under HKEY_CURRENT_USER by ApplyAutoStart, so the entry affects only the current
        /// user's sign-in.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Returns a system-wide message number for the given name, so WndProc can recognise
        /// TaskbarCreated.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string message);

        private readonly BranelinApi api = new BranelinApi();
        private readonly AppSettings settings;
        private readonly Timer refreshTimer = new Timer();
        /// <summary>
        /// Stays 0 when registration throws, and WndProc then never matches it.
        /// </summary>
        private readonly int taskbarCreated;
        private NativeTray tray;
        internal NotifyIcon notifyIcon;
        /// <summary>
        /// Set only by 退出, so OnFormClosing lets that close through instead of hiding the window.
        /// </summary>
        private bool exiting;
        private bool signedIn;

        private UserInfo user;
        /// <summary>
        /// The full list as last loaded from the server or cache. The screen may show per-day
        /// copies of long tasks, so edits look entries up here by Id.
        /// </summary>
        private List<TaskItem> tasks = new List<TaskItem>();
        /// <summary>
        /// UTC milliseconds of the last successful load. A value of 0 leaves the status line empty.
        /// </summary>
        private long fetchedAt;

        internal readonly Panel loginPanel = new Panel();
        internal readonly TextBox nameBox = new TextBox();
        internal readonly TextBox passwordBox = new TextBox();
        internal readonly CheckBox rememberBox = new CheckBox();
        internal readonly Button loginButton = new Button();
        internal readonly Label loginMessage = new Label();

        internal readonly Panel timetablePanel = new Panel();
        internal readonly Label headerLabel = new Label();
        internal readonly ListView taskList = new ListView();
        internal readonly Label statusLabel = new Label();

        internal readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolStripSeparator rowSeparator = new ToolStripSeparator();
        internal ToolStripMenuItem editItem, doneItem, deleteItem, refreshItem, newItem, autoRefreshItem,
                                   topMostItem, autoStartItem, logoutItem, exitItem;

        public WidgetForm()
        {
            Text = "时间表";
            settings = Store.LoadSettings();
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(320, 440);
            MaximumSize = new Size(620, 900);
            // The saved size is clamped by the Minimum and Maximum sizes set just above. For
            // example, a stored 1000×1000 becomes 620×900.
            Size = new Size(settings.Width, settings.Height);
            // 从没保存过位置时，放到主屏工作区的右上角
            if (settings.X == Int32.MinValue || settings.Y == Int32.MinValue)
            {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // Example: with a work area whose right edge is 1920 and a width of 320, the
                // window goes to x 1600 at the area's top.
                Location = new Point(area.Right - Width, area.Top);
            }
            else
            {
                Location = new Point(settings.X, settings.Y);
            }
            TopMost = settings.TopMost;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            BuildLogin();
            BuildTimetable();
            BuildMenu();
            Controls.Add(timetablePanel);
            Controls.Add(loginPanel);
            ContextMenuStrip = menu;
            // The window starts on the sign-in panel with signedIn false, and StartAsync later
            // decides whether to switch.
            ShowLogin("");

            // A WinForms Timer ticks on the UI thread, so LoadAsync runs there like every other
            // caller.
            refreshTimer.Tick += async delegate { await LoadAsync(); };
            // ResizeEnd also follows a finished move, so both size and position are saved.
            ResizeEnd += delegate { SaveBounds(); };
            // user32 在非 Windows 上不存在，拿不到消息号就不处理 TaskbarCreated
            try { taskbarCreated = (int)RegisterWindowMessage("TaskbarCreated"); } catch { }
            SetupTray();

            // 第一次启动默认开机启动，以后只由菜单改；每次启动都让注册表和设置一致
            if (!settings.AutoStartDefaultApplied)
            {
                settings.StartWithWindows = true;
                settings.AutoStartDefaultApplied = true;
                Store.SaveSettings(settings);
            }
            autoStartItem.Checked = settings.StartWithWindows;
            ApplyAutoStart();

            // Sign-in starts only once the form is loaded, so the awaits in StartAsync resume on
            // the UI thread.
            Load += async delegate { await StartAsync(); };
        }

        // ---------- 界面 ----------

        private void BuildLogin()
        {
            loginPanel.Dock = DockStyle.Fill;
            Label title = new Label { Text = "登录 Branelin 时间表", AutoSize = true, Location = new Point(24, 36) };
            title.Font = new Font(Font.FontFamily, 13F, FontStyle.Bold);
            Label nameLabel = new Label { Text = "账号", AutoSize = true, Location = new Point(24, 92) };
            Label passwordLabel = new Label { Text = "密码", AutoSize = true, Location = new Point(24, 148) };
            nameBox.SetBounds(24, 112, 260, 24);
            passwordBox.SetBounds(24, 168, 260, 24);
            passwordBox.UseSystemPasswordChar = true;
            rememberBox.Text = "记住密码";
            rememberBox.SetBounds(24, 204, 160, 24);
            loginButton.Text = "登录";
            loginButton.SetBounds(24, 240, 260, 32);
            loginButton.Click += LoginClick;
            loginMessage.SetBounds(24, 284, 260, 48);
            loginMessage.ForeColor = Color.Firebrick;
            loginPanel.Controls.AddRange(new Control[]
            {
                title, nameLabel, nameBox, passwordLabel, passwordBox, rememberBox, loginButton, loginMessage
            });
        }

        private void BuildTimetable()
        {
            timetablePanel.Dock = DockStyle.Fill;
            headerLabel.Dock = DockStyle.Top;
            headerLabel.Height = 36;
            headerLabel.Padding = new Padding(8, 0, 0, 0);
            headerLabel.TextAlign = ContentAlignment.MiddleLeft;
            headerLabel.Font = new Font(Font, FontStyle.Bold);
            statusLabel.Dock = DockStyle.Bottom;
            statusLabel.Height = 24;
            statusLabel.Padding = new Padding(8, 0, 0, 0);
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.ForeColor = Color.DimGray;
            taskList.Dock = DockStyle.Fill;
            taskList.View = View.Details;
            taskList.HeaderStyle = ColumnHeaderStyle.None;
            taskList.FullRowSelect = true;
            taskList.MultiSelect = false;
            taskList.ShowItemToolTips = true;
            taskList.ContextMenuStrip = menu;
            taskList.Columns.Add("", 22);
            taskList.Columns.Add("时间", 88);
            taskList.Columns.Add("完成", 24);
            taskList.Columns.Add("任务", 200);
            // The task column gets the client width minus 140, but never less than 80. Example:
            // 400 gives 260, and 200 gives 80.
            taskList.Resize += delegate { taskList.Columns[3].Width = Math.Max(80, taskList.ClientSize.Width - 140); };
            taskList.DoubleClick += delegate { EditSelected(); };
            // 先加填充的列表，再加上下两条，停靠时列表才占剩下的空间
            timetablePanel.Controls.Add(taskList);
            timetablePanel.Controls.Add(statusLabel);
            timetablePanel.Controls.Add(headerLabel);
        }

        private void BuildMenu()
        {
            editItem = AddItem("编辑任务", delegate { EditSelected(); });
            doneItem = AddItem("完成", async delegate { await ToggleDoneAsync(); });
            deleteItem = AddItem("删除任务", async delegate { await DeleteSelectedAsync(); });
            menu.Items.Add(rowSeparator);
            refreshItem = AddItem("刷新", async delegate { await LoadAsync(); });
            newItem = AddItem("新建任务", async delegate { await NewTaskAsync(); });
            // It has no click handler because it only opens the submenu of intervals built below.
            autoRefreshItem = AddItem("自动刷新", null);
            // 0 means no automatic refresh. Each item's Tag holds its minutes for
            // RefreshChoiceClick. A saved value outside this list leaves no item checked.
            foreach (int minutes in new[] { 0, 1, 3, 5, 10, 30 })
            {
                ToolStripMenuItem choice = new ToolStripMenuItem(minutes == 0 ? "关闭" : minutes + " 分钟");
                choice.Tag = minutes;
                choice.Checked = minutes == settings.RefreshMinutes;
                choice.Click += RefreshChoiceClick;
                autoRefreshItem.DropDownItems.Add(choice);
            }
            topMostItem = AddItem("置顶", delegate { ToggleTopMost(); });
            topMostItem.Checked = settings.TopMost;
            autoStartItem = AddItem("开机启动", delegate { ToggleAutoStart(); });
            menu.Items.Add(new ToolStripSeparator());
            logoutItem = AddItem("退出登录", delegate { SignOut(); });
            // exiting must be set before Close, or OnFormClosing would cancel the close and only
            // hide the window.
            exitItem = AddItem("退出", delegate { exiting = true; Close(); });
            menu.Opening += delegate
            {
                // 任务那几项只在列表里右键选中的任务时出现
                TaskItem row = menu.SourceControl == taskList ? SelectedTask() : null;
                // SourceControl is the list only when the menu opened on it. Opening from the tray
                // or the form background therefore hides the task items and their separator.
                editItem.Visible = doneItem.Visible = deleteItem.Visible = rowSeparator.Visible = row != null;
                doneItem.Checked = row != null && row.Done;
                // These items need a session, so they are disabled while the sign-in panel shows.
                refreshItem.Enabled = newItem.Enabled = logoutItem.Enabled = signedIn;
            };
        }

        /// <summary>
        /// Items are appended in call order, so the menu's order is the order of the AddItem calls
        /// in BuildMenu.
        /// </summary>
        private ToolStripMenuItem AddItem(string text, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        private void ShowLogin(string message)
        {
            // signedIn must be cleared before ApplyTimer, so the timer is stopped rather than
            // restarted.
            signedIn = false;
            ApplyTimer();
            timetablePanel.Visible = false;
            loginPanel.Visible = true;
            nameBox.Text = settings.LastUser;
            passwordBox.Text = "";
            loginMessage.Text = message;
            loginButton.Enabled = true;
            // Enter on the sign-in panel presses 登录. ShowTimetable sets this back to null, so
            // Enter in the list does nothing.
            AcceptButton = loginButton;
        }

        private void ShowTimetable()
        {
            signedIn = true;
            ApplyTimer();
            loginPanel.Visible = false;
            timetablePanel.Visible = true;
            AcceptButton = null;
            RenderTasks();
        }

        // 按本地日期分组：跨天的长任务在每一天各出现一次，其余任务只在 DisplayDate 那天
        private void RenderTasks()
        {
            headerLabel.Text = user == null ? "" : user.Name + "  " + user.LevelName;
            statusLabel.Text = fetchedAt > 0
                ? "更新于 " + DateTimeOffset.FromUnixTimeMilliseconds(fetchedAt).ToLocalTime().ToString("M月d日 HH:mm")
                : "";
            // Keyed by local date, so iterating yields the groups in date order.
            SortedDictionary<DateTime, List<TaskItem>> days = new SortedDictionary<DateTime, List<TaskItem>>();
            foreach (TaskItem t in tasks)
            {
                if (t.IsLong)
                {
                    // Runs once per local date from the start date through the end date inclusive.
                    // A task from the 3rd 22:00 to the 5th 09:00 is added for the 3rd, 4th and
                    // 5th.
                    for (DateTime day = t.LocalStart.Date; day <= t.LocalEnd.Date; day = day.AddDays(1))
                        AddToDay(days, t.CloneFor(day));
                }
                else
                {
                    AddToDay(days, t);
                }
            }
            // Redrawing is suspended while all items are rebuilt, and EndUpdate repaints once.
            taskList.BeginUpdate();
            taskList.Items.Clear();
            taskList.Groups.Clear();
            foreach (KeyValuePair<DateTime, List<TaskItem>> day in days)
            {
                // DayOfWeek counts from Sunday as 0, which indexes this string, so Sunday gives 周日
                // and Monday 周一.
                ListViewGroup group = new ListViewGroup(day.Key.ToString("M月d日") + " 周" + "日一二三四五六"[(int)day.Key.DayOfWeek]);
                group.Tag = day.Key;
                taskList.Groups.Add(group);
                // Within a day, rows run by ascending Start.
                day.Value.Sort(delegate(TaskItem a, TaskItem b) { return a.Start.CompareTo(b.Start); });
                foreach (TaskItem t in day.Value)
                {
                    ListViewItem row = new ListViewItem("●", group);
                    // With this off, ForeColor colours only the first cell, the ● bullet, in the
                    // task's palette colour. The other cells keep the default colour.
                    row.UseItemStyleForSubItems = false;
                    row.ForeColor = Palette[t.ColorIndex];
                    row.SubItems.Add(t.LocalStart.ToString("HH:mm") + "-" + t.LocalEnd.ToString("HH:mm"));
                    row.SubItems.Add(t.Done ? "✓" : "");
                    row.SubItems.Add(t.Name);
                    row.ToolTipText = t.Detail;
                    // The Tag keeps the shown object, which may be a per-day copy. Edits therefore
                    // match it to tasks by Id, never by reference.
                    row.Tag = t;
                    taskList.Items.Add(row);
                }
            }
            taskList.EndUpdate();
        }

        private static void AddToDay(SortedDictionary<DateTime, List<TaskItem>> days, TaskItem t)
        {
            List<TaskItem> list;
            // A day's list is created the first time a task lands on that date.
            if (!days.TryGetValue(t.DisplayDate, out list))
            {
                list = new List<TaskItem>();
                days.Add(t.DisplayDate, list);
            }
            list.Add(t);
        }

        // ---------- 登录和课表 ----------

        private async Task StartAsync()
        {
            // A stored session restores the sid without a password. Otherwise the code falls back
            // to the stored credential.
            api.LoadSession(Store.LoadSession());
            if (api.HasSession)
            {
                // 有 sid 就不问密码：先显示缓存，再从服务器拉
                CacheDoc cache = Store.LoadCache();
                if (cache != null)
                {
                    user = cache.User;
                    tasks = cache.Tasks;
                    fetchedAt = cache.FetchedAt;
                }
                ShowTimetable();
                await LoadAsync();
                return;
            }
            Credential saved = Store.LoadCredential();
            // With no stored credential the sign-in panel stays up, with an empty message.
            if (saved == null) return;
            // Passing true keeps the stored credential saved after a successful sign-in.
            string error = await SignInAsync(saved, true);
            if (error != null)
            {
                // On failure the sign-in panel stays and shows the error.
                loginMessage.Text = error;
                return;
            }
            ShowTimetable();
            await LoadAsync();
        }

        private async void LoginClick(object sender, EventArgs e)
        {
            // The button is disabled while the request runs, so a second click can't start another
            // sign-in.
            loginButton.Enabled = false;
            loginMessage.Text = "正在登录…";
            Credential c = new Credential
            {
                Name = nameBox.Text,
                Password = passwordBox.Text,
                KeepUntil = rememberBox.Checked ? DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds() : 0
            };
            string error = await SignInAsync(c, rememberBox.Checked);
            // The button is re-enabled on both success and failure.
            loginButton.Enabled = true;
            if (error != null)
            {
                loginMessage.Text = error;
                return;
            }
            loginMessage.Text = "";
            ShowTimetable();
            await LoadAsync();
        }

        /// <summary>
        /// Signs in and keeps the account name, the sid and, when remember is set, the credential;
        /// the saved session gets the credential's KeepUntil. Returns null, or the error to show.
        /// </summary>
        private async Task<string> SignInAsync(Credential c, bool remember)
        {
            ApiResult<UserInfo> r = await api.LoginAsync(c.Name, c.Password);
            if (!r.Ok) return r.Error;
            // A successful response without user data keeps the previously known user.
            if (r.Data != null) user = r.Data;
            settings.LastUser = c.Name;
            settings.SetupDone = true;
            Store.SaveSettings(settings);
            if (remember) Store.SaveCredential(c);
            else Store.ClearCredential();
            SessionData session = api.ExportSession();
            // With no session to export, nothing is saved, and the next start will need a
            // credential again.
            if (session != null)
            {
                session.KeepUntil = c.KeepUntil;
                Store.SaveSession(session);
            }
            return null;
        }

        /// <summary>
        /// Makes a call; when the server rejects the sid, drops it, signs in once more with the
        /// stored credential and repeats the call. A result still Unauthorized has already sent
        /// the window back to the sign-in panel.
        /// </summary>
        private async Task<ApiResult<T>> CallAsync<T>(Func<Task<ApiResult<T>>> call)
        {
            ApiResult<T> r = await call();
            if (!r.Unauthorized) return r;
            // The rejected sid is dropped from memory and storage before any retry, so a failed
            // re-sign-in leaves no stale session.
            api.ClearSession();
            Store.ClearSession();
            Credential saved = Store.LoadCredential();
            // error is null only when a stored credential exists and signs in again. Without one,
            // the server's error is kept.
            string error = saved == null ? r.Error : await SignInAsync(saved, true);
            // The call is retried once only. A second Unauthorized is not retried.
            if (error == null) r = await call();
            else r.Error = error;
            if (r.Unauthorized) ShowLogin(r.Error);
            return r;
        }

        private async Task LoadAsync()
        {
            // The method group is passed so CallAsync can repeat the same request after signing in
            // again.
            ApiResult<TimetablePayload> r = await CallAsync(api.GetTimetableAsync);
            if (r.Ok)
            {
                if (r.Data.User != null) user = r.Data.User;
                // tasks is replaced as a whole, never edited in place, so any copy SaveTasksAsync
                // made keeps its own entries.
                tasks = r.Data.Tasks;
                fetchedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The cache written here is what StartAsync shows before the first load of the
                // next start.
                Store.SaveCache(new CacheDoc { User = user, Tasks = tasks, FetchedAt = fetchedAt });
                RenderTasks();
            }
            else if (!r.Unauthorized)
            {
                // 连不上等错误：屏幕上的任务（可能来自缓存）保持不动
                statusLabel.Text = r.Error;
            }
        }

        private void ApplyTimer()
        {
            // Stopping first makes an interval change restart the count, and leaves the timer
            // stopped when signed out or set to off.
            refreshTimer.Stop();
            if (signedIn && settings.RefreshMinutes > 0)
            {
                // Example: 5 minutes gives 300000 ms.
                refreshTimer.Interval = settings.RefreshMinutes * 60000;
                refreshTimer.Start();
            }
        }

        private void SignOut()
        {
            api.ClearSession();
            Store.ClearAll();
            user = null;
            tasks = new List<TaskItem>();
            fetchedAt = 0;
            // Clearing the rows and groups leaves an empty list showing until the next load after
            // signing in.
            taskList.Items.Clear();
            taskList.Groups.Clear();
            ShowLogin("");
        }

        // ---------- 编辑任务 ----------

        private TaskItem SelectedTask()
        {
            // MultiSelect is off, so the first selected item is the only one.
            return taskList.SelectedItems.Count == 0 ? null : taskList.SelectedItems[0].Tag as TaskItem;
        }

        /// <summary>
        /// Applies a change to a copy of the full task list (never the per-day copies on screen),
        /// saves it whole, then shows what the server holds, so a failed save shows nothing unsaved.
        /// </summary>
        private async Task SaveTasksAsync(Action<List<TaskItem>> change)
        {
            // A shallow copy. If the save fails, tasks still holds the last loaded list.
            List<TaskItem> all = new List<TaskItem>(tasks);
            change(all);
            ApiResult<bool> r = await CallAsync(delegate { return api.SaveTimetableAsync(all); });
            // For Unauthorized, CallAsync has already shown the sign-in panel, so there is nothing
            // to reload.
            if (r.Unauthorized) return;
            // The reload happens after success or failure alike, so the screen always matches the
            // server.
            await LoadAsync();
            // The status is set after the reload, so RenderTasks' 更新于 line does not overwrite the
            // save error.
            if (!r.Ok) statusLabel.Text = r.Error;
        }

        private async Task NewTaskAsync()
        {
            TaskItem created = TaskDialog.Ask(this, null);
            // The new task carries a null Id and is appended at the end of the list sent to the
            // server.
            if (created != null) await SaveTasksAsync(delegate(List<TaskItem> all) { all.Add(created); });
        }

        /// <summary>
        /// async void because it runs from DoubleClick and a menu click, which can't await.
        /// </summary>
        private async void EditSelected()
        {
            TaskItem shown = SelectedTask();
            if (shown == null) return;
            TaskItem edited = TaskDialog.Ask(this, shown);
            if (edited == null) return;
            await SaveTasksAsync(delegate(List<TaskItem> all)
            {
                int i = all.FindIndex(t => t.Id == shown.Id);
                // When no entry has that Id, the list is saved unchanged.
                if (i >= 0) all[i] = edited;
            });
        }

        private async Task ToggleDoneAsync()
        {
            TaskItem shown = SelectedTask();
            if (shown == null) return;
            await SaveTasksAsync(delegate(List<TaskItem> all)
            {
                int i = all.FindIndex(t => t.Id == shown.Id);
                if (i < 0) return;
                // The copy shares its TaskItem objects with tasks, so the toggle is applied to
                // what CloneFor returns, which then takes the entry's place. tasks keeps the old
                // flag until the reload.
                TaskItem copy = all[i].CloneFor(all[i].DisplayDate);
                copy.Done = !copy.Done;
                all[i] = copy;
            });
        }

        private async Task DeleteSelectedAsync()
        {
            TaskItem shown = SelectedTask();
            if (shown == null) return;
            // Every entry with that Id is removed, including all days of a long task, since those
            // are one entry in the full list.
            await SaveTasksAsync(delegate(List<TaskItem> all) { all.RemoveAll(t => t.Id == shown.Id); });
        }

        // ---------- 设置 ----------

        private void RefreshChoiceClick(object sender, EventArgs e)
        {
            ToolStripMenuItem chosen = (ToolStripMenuItem)sender;
            // The Tag holds the boxed minutes set in BuildMenu.
            settings.RefreshMinutes = (int)chosen.Tag;
            // Only the clicked interval stays checked.
            foreach (ToolStripMenuItem choice in autoRefreshItem.DropDownItems)
                choice.Checked = choice == chosen;
            Store.SaveSettings(settings);
            // The timer restarts at once with the new interval, or stays stopped for 关闭.
            ApplyTimer();
        }

        private void ToggleTopMost()
        {
            settings.TopMost = !settings.TopMost;
            TopMost = settings.TopMost;
            topMostItem.Checked = settings.TopMost;
            Store.SaveSettings(settings);
        }

        private void ToggleAutoStart()
        {
            settings.StartWithWindows = !settings.StartWithWindows;
            autoStartItem.Checked = settings.StartWithWindows;
            // The registry is updated before the setting is saved, so a failed registry write
            // still leaves the saved choice as picked.
            ApplyAutoStart();
            Store.SaveSettings(settings);
        }

        // 让 HKCU\...\Run 下的 AlriLin 和 StartWithWindows 一致
        private void ApplyAutoStart()
        {
            try
            {
                // CreateSubKey opens the key, or creates it when absent.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted so one that contains spaces still starts. Passing false
                    // to DeleteValue means a missing value raises no error.
                    if (settings.StartWithWindows) key.SetValue("AlriLin", "\"" + Application.ExecutablePath + "\"");
                    else key.DeleteValue("AlriLin", false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called after each move or resize and again on close.
        /// </summary>
        private void SaveBounds()
        {
            settings.Width = Width;
            settings.Height = Height;
            settings.X = Left;
            settings.Y = Top;
            Store.SaveSettings(settings);
        }

        // ---------- 托盘 ----------

        private void SetupTray()
        {
            Icon icon = SystemIcons.Application;
            NativeTray native = null;
            try
            {
                native = new NativeTray(this, icon, "时间表", 1);
                // When Add returns false, tray stays null and the code falls back to NotifyIcon.
                if (native.Add()) tray = native;
            }
            catch
            {
            }
            if (tray != null)
            {
                tray.LeftClick += ToggleShown;
                tray.RightClick += ShowTrayMenu;
                return;
            }
            // 原生托盘不可用（返回 false 或找不到 shell32）时退回 WinForms 的 NotifyIcon
            if (native != null) native.Dispose();
            notifyIcon = new NotifyIcon { Icon = icon, Text = "时间表", Visible = true };
            // A left click shows or hides the window, and a right click opens the same menu used
            // inside the window.
            notifyIcon.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ToggleShown();
                else if (e.Button == MouseButtons.Right) ShowTrayMenu();
            };
        }

        private void ToggleShown()
        {
            if (Visible)
            {
                Hide();
                return;
            }
            Show();
            Activate();
        }

        private void ShowTrayMenu()
        {
            // The menu opens at the pointer. Its SourceControl is not the list, so the task items
            // stay hidden.
            menu.Show(Cursor.Position);
        }

        protected override void WndProc(ref Message m)
        {
            // 资源管理器重启后任务栏重建，托盘图标要重新添加
            if (taskbarCreated != 0 && m.Msg == taskbarCreated && tray != null) tray.ReAdd();
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 点 X 只是藏到托盘；第一次藏起来时提示一下
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                // The close is cancelled, so the form and its state live on while hidden.
                e.Cancel = true;
                Hide();
                if (!settings.TrayTipShown)
                {
                    string title = "时间表还在运行", text = "点托盘里的图标可以再打开它。";
                    if (tray != null) tray.ShowBalloon(title, text);
                    else notifyIcon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
                    // The flag is saved, so the tip appears on the first hide only, across
                    // restarts.
                    settings.TrayTipShown = true;
                    Store.SaveSettings(settings);
                }
                return;
            }
            // Closes other than a user click on X, including the one 退出 starts, go through
            // normally.
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The final bounds are saved before the tray icons and the API client are released.
            SaveBounds();
            refreshTimer.Stop();
            if (tray != null) tray.Dispose();
            if (notifyIcon != null) notifyIcon.Dispose();
            api.Dispose();
            base.OnFormClosed(e);
        }
    }
}
