/*
 * Places an icon in the Windows notification area through the native Shell_NotifyIcon call and
 * turns its mouse callbacks into LeftClick and RightClick events. A hidden TraySink window
 * supplies the window handle that the shell posts WM_TRAYICON to. Its window procedure hands
 * lParam to HandleMessage, which picks the event from the low word. One NOTIFYICONDATA value is
 * built in the constructor and reused by Add, ReAdd, Remove and ShowBalloon, so fields set by one
 * call carry into the next. Add must succeed before ShowBalloon does anything, and Dispose removes
 * the icon before destroying the sink window.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlriLin
{
    // v1.7.0 - 系统托盘（Shell_NotifyIcon）。
    // WinForms 的 NotifyIcon 把左键绑成“弹菜单”、右键单独触发；本类直接用原生 Shell_NotifyIcon
    // 并把回调（LBUTTONUP/RBUTTONUP）都转交出来，由调用方自己决定左键/右键各自做什么。
    // 回调挂在一个"消息汇"Form 的窗口过程上，因为 Shell_NotifyIcon 需要一个窗口句柄来收回调。
    internal sealed class NativeTray : IDisposable
    {
        // ---- Shell_NotifyIcon 消息/结构 常量 ----
        private const uint NIM_ADD = 0x00000000;
        private const uint NIM_MODIFY = 0x00000001;
        private const uint NIM_DELETE = 0x00000002;
        private const uint NIM_SETVERSION = 0x00000004;

        private const uint NIF_MESSAGE = 0x00000001;
        private const uint NIF_ICON = 0x00000002;
        private const uint NIF_TIP = 0x00000004;
        private const uint NIF_INFO = 0x00000010;
        private const uint NIF_SHOWTIP = 0x00000080;   // v4 才用，被系统忽略过也无妨

        private const uint NIIF_INFO = 0x00000001;

        private const uint NOTIFYICON_VERSION_4 = 4;

        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONUP = 0x0205;

        // Shell_NotifyIcon 回调消息（自定义窗口消息号，转交给消息汇窗口）。
        public const int WM_TRAYICON = 0x8201; // WM_APP + 0x201

        /// <summary>
        /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error when
        /// this returns false.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpData);

        // NOTIFYICONDATA（x86 下注意字段偏移：下面按 Vista+ / v4 的常见布局写，足够稳定）。
        // cbSize 由 Marshal.SizeOf(typeof(NOTIFYICONDATA)) 给出。
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            /// <summary>
            /// The shell reads this size to decide which struct layout it was given, so it must
            /// match the marshalled size of this exact field list.
            /// </summary>
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public uint uTimeoutOrVersion; // NOTIFYICONDATA_V3 的 union；也是 NOTIFYICON_VERSION_4 放的位置
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        private readonly Form _owner;            // 主窗口（仅当真承载物；本类自身是消息汇）
        private readonly Icon _icon;
        private readonly uint _id;
        private readonly TraySink _sink;

        /// <summary>
        /// Shared by every Shell_NotifyIcon call; the shell identifies the icon by the hWnd and uID
        /// pair kept here.
        /// </summary>
        private NOTIFYICONDATA _data;
        /// <summary>
        /// Guards NIM_DELETE and ShowBalloon so they only act on an icon the shell accepted.
        /// </summary>
        private bool _added;

        /// <summary>左键单击/双击后触发（调用方决定是弹菜单、呼出日记还是隐藏）。</summary>
        public event Action LeftClick;
        /// <summary>右键单击后触发。</summary>
        public event Action RightClick;

        public NativeTray(Form owner, Icon icon, string tip, uint id)
        {
            _owner = owner;
            _icon = icon;
            _id = id;
            _sink = new TraySink();
            _sink.Message += HandleMessage;

            _data = new NOTIFYICONDATA();
            _data.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
            // Valid at once, because the TraySink constructor has already forced its window handle
            // to exist.
            _data.hWnd = _sink.Handle;
            _data.uID = id;
            _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
            _data.uCallbackMessage = (uint)WM_TRAYICON;
            _data.hIcon = icon == null ? IntPtr.Zero : icon.Handle;
            // A null tip falls back to a default text.
            _data.szTip = tip ?? "时间表";
            _data.guidItem = Guid.Empty;
        }

        public bool IsAdded { get { return _added; } }

        /// <summary>添加图标。返回是否成功（失败时调用方应回退到 WinForms NotifyIcon）。</summary>
        public bool Add()
        {
            _data.hWnd = _sink.Handle;
            // 重新 Add 前先把图标/句柄同步一遍，避免 explorer.exe 重启后句柄变"陈旧"。
            _data.hIcon = _icon == null ? IntPtr.Zero : _icon.Handle;

            bool ok = Shell_NotifyIcon(NIM_ADD, ref _data);
            if (ok)
            {
                _added = true;
                // 尝试切到 v4 协议，让左键/右键回调语义更现代（失败也继续以 v3/自动降级模式运行）。
                var v4 = _data;
                v4.uTimeoutOrVersion = NOTIFYICON_VERSION_4;
                Shell_NotifyIcon(NIM_SETVERSION, ref v4);
            }
            return ok;
        }

        /// <summary>先移除再添加（用于 TaskbarCreated 后重建）。</summary>
        public void ReAdd()
        {
            // Deletes only when the shell holds the icon; the result of Add is dropped, so a
            // failed re-add just leaves IsAdded false.
            if (_added)
            {
                Shell_NotifyIcon(NIM_DELETE, ref _data);
                _added = false;
            }
            Add();
        }

        public void Remove()
        {
            if (_added)
            {
                Shell_NotifyIcon(NIM_DELETE, ref _data);
            }
            // Cleared even when nothing was deleted, so calling Remove twice is harmless.
            _added = false;
        }

        /// <summary>气泡提示（托盘系统气泡，点它本身不触发什么；只在有 NIF_INFO 时生效）。</summary>
        public void ShowBalloon(string title, string text)
        {
            if (!_added) return;
            // NIF_INFO is set only for this one NIM_MODIFY call.
            _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_INFO | NIF_SHOWTIP;
            _data.szInfoTitle = title;
            _data.szInfo = text;
            _data.dwInfoFlags = NIIF_INFO;
            // The same field carries the version for NIM_SETVERSION and the timeout here, which is
            // why Add works on a copy.
            _data.uTimeoutOrVersion = 5000; // 显示毫秒数（v3 语义）
            Shell_NotifyIcon(NIM_MODIFY, ref _data);
            // Dropping NIF_INFO again keeps a later NIM_ADD from ReAdd from showing the balloon a
            // second time. NIF_SHOWTIP stays set from now on.
            _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP;
        }

        /// <summary>由消息汇窗口收到 WM_TRAYICON 后调用，分发左键/右键。</summary>
        public void HandleMessage(IntPtr lParam)
        {
            // The mouse event sits in the low 16 bits. For example, lParam 0x00010202 gives
            // 0x0202, which raises LeftClick.
            int msg = (int)((long)lParam & 0xFFFF);
            // WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203,
            // WM_RBUTTONUP = 0x0205
            if (msg == WM_LBUTTONUP || msg == WM_LBUTTONDBLCLK)
            {
                if (LeftClick != null) LeftClick();
            }
            else if (msg == WM_RBUTTONUP)
            {
                if (RightClick != null) RightClick();
            }
            // WM_CONTEXTMENU 等其它回调静默忽略；右键菜单由调用方在 RightClick 里做。
        }

        public void Dispose()
        {
            Remove();
            // Any exception from disposing the sink window is swallowed, so Dispose does not throw
            // from that step.
            try { _sink.Dispose(); } catch { }
        }

        // ---- 回调汇窗口：一个极小的隐藏窗口，只用来收 WM_TRAYICON ----
        private sealed class TraySink : Form
        {
            public event Action<IntPtr> Message;

            public TraySink()
            {
                ShowInTaskbar = false;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                // Kept off-screen at 1×1 so that it can never appear, even if it were shown.
                Left = -2000; Top = -2000; Width = 1; Height = 1;
                // 强制创建句柄（不显示）。
                var _ = Handle;
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                if (m.Msg == WM_TRAYICON)
                {
                    // Returning without calling base keeps the callback out of default form
                    // processing. Every other message still reaches base.WndProc.
                    if (Message != null) Message(m.LParam);
                    return; // 自认 WndProc 已处理 Shell_NotifyIcon 回调
                }
                base.WndProc(ref m);
            }
        }
    }
}
