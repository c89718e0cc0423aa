/*
 * Shows a Windows notification-area icon for the local node on a dedicated thread. RunAsync checks
 * the loopback origin and starts Run, which registers a hidden window; that window's Procedure
 * handles tray clicks, a 500 ms polling timer, shell restarts and shutdown. The icon follows the
 * TrayState that readState returns. A left click or the menu's open item launches a browser app
 * window on the origin, with a fresh bootstrap token in the URL fragment. Cancellation and the
 * Exit item both post a close message, which ends the message loop so the finally block removes
 * the icon, timer, window and class.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
internal static class LocalTrayShell
{
    /// <summary>
    /// CloseMessage is posted both by the Exit item and by the cancellation callback, so both
    /// routes shut down through the same branch of Procedure. TrayMessage is the callback id the
    /// shell sends with icon mouse events.
    /// </summary>
    private const uint CloseMessage = 0x0010, DestroyMessage = 0x0002, TimerMessage = 0x0113;
    private const uint LeftButtonUp = 0x0202, RightButtonUp = 0x0205, TrayMessage = 0x8001;
    private const uint NotifyAdd = 0, NotifyModify = 1, NotifyDelete = 2;
    /// <summary>
    /// Menu ids are what TrackPopupMenu returns for a choice, and it returns zero when nothing is
    /// picked, so the ids start at 1.
    /// </summary>
    private const uint MenuOpen = 1, MenuToggle = 2, MenuSite = 3, MenuExit = 4, TrayId = 1;

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint GetModuleHandleW(string? moduleName);
    [DllImport("kernel32.dll", ExactSpelling = true)] private static extern uint GetConsoleProcessList(
        [Out] uint[] processIds,
        uint count);
    [DllImport("kernel32.dll", ExactSpelling = true)] private static extern bool FreeConsole();
    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern ushort RegisterClassW(ref WindowClass kind);
    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern bool UnregisterClassW(string kind, nint instance);
    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessageW(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern nint CreateWindowExW(uint extendedStyle, string kind, string title, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint creationParameter);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern nint DefWindowProcW(nint window, uint message, nuint wparam, nint lparam);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool PostMessageW(nint window, uint message, nuint wparam, nint lparam);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern void PostQuitMessage(int exitCode);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern int GetMessageW(out Message message, nint window, uint min, uint max);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern nint DispatchMessageW(ref Message message);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern nuint SetTimer(nint window, nuint id, uint milliseconds, nint callback);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool KillTimer(nint window, nuint id);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern nint LoadIconW(nint instance, nint name);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern bool Shell_NotifyIconW(uint operation, ref Notification data);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern bool AppendMenuW(nint menu, uint flags, nuint choice, string? label);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern uint TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint window, nint rectangle);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool EndMenu();

    /// <summary>
    /// Paused is the starting shown state, and Notify also uses it for any value it does not match.
    /// </summary>
    internal enum TrayState { Paused, Online, Pending }
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint WndProc(nint window, uint message, nuint wparam, nint lparam);
    /// <summary>
    /// Sequential layout mirrors the native window-class record; only Name, Instance and Procedure
    /// are set, and the rest stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        internal uint Style;
        internal nint Procedure;
        internal int ClassExtra, WindowExtra;
        internal nint Instance, Icon, Cursor, Background;
        internal string? MenuName;
        internal string Name;
    }
    /// <summary>
    /// The strings are marshalled inline at fixed sizes, so Size must come from Marshal.SizeOf of
    /// this layout, as Notify does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Notification
    {
        internal uint Size;
        internal nint Window;
        internal uint Id, Flags, Callback;
        internal nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string Tip;
        internal uint State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string Info;
        internal uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] internal string InfoTitle;
        internal uint InfoFlags;
        internal Guid Identifier;
        internal nint BalloonIcon;
    }
    private struct Message
    {
        internal nint Window;
        internal uint Kind;
        internal nuint WParam;
        internal nint LParam;
        internal uint Time;
        internal Point Cursor;
        internal uint Private;
    }
    private struct Point
    {
        internal int X, Y;
    }

    /// <summary>
    /// An invalid origin throws here, synchronously, before any thread starts; every later failure
    /// surfaces through the returned Task.
    /// </summary>
    internal static Task RunAsync(string ownerOrigin, Func<string> issueBootstrap, Func<TrayState> readState, Action toggleMaster, bool selfCheck, bool isolated, CancellationToken stop)
    {
        if (!Uri.TryCreate(ownerOrigin, UriKind.Absolute, out var owner) || owner.Scheme != Uri.UriSchemeHttp || owner.Host != "127.0.0.1" || owner.Port is < 1 or > 65535 ||
            owner.UserInfo.Length != 0 || owner.AbsolutePath != "/" || owner.Query.Length != 0 || owner.Fragment.Length != 0)
            throw Fault("local_tray_origin_invalid");
        // Continuations run asynchronously, so code awaiting this task never runs on the tray
        // thread, which is stuck in the message loop.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The hidden window and its message loop belong to the thread that creates them, so Run
        // needs a thread of its own. The thread is a background thread, so it does not keep the
        // process alive.
        var thread = new Thread(() =>
        {
            try { Run(owner, issueBootstrap, readState, toggleMaster, selfCheck, isolated, stop); done.TrySetResult(); }
            catch (Exception error) { done.TrySetException(error); }
        }) { IsBackground = true, Name = "PELNORO local tray" };
        thread.Start();
        return done.Task;
    }

    private static void Run(Uri owner, Func<string> issueBootstrap, Func<TrayState> readState, Action toggleMaster, bool selfCheck, bool isolated, CancellationToken stop)
    {
        if (stop.IsCancellationRequested) return;
        var instance = GetModuleHandleW(null);
        // The shell broadcasts this registered message when the taskbar is recreated; Procedure
        // re-adds the icon when it arrives.
        var restartMessage = RegisterWindowMessageW("TaskbarCreated");
        if (instance == nint.Zero || restartMessage == 0) throw Fault("local_tray_unavailable");
        // A GUID suffix keeps the class name unique, so repeated runs or several processes never
        // collide on registration.
        var name = "PelnoRo.Local.Tray." + Guid.NewGuid().ToString("N");
        nint window = 0;
        var registered = false;
        var ending = false;
        var shown = TrayState.Paused;
        // If readState throws an expected error, the last shown state is kept, so a failing reader
        // never changes the icon.
        TrayState CurrentState()
        {
            try { return readState(); }
            catch (Exception error) when (ExpectedCallbackError(error)) { return shown; }
        }
        // registered and shown change only after the shell accepts the call. A failed call throws,
        // leaving the old values so a later timer tick can retry.
        void ApplyShown(uint operation, TrayState state)
        {
            if (!Notify(window, operation, state)) throw Fault("local_tray_notification_failed");
            registered = true;
            shown = state;
        }
        // Procedure runs on the tray thread for every dispatched message and shares the locals
        // window, registered, shown and ending with Run.
        nint Procedure(nint handle, uint message, nuint wparam, nint lparam)
        {
            try
            {
                // EndMenu dismisses a menu that may be open inside ShowMenu. The posted quit then
                // makes GetMessageW return 0 and the loop end.
                if (message == CloseMessage)
                {
                    ending = true;
                    EndMenu();
                    PostQuitMessage(0);
                    return 0;
                }
                if (message == DestroyMessage) return 0;
                // During the self-check, and once shutdown has begun, tray, timer and restart
                // messages get only default handling.
                if (selfCheck || ending) return DefWindowProcW(handle, message, wparam, lparam);
                // registered is cleared first, so if the re-add fails the next timer tick retries
                // NotifyAdd instead of sending a modify.
                if (message == restartMessage)
                {
                    registered = false;
                    ApplyShown(NotifyAdd, CurrentState());
                    return 0;
                }
                // Every 500 ms the state is polled. An unregistered icon is added, and a
                // registered one is modified only when the state differs from shown.
                if (message == TimerMessage)
                {
                    var desired = CurrentState();
                    if (!registered) ApplyShown(NotifyAdd, desired);
                    else if (desired != shown) ApplyShown(NotifyModify, desired);
                    return 0;
                }
                // With this notification version, lparam carries the mouse message itself, which
                // is compared directly against the button-up codes.
                if (message == TrayMessage && (int)wparam == (int)TrayId)
                {
                    if (lparam == LeftButtonUp) OpenStatus(owner, issueBootstrap);
                    else if (lparam == RightButtonUp)
                    {
                        // ShowMenu blocks in a modal menu loop, during which a close message can
                        // arrive. In that case ending is true and the selection is ignored.
                        var selected = ShowMenu(handle, isolated);
                        if (ending) return 0;
                        if (selected == MenuOpen) OpenStatus(owner, issueBootstrap);
                        else if (selected == MenuToggle) toggleMaster();
                        else if (selected == MenuSite && !isolated) OpenSite();
                        else if (selected == MenuExit) PostMessageW(handle, CloseMessage, 0, 0);
                    }
                    return 0;
                }
            }
            catch (Exception error) when (ExpectedCallbackError(error))
            {
                return 0;
            }
            return DefWindowProcW(handle, message, wparam, lparam);
        }
        // The delegate must stay reachable while native code holds its function pointer;
        // GC.KeepAlive in the finally block keeps it alive through the whole loop.
        var callback = new WndProc(Procedure);
        var kind = new WindowClass
        {
            Name = name,
            Instance = instance,
            Procedure = Marshal.GetFunctionPointerForDelegate(callback)
        };
        if (RegisterClassW(ref kind) == 0) throw Fault("local_tray_window_registration_failed");
        try
        {
            // A zero-size window that is never shown; it exists only to receive tray, timer and
            // close messages.
            window = CreateWindowExW(0x80, name, "PELNORO", 0x80000000, 0, 0, 0, 0, 0, 0, instance, 0);
            if (window == 0) throw Fault("local_tray_window_failed");
            // Cancellation may fire on any thread, so it only posts a close message. The
            // registration is disposed when the try block exits, before the window is destroyed.
            using var stopRegistration = stop.Register(() => PostMessageW(window, CloseMessage, 0, 0));
            // The self-check adds the icon, cycles it through all three states and deletes it,
            // without entering the message loop. Clearing registered stops the finally block from
            // deleting it a second time.
            if (selfCheck)
            {
                ApplyShown(NotifyAdd, TrayState.Paused);
                ApplyShown(NotifyModify, TrayState.Paused);
                ApplyShown(NotifyModify, TrayState.Online);
                ApplyShown(NotifyModify, TrayState.Pending);
                if (!Notify(window, NotifyDelete, shown)) throw Fault("local_tray_notification_delete_failed");
                registered = false;
                return;
            }
            ApplyShown(NotifyAdd, CurrentState());
            if (SetTimer(window, 1, 500, 0) == 0) throw Fault("local_tray_timer_failed");
            // Frees the console only after the icon and timer are in place, so a setup failure
            // still happens with the console attached.
            DetachOwnedConsole();
            int result;
            // GetMessageW returns a positive value for each message, 0 after PostQuitMessage, and
            // -1 on failure, which is reported below.
            while ((result = GetMessageW(out var message, 0, 0, 0)) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessageW(ref message);
            }
            if (result < 0) throw Fault("local_tray_message_loop_failed");
        }
        finally
        {
            // The icon is deleted only if it was registered; the timer and window go whenever the
            // window exists, and the class is always unregistered.
            if (window != 0)
            {
                if (registered) Notify(window, NotifyDelete, shown);
                KillTimer(window, 1);
                DestroyWindow(window);
            }
            UnregisterClassW(name, instance);
            GC.KeepAlive(callback);
        }
    }

    private static bool Notify(nint window, uint operation, TrayState state)
    {
        // LoadIconW with a null instance loads stock system icons by numeric id. Each state gets a
        // different icon and tooltip.
        var (icon, tip) = state switch
        {
            TrayState.Online => (32516, "PELNORO · 在线"),
            TrayState.Pending => (32515, "PELNORO · 有能力待审批"),
            _ => (32512, "PELNORO · 暂停")
        };
        var data = new Notification
        {
            Size = (uint)Marshal.SizeOf<Notification>(),
            Window = window,
            Id = TrayId,
            Flags = 0x00000001 | 0x00000002 | 0x00000004,
            Callback = TrayMessage,
            Icon = LoadIconW(0, icon),
            Tip = tip,
            Info = "",
            InfoTitle = ""
        };
        // Add and modify fail early if the icon did not load, while delete proceeds without an
        // icon.
        return (operation == NotifyDelete || data.Icon != 0) && Shell_NotifyIconW(operation, ref data);
    }

    private static uint ShowMenu(nint window, bool isolated)
    {
        var menu = CreatePopupMenu();
        if (menu == 0) throw Fault("local_tray_menu_failed");
        try
        {
            // In isolated mode, the site item gets flags that disable it, and Procedure also
            // ignores MenuSite. The null-label entry is a separator.
            if (!AppendMenuW(menu, 0, MenuOpen, "打开状态器") || !AppendMenuW(menu, 0, MenuToggle, "切换对外开放") ||
                !AppendMenuW(menu, isolated ? 3u : 0, MenuSite, "打开 pelnoro.com") ||
                !AppendMenuW(menu, 0x800, 0, null) || !AppendMenuW(menu, 0, MenuExit, "退出") ||
                !GetCursorPos(out var point)) throw Fault("local_tray_menu_failed");
            // Bringing the owner window to the foreground lets the menu close when the user clicks
            // elsewhere.
            SetForegroundWindow(window);
            // These flags make TrackPopupMenu return the chosen id instead of posting a command
            // message, so the choice is handled right here; 0 means dismissed.
            var selected = TrackPopupMenu(menu, 0x0100 | 0x0002 | 0x0080, point.X, point.Y, 0, window, 0);
            // Posting an empty message after the menu closes ensures it does not reappear or
            // swallow the next click.
            PostMessageW(window, 0, 0, 0);
            return selected;
        }
        finally { DestroyMenu(menu); }
    }

    private static void OpenStatus(Uri owner, Func<string> issueBootstrap)
    {
        var browser = InstalledBrowser();
        if (browser is null) throw Fault("local_tray_browser_unavailable");
        var bootstrap = issueBootstrap();
        // The token must be exactly 43 characters of letters, digits, '-' and '_', which is the
        // length of unpadded base64url for 32 bytes.
        if (bootstrap?.Length != 43 || bootstrap.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw Fault("local_tray_bootstrap_invalid");
        var address = new UriBuilder(owner) { Fragment = bootstrap }.Uri.AbsoluteUri;
        // The browser executable runs directly with Chromium app-window arguments rather than
        // through the shell.
        var start = new ProcessStartInfo(browser) { UseShellExecute = false };
        start.ArgumentList.Add($"--app={address}");
        start.ArgumentList.Add("--window-size=380,540");
        // The Process handle is disposed at once; the browser keeps running on its own.
        using var _ = Process.Start(start);
    }

    /// <summary>
    /// The search order is Program Files, then Program Files (x86), and within each Chrome before
    /// Edge; the first existing file wins.
    /// </summary>
    private static string? InstalledBrowser()
    {
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var root = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(root)) continue;
            foreach (var relative in new[] { @"Google\Chrome\Application\chrome.exe", @"Microsoft\Edge\Application\msedge.exe" })
            {
                var path = Path.Combine(root, relative);
                if (File.Exists(path)) return path;
            }
        }
        return null;
    }

    private static void OpenSite()
    {
        using var _ = Process.Start(new ProcessStartInfo("https://pelnoro.com") { UseShellExecute = true });
    }

    /// <summary>
    /// Two slots are enough: a count of exactly 1 means only this process uses the console, so
    /// freeing it lets that console close. A shared console, such as the terminal that started the
    /// node, is left attached.
    /// </summary>
    private static void DetachOwnedConsole()
    {
        var processIds = new uint[2];
        var count = GetConsoleProcessList(processIds, (uint)processIds.Length);
        if (count == 1 && (int)processIds[0] == Environment.ProcessId) FreeConsole();
    }

    /// <summary>
    /// Exceptions of these types thrown inside callbacks are swallowed, or replaced by the last
    /// shown state; any other type is not caught here.
    /// </summary>
    private static bool ExpectedCallbackError(Exception error) => error is
        NodeFault or Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException;

    private static NodeFault Fault(string code) => new(503, code, "PELNORO 本机托盘或状态器暂不可用。", false, "修正请求后再试。", null);
}
