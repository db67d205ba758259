using System;
using System.Runtime.InteropServices;

namespace Keyport;

/// <summary>
/// The Win32 calls the window makes. Where one can't be made, as under Mono, it does nothing and
/// never throws.
/// </summary>
internal static partial class Native
{
    public static void DarkTitleBar(IntPtr hwnd)
    {
        int on = 1;
        try { DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)); } catch { }   // DWMWA_USE_IMMERSIVE_DARK_MODE
    }

    public static void CueBanner(IntPtr hwnd, string text)
    {
        try { SendMessage(hwnd, 0x1501, (IntPtr)1, text); } catch { }               // EM_SETCUEBANNER
    }

    public static void Flash(IntPtr hwnd)
    {
        // FLASHW_ALL | FLASHW_TIMERNOFG: until the window comes to the front.
        var info = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = hwnd, dwFlags = 3 | 12, uCount = 3 };
        try { FlashWindowEx(ref info); } catch { }
    }

    public static void SetForegroundWindow(IntPtr hwnd)
    {
        try { ForegroundWindow(hwnd); } catch { }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, string lParam);
    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FLASHWINFO info);
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    static extern bool ForegroundWindow(IntPtr hwnd);
}

/// <summary>The Windows taskbar's progress on the window's button (ITaskbarList3).</summary>
[ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ITaskbarList3
{
    void HrInit();
    void AddTab(IntPtr hwnd);
    void DeleteTab(IntPtr hwnd);
    void ActivateTab(IntPtr hwnd);
    void SetActiveAlt(IntPtr hwnd);
    void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
    void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
    void SetProgressState(IntPtr hwnd, int state);
}

/// <summary>The shell's TaskbarList class; creating it fails where there is no COM.</summary>
[ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
internal class TaskbarListCom { }
