/*
 * Runs the real WidgetForm under Xvfb against the stand-in server (stubs/branelin_server.py), one
 * test a job: signing in, staying signed in, editing tasks, and the tray and start-up settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlriLin;
using Microsoft.Win32;
using Xunit;

namespace AlriLin.Tests
{
    public class WidgetTests
    {
        /// <summary>
        /// Day is midnight three days from today, so hour offsets from it give predictable "MM-dd "
        /// row prefixes. Being static, it is computed once for the class, not once per test.
        /// </summary>
        private static readonly DateTime Day = DateTime.Today.AddDays(3);

        /// <summary>
        /// xUnit builds a new instance for every fact, so this constructor runs before each test.
        /// </summary>
        public WidgetTests()
        {
            Ui.Fresh();
        }

        [Fact]
        public void SignInShowsEachTaskUnderItsDays()
        {
            // The first task runs from 20:00 on Day to 21:00 the next day, so it should appear
            // under both days. The second sits between 09:00 and 10:00 on Day.
            Ui.Server(new[]
            {
                Ui.Task("春游", Day.AddHours(20), Day.AddDays(1).AddHours(21)),
                Ui.Task("数学作业", Day.AddHours(9), Day.AddHours(10))
            });
            WidgetForm f = Ui.Start();
            Ui.SignIn(f, "alice", "alice123", false);

            string d0 = Day.ToString("MM-dd "), d1 = Day.AddDays(1).ToString("MM-dd ");
            // Within Day, the 09:00 task comes before the 20:00 one, and the two-day task shows
            // once for each day it touches.
            Assert.Equal(new[] { d0 + "数学作业", d0 + "春游", d1 + "春游" }, Ui.Rows(f));
            Assert.StartsWith("alice", Ui.Run(() => f.headerLabel.Text));
            // Signing in with the last argument false still records LastUser, but no credential
            // may be stored.
            Assert.Equal("alice", Store.LoadSettings().LastUser);
            Assert.Null(Store.LoadCredential());
            Ui.Exit(f);
        }

        [Fact]
        public void WrongPasswordShowsTheErrorAndKeepsThePanel()
        {
            WidgetForm f = Ui.Start();
            Ui.Run(delegate { f.nameBox.Text = "alice"; f.passwordBox.Text = "nope"; f.loginButton.PerformClick(); });
            // The error text is only final once the attempt has finished, and the test takes the
            // login button becoming enabled again as that point.
            Ui.Until(() => Ui.Run(() => f.loginButton.Enabled));
            Assert.Equal("账号或密码不对", Ui.Run(() => f.loginMessage.Text));
            Assert.True(Ui.Run(() => f.loginPanel.Visible));
            // A failed attempt must not leave a session behind.
            Assert.Null(Store.LoadSession());
            Ui.Exit(f);
        }

        [Fact]
        public void SavedSessionShowsTheCacheAtOnceThenTheServer()
        {
            Ui.Server(new[] { Ui.Task("服务器任务", Day.AddHours(8), Day.AddHours(9)) });
            WidgetForm f = Ui.Start();
            Ui.SignIn(f, "alice", "alice123", false);
            Ui.Exit(f);
            // The cache is overwritten with a different task, so the next start can tell cached
            // rows from server rows.
            Store.SaveCache(new CacheDoc { Tasks = new[] { Ui.Task("缓存任务", Day.AddHours(7), Day.AddHours(8)) }.ToList() });

            f = Ui.Start();
            // This is checked straight after start-up with no waiting, so cached rows must be on
            // screen at once. The hidden login panel shows the saved session was used.
            Assert.Equal(new[] { Day.ToString("MM-dd ") + "缓存任务" }, Ui.Rows(f));
            Assert.False(Ui.Run(() => f.loginPanel.Visible));
            // The server's task replaces or joins the cached one later, so this is polled rather
            // than asserted.
            Ui.Until(() => Ui.Rows(f).Contains(Day.ToString("MM-dd ") + "服务器任务"));
            Ui.Exit(f);
        }

        [Fact]
        public void RejectedSidSignsInAgainWithTheStoredCredentialOrAsksForThePassword()
        {
            // A day ahead in Unix milliseconds, so neither the session nor the credential expires
            // during the test.
            long later = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds();
            Ui.Server(new[] { Ui.Task("服务器任务", Day.AddHours(8), Day.AddHours(9)) });
            Store.SaveCredential(new Credential { Name = "alice", Password = "alice123", KeepUntil = later });
            Store.SaveSession(new SessionData { Sid = "stale", Expires = later });
            WidgetForm f = Ui.Start();
            // One row only appears after a successful fetch. The assertion after it requires the
            // saved session to carry a new sid obtained with the stored credential.
            Ui.Until(() => Ui.Rows(f).Count == 1);
            Assert.NotEqual("stale", Store.LoadSession().Sid);
            Ui.Exit(f);

            // Without a credential, the same rejected sid must bring back the login panel with the
            // expiry message and remove the stored session.
            Store.ClearCredential();
            Store.SaveSession(new SessionData { Sid = "stale", Expires = later });
            f = Ui.Start();
            Ui.Until(() => Ui.Run(() => f.loginPanel.Visible));
            Assert.Equal("登录已过期，请重新登录", Ui.Run(() => f.loginMessage.Text));
            Assert.Null(Store.LoadSession());
            Ui.Exit(f);
        }

        [Fact]
        public void SignOutLeavesNoSecretsButKeepsLastUser()
        {
            Ui.Server(new[] { Ui.Task("服务器任务", Day.AddHours(8), Day.AddHours(9)) });
            WidgetForm f = Ui.Start();
            // Passing true keeps the sign-in, so credential, session and cache files must all
            // exist and share one KeepUntil.
            Ui.SignIn(f, "alice", "alice123", true);
            Assert.True(File.Exists(Paths.Credential) && File.Exists(Paths.Session) && File.Exists(Paths.Cache));
            Assert.Equal(Store.LoadCredential().KeepUntil, Store.LoadSession().KeepUntil);

            // Signing out deletes all three files and empties the list, yet LastUser stays in
            // settings and is put back in the name box.
            Ui.Run(() => f.logoutItem.PerformClick());
            Assert.False(File.Exists(Paths.Credential) || File.Exists(Paths.Session) || File.Exists(Paths.Cache));
            Assert.Equal("alice", Store.LoadSettings().LastUser);
            Assert.Equal("alice", Ui.Run(() => f.nameBox.Text));
            Assert.Empty(Ui.Rows(f));
            Ui.Exit(f);
        }

        [Fact]
        public void CachedTaskKeepsItsDayOutsideUtc()
        {
            string tz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
            // TimeZoneInfo caches the local zone, so it must be cleared for the changed TZ to take
            // effect.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // In a UTC+8 zone, local midnight is 16:00 UTC on the previous day. A round trip
                // that loses the offset would move DisplayDate back one day.
                DateTime midnight = new DateTime(2025, 12, 17);
                Store.SaveCache(new CacheDoc { Tasks = new[] { Ui.Task("早课", midnight, midnight.AddHours(1)) }.ToList() });
                Assert.Equal(midnight, Store.LoadCache().Tasks[0].DisplayDate);
            }
            finally
            {
                // The original TZ is restored even when the assertion fails, so later tests do not
                // run in this zone.
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void StoredSignInExpiresByKeepUntilFirstThenExpires()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), day = 86400000L;
            // Expires is in the past but KeepUntil is in the future, and the session still loads,
            // so a set KeepUntil decides.
            Store.SaveSession(new SessionData { Sid = "a", Expires = now - day, KeepUntil = now + day });
            Assert.Equal("a", Store.LoadSession().Sid);
            // A KeepUntil only 30 seconds away already counts as expired, even with Expires a day
            // ahead. Loading therefore applies a margin of more than 30 seconds.
            Store.SaveSession(new SessionData { Sid = "a", Expires = now + day, KeepUntil = now + 30000 });
            Assert.Null(Store.LoadSession());
            // Without KeepUntil, the same 30-second margin applies to Expires.
            Store.SaveSession(new SessionData { Sid = "a", Expires = now + 30000 });
            Assert.Null(Store.LoadSession());
            Store.SaveCredential(new Credential { Name = "alice", Password = "alice123", KeepUntil = now + 30000 });
            Assert.Null(Store.LoadCredential());
            // A credential whose KeepUntil is left at its default still loads.
            Store.SaveCredential(new Credential { Name = "alice", Password = "alice123" });
            Assert.Equal("alice", Store.LoadCredential().Name);
        }

        [Fact]
        public void TasksAreAddedEditedMarkedDoneAndDeletedOnTheServer()
        {
            Ui.Server(new TaskItem[0]);
            WidgetForm f = Ui.Start();
            Ui.SignIn(f, "alice", "alice123", false);

            // The click goes through Post rather than Run. FillDialog then waits for the dialog to
            // appear among the open forms.
            Ui.Post(() => f.newItem.PerformClick());
            FillDialog(d =>
            {
                d.nameBox.Text = "读书";
                d.startPicker.Value = Day.AddHours(8);
                d.endPicker.Value = Day.AddHours(9);
                // Checking the fourth colour button must arrive on the server as ColorIndex 3.
                d.colorButtons[3].Checked = true;
            });
            Ui.Until(() => Ui.Rows(f).Count == 1);
            TaskItem added = Ui.Server().Single();
            Assert.Equal("读书", added.Name);
            Assert.Equal(3, added.ColorIndex);
            Assert.Equal(Day.AddHours(8), added.LocalStart);
            Assert.False(string.IsNullOrEmpty(added.Id));

            Ui.Select(f, "读书");
            Ui.Post(() => f.editItem.PerformClick());
            FillDialog(d => d.nameBox.Text = "读完第一章");
            Ui.Until(() => Ui.Rows(f).Single().EndsWith("读完第一章"));
            // Editing must update the same server task, not create a new one with a new Id.
            Assert.Equal(added.Id, Ui.Server().Single().Id);

            Ui.Select(f, "读完第一章");
            Ui.Run(() => f.doneItem.PerformClick());
            Ui.Until(() => Ui.Server().Single().Done);

            Ui.Select(f, "读完第一章");
            Ui.Run(() => f.deleteItem.PerformClick());
            Ui.Until(() => Ui.Server().Count == 0 && Ui.Rows(f).Count == 0);
            Ui.Exit(f);
        }

        /// <summary>
        /// Waits until a TaskDialog is open, then fills the first one and presses OK inside a
        /// single Run call, so the dialog is still open while it is filled.
        /// </summary>
        private static void FillDialog(Action<TaskDialog> fill)
        {
            Ui.Until(() => Ui.Run(() => Application.OpenForms.OfType<TaskDialog>().Any()));
            Ui.Run(delegate
            {
                TaskDialog d = Application.OpenForms.OfType<TaskDialog>().First();
                fill(d);
                d.okButton.PerformClick();
            });
        }

        [Fact]
        public void AutoStartIsOnOnceByDefaultAndTheMenuTogglesAreSaved()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // CreateSubKey opens the key, or creates it if absent, so reading the value never
            // fails on a missing key. An absent value reads as null.
            Func<object> value = () => Registry.CurrentUser.CreateSubKey(run).GetValue("AlriLin");
            WidgetForm f = Ui.Start();
            // On first start, auto-start is on by default and the Run value is the quoted
            // executable path.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", value());
            Assert.True(Store.LoadSettings().StartWithWindows);

            Ui.Run(() => f.autoStartItem.PerformClick());
            Assert.Null(value());
            Ui.Run(() => f.topMostItem.PerformClick());
            Assert.True(Ui.Run(() => f.TopMost));
            Ui.Exit(f);

            // After restarting, the Run value must stay absent. The default applies only once, and
            // both toggles come back from the saved settings.
            f = Ui.Start();
            Assert.Null(value());
            AppSettings s = Store.LoadSettings();
            Assert.False(s.StartWithWindows);
            Assert.True(s.TopMost);
            Ui.Exit(f);
        }

        [Fact]
        public void ClosingHidesToTheTrayAndTipsOnlyOnce()
        {
            WidgetForm f = Ui.Start();
            int tips = 0;
            Ui.Run(() => f.notifyIcon.BalloonTipShown += delegate { tips++; });
            Ui.Run(() => f.Close());
            // Closing must hide the form, not dispose it.
            Assert.False(Ui.Run(() => f.Visible || f.IsDisposed));
            Ui.Until(() => tips == 1);
            Assert.True(Store.LoadSettings().TrayTipShown);

            Ui.Run(delegate { f.Show(); f.Close(); });
            Assert.False(Ui.Run(() => f.Visible));
            // DoEvents flushes pending messages, so a late second balloon would be counted before
            // the final check.
            Ui.Run(() => Application.DoEvents());
            Assert.Equal(1, tips);
            Ui.Exit(f);
        }
    }
}
