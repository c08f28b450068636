using System.Diagnostics;
using System.Runtime.InteropServices;
using Ralrorex.Shared;

namespace Ralrorex.Shell.Native;

/// <summary>
/// One low-level keyboard hook for all of Ralrorex, on its own thread.
///
/// A low-level hook is called on the thread that installed it, for every key the
/// user presses, system wide, and Windows removes it when that thread answers too
/// slowly. So the hook lives on a thread of its own that does nothing else, and
/// the handlers must return quickly.
///
/// Each module can still own its own hotkeys: it subscribes with a handler that
/// is asked about one key press at a time; the handler says whether it used the
/// key (and the key press gets swallowed).
/// </summary>
internal static class KeyboardHookHost
{
    // How often the thread reinstalls the hook as a safety net: if Windows ever did
    // remove it, the feature comes back on its own instead of silently doing nothing.
    private static readonly TimeSpan Reinstall = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Guards the handler list and the thread start; the hook callback never takes it and reads
    /// only the snapshot array.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<Func<HookKey, bool>> Handlers = new();
    /// <summary>
    /// Replaced as a whole on every change, so the callback iterates a stable array without locking
    /// while subscribers come and go.
    /// </summary>
    private static Func<HookKey, bool>[] _snapshot = [];
    private static Thread? _thread;
    private static uint _threadId;
    private static nint _hook;
    private static nint _winEvent;
    /// <summary>
    /// Kept in fields so the delegates handed to native code stay reachable for as long as the
    /// hooks exist; a collected delegate would crash the next callback.
    /// </summary>
    private static LowLevelKeyboardProc? _proc;
    private static WinEventProc? _winEventProc;
    private static bool _slowWarned;
    /// <summary>
    /// Compared without case, so one program reached under differently cased paths is reported
    /// once.
    /// </summary>
    private static readonly HashSet<string> Reported = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True once the hook is installed (it isn't, while nobody's subscribed).</summary>
    public static bool IsInstalled => _hook != 0;

    /// <summary>
    /// Something in the foreground runs as administrator: Windows hides its keys
    /// from every process that isn't elevated too, Ralrorex's keyboard hook included.
    /// Gives the program's file name.
    /// </summary>
    public static event Action<string>? ElevatedForeground;

    /// <summary>
    /// Takes part in the hook: the handler is asked about every key press while
    /// this subscription is alive; the handler says whether it used the key (then
    /// the key doesn't reach the other programs). The handler must return quickly.
    /// Dispose to stop taking part (nothing stays hooked).
    /// </summary>
    public static IDisposable Subscribe(Func<HookKey, bool> handler)
    {
        lock (Gate)
        {
            Handlers.Add(handler);
            // The snapshot is rebuilt inside the lock so it always matches the list.
            _snapshot = Handlers.ToArray();
            EnsureThread();
        }
        // Posted outside the lock: the hook thread's Update takes the same lock, and installing
        // happens on that thread because a low-level hook belongs to the thread that set it.
        Post(WmUpdate);
        return new Subscription(handler);
    }

    private static void Unsubscribe(Func<HookKey, bool> handler)
    {
        lock (Gate)
        {
            Handlers.Remove(handler);
            _snapshot = Handlers.ToArray();
        }
        Post(WmUpdate);
    }

    private static void EnsureThread()
    {
        if (_thread is not null) return;
        // Disposed when EnsureThread returns; a hook thread that signals later than the
        // five-second wait would set a disposed event.
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Loop(ready))
        {
            IsBackground = true,
            Name = "Ralrorex keyboard hook",
            Priority = ThreadPriority.Highest,
        };
        _thread.Start();
        // Waits until the thread id and message queue exist, so the WmUpdate posted right after
        // isn't lost; after the timeout the caller goes on regardless.
        ready.Wait(TimeSpan.FromSeconds(5));
    }

    private static void Post(int message)
    {
        var thread = _threadId;
        // Zero means the thread hasn't started its loop yet; the post is then skipped and the
        // loop's own first Update picks up the handlers.
        if (thread != 0) PostThreadMessage(thread, (uint)message, 0, 0);
    }

    private static void Loop(ManualResetEventSlim ready)
    {
        _threadId = GetCurrentThreadId();
        _proc = Callback;
        _winEventProc = OnForeground;
        // Force-create the thread's message queue before anyone posts to it.
        PeekMessage(out _, 0, 0, 0, 0);
        ready.Set();
        // Covers subscriptions made before the queue existed.
        Update();
        // Watch which program comes to the front: Windows hides the keys of an
        // elevated window from every hook in a process that isn't elevated too.
        _winEvent = SetWinEventHook(EventSystemForeground, EventSystemForeground, 0, _winEventProc, 0, 0, WineventOutOfContext);
        // The safety net: reinstall the hook now and then.
        SetTimer(0, 0, (uint)Reinstall.TotalMilliseconds, 0);

        // GetMessage returns 0 on WM_QUIT and -1 on error, so both end the loop.
        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            switch (msg.Message)
            {
                case WmTimer:
                    // Windows may have removed the hook (the OS does when a handler is
                    // too slow): put it back while there's something to listen to.
                    if (_hook != 0) Install();
                    break;
                case WmUpdate:
                    Update();
                    break;
                default:
                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                    break;
            }
        }
    }

    private static void Update()
    {
        bool want;
        lock (Gate) want = Handlers.Count > 0;
        // Install replaces an existing hook, so this runs only when none is set.
        if (want && _hook == 0) Install();
        else if (!want && _hook != 0)
        {
            UnhookWindowsHookEx(_hook);
            _hook = 0;
            Log.Info("Keyboard hook removed (nobody needs it)");
        }
    }

    private static void Install()
    {
        var hook = SetWindowsHookEx(WhKeyboardLl, _proc!, GetModuleHandle(null), 0);
        if (hook == 0)
        {
            Log.Warn($"Keyboard hook could not be installed (error {Marshal.GetLastWin32Error()})");
            return;
        }
        // The new hook is in place before the old one goes, so no key slips through between the
        // two.
        var old = _hook;
        _hook = hook;
        if (old != 0) UnhookWindowsHookEx(old);
        else Log.Info("Keyboard hook installed on its own thread");
    }

    private static nint Callback(int code, nint wParam, nint lParam)
    {
        // A negative code must be passed straight on without processing.
        if (code >= 0)
        {
            var started = Stopwatch.GetTimestamp();
            var vk = Marshal.ReadInt32(lParam); // KBDLLHOOKSTRUCT.vkCode
            // flags sits at offset 8 in KBDLLHOOKSTRUCT, after vkCode and scanCode.
            var flags = unchecked((uint)Marshal.ReadInt32(lParam, 8)); // ...flags
            var key = new HookKey(vk, wParam.ToInt32() is WmKeyDown or WmSysKeyDown,
                                  (flags & LlkhfInjected) != 0);
            var consumed = false;
            foreach (var handler in _snapshot)
            {
                // Every handler sees every key even after one consumed it; one failing handler
                // doesn't stop the rest.
                try { consumed |= handler(key); }
                catch (Exception ex) { Log.Error("Keyboard hook handler failed", ex); }
            }
            var took = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            // Warned once per run so a slow handler doesn't flood the log on every key.
            if (took > 50 && !_slowWarned)
            {
                _slowWarned = true;
                Log.Warn($"Keyboard hook handlers took {took:0} ms (Windows removes hooks that take too long)");
            }
            // A nonzero return swallows the key for all later hooks and programs.
            if (consumed) return 1;
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private static void OnForeground(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        try
        {
            // An elevated Ralrorex sees elevated windows' keys, so there's nothing to warn about;
            // with no listener the check is skipped.
            if (hwnd == 0 || Environment.IsPrivilegedProcess || ElevatedForeground is null) return;
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0 || pid == (uint)Environment.ProcessId) return;
            if (!IsElevated(pid, out var name)) return;
            // Only the first time per program: Alt-tabbing back and forth mustn't nag.
            if (!Reported.Add(name)) return;
            Log.Info($"{name} runs as administrator: Windows hides its keys from Ralrorex's keyboard hook");
            ElevatedForeground?.Invoke(name);
        }
        catch (Exception ex)
        {
            Log.Warn("Checking the foreground program failed", ex);
        }
    }

    /// <summary>Does the program run elevated, and which one (the file name)?</summary>
    private static bool IsElevated(uint pid, out string name)
    {
        name = "?";
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == 0) return false; // other users' programs etc.: not our business
        try
        {
            var buffer = new char[1024];
            var length = buffer.Length;
            if (QueryFullProcessImageName(process, 0, buffer, ref length))
                name = Path.GetFileName(new string(buffer, 0, length));
            if (!OpenProcessToken(process, TokenQuery, out var token))
                return Marshal.GetLastWin32Error() == ErrorAccessDenied;
            try
            {
                return GetTokenInformation(token, TokenElevation, out var elevated, 4, out _)
                       && elevated != 0;
            }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    private sealed class Subscription(Func<HookKey, bool> handler) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // Disposing twice removes the handler only once; List.Remove drops the first equal
            // delegate, so the same handler subscribed twice stays until both are disposed.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Unsubscribe(handler);
        }
    }

    private delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);
    private delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time);

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowsHookEx")]
    private static extern nint SetWindowsHookEx(int id, LowLevelKeyboardProc proc, nint module, uint threadId);

    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandle")]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "GetMessage")]
    private static extern int GetMessage(out Msg msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll", EntryPoint = "PeekMessage")]
    private static extern bool PeekMessage(out Msg msg, nint hwnd, uint min, uint max, uint remove);

    [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
    private static extern bool TranslateMessage(ref Msg msg);

    [DllImport("user32.dll", EntryPoint = "DispatchMessage")]
    private static extern nint DispatchMessage(ref Msg msg);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessage")]
    private static extern bool PostThreadMessage(uint thread, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "SetTimer")]
    private static extern nint SetTimer(nint hwnd, nint id, uint ms, nint proc);

    [DllImport("user32.dll", EntryPoint = "SetWinEventHook")]
    private static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint pid, uint thread, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "OpenProcess")]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageName")]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, char[] name, ref int size);

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "OpenProcessToken")]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "GetTokenInformation")]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int value, int length, out int returned);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x100, WmSysKeyDown = 0x104;
    private const int WmTimer = 0x0113, WmApp = 0x8000, WmUpdate = WmApp + 1, WmQuit = 0x0012;
    private const uint LlkhfInjected = 0x10;
    private const uint EventSystemForeground = 3, WineventOutOfContext = 0;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 8;
    private const int TokenElevation = 20, ErrorAccessDenied = 5;
}
