/*
 * Test helper. Every WinForms call runs on one UI thread with its own message loop, as under
 * Program.Main, so the widget's awaits come back to it; the test thread waits with Until. Paths.Root
 * points at a fresh folder, and the stand-in server's task lists are read and set through
 * BranelinApi itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AlriLin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlriLin.Tests
{
    static class Ui
    {
        private static readonly Control marshal;

        static Ui()
        {
            Environment.SetEnvironmentVariable("ALRILIN_DATA", Path.Combine(Path.GetTempPath(), "alrilin-tests-" + Guid.NewGuid().ToString("N")));
            ManualResetEvent ready = new ManualResetEvent(false);
            Control c = null;
            Thread ui = new Thread(delegate()
            {
                c = new Control();
                c.CreateControl();
                ready.Set();
                Application.Run();
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            marshal = c;
        }

        public static T Run<T>(Func<T> f)
        {
            return (T)marshal.Invoke(f);
        }

        public static void Run(Action a)
        {
            marshal.Invoke(a);
        }

        // For a click that opens a modal dialog and so does not return at once.
        public static void Post(Action a)
        {
            marshal.BeginInvoke(a);
        }

        public static void Until(Func<bool> condition)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < 20000, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>Clears the data folder, as on a first start.</summary>
        public static void Fresh()
        {
            Store.ClearAll();
            File.Delete(Paths.Settings);
        }

        public static WidgetForm Start()
        {
            return Run(delegate { WidgetForm f = new WidgetForm(); f.Show(); return f; });
        }

        public static void SignIn(WidgetForm f, string name, string password, bool remember)
        {
            Run(delegate
            {
                f.nameBox.Text = name;
                f.passwordBox.Text = password;
                f.rememberBox.Checked = remember;
                f.loginButton.PerformClick();
            });
            Until(() => Run(() => f.timetablePanel.Visible && f.statusLabel.Text.StartsWith("更新于")));
        }

        public static void Exit(WidgetForm f)
        {
            Run(() => f.exitItem.PerformClick());
        }

        /// <summary>The rows on screen as "MM-dd name", the day being the row's heading.</summary>
        public static List<string> Rows(WidgetForm f)
        {
            return Run(() => f.taskList.Items.Cast<ListViewItem>()
                .Select(i => ((DateTime)i.Group.Tag).ToString("MM-dd") + " " + ((TaskItem)i.Tag).Name).ToList());
        }

        public static void Select(WidgetForm f, string name)
        {
            Run(() => f.taskList.Items.Cast<ListViewItem>().First(i => ((TaskItem)i.Tag).Name == name).Selected = true);
        }

        /// <summary>What the stand-in server stores for alice, after storing put there when given.</summary>
        public static List<TaskItem> Server(TaskItem[] put = null)
        {
            using (BranelinApi api = new BranelinApi())
            {
                Assert.True(api.LoginAsync("alice", "alice123").Result.Ok);
                if (put != null) Assert.True(api.SaveTimetableAsync(put).Result.Ok);
                return api.GetTimetableAsync().Result.Data.Tasks;
            }
        }

        public static TaskItem Task(string name, DateTime start, DateTime end)
        {
            return new TaskItem
            {
                Name = name, Start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                End = new DateTimeOffset(end).ToUnixTimeMilliseconds(), ColorIndex = 1
            };
        }
    }
}
