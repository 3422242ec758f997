/*
 * Shows one icon in the Windows notification area through Shell_NotifyIcon. The icon belongs to a
 * hidden zero-size window, and a hook on that window receives the icon's callback messages. The
 * constructor creates and hooks the window, lets the callback and TaskbarCreated messages through
 * the message filter, loads the icon and adds it. SetTip and Balloon then modify that same icon,
 * which is identified by the window handle and Id. Clicks call the open action, and the context
 * menu is rebuilt from the menu callback each time it appears. Dispose removes the icon, closes
 * the window and frees the icon only when it was extracted here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Interop;

namespace ValsaZo;

internal sealed class Tray : IDisposable
{
    private const int Id = 1;
    /// <summary>
    /// This value lies in the WM_APP range, so it is never taken for a system message.
    /// </summary>
    private const int CallbackMessage = 0x8001;
    private const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const int NOTIFYICON_VERSION_4 = 4;
    private const int NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NIF_INFO = 0x10, NIF_SHOWTIP = 0x80;
    private const int NIIF_INFO = 1;
    private const int WM_CONTEXTMENU = 0x7B, WM_LBUTTONDBLCLK = 0x203, NIN_SELECT = 0x400, NIN_KEYSELECT = 0x401;
    private const int WM_NULL = 0;
    private const uint MF_STRING = 0x0, MF_GRAYED = 0x1, MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 0x2, TPM_NONOTIFY = 0x80, TPM_RETURNCMD = 0x100;
    private readonly HwndSource window;
    private readonly Action open;
    private readonly Func<IReadOnlyList<Item>> menu;
    private readonly nint icon;
    private readonly bool ownIcon;
    /// <summary>
    /// The shell broadcasts this registered message when the taskbar is created again, as after
    /// Explorer restarts.
    /// </summary>
    private readonly int taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    private bool added, disposed;
    private string tip = "ValsaZo";

    public Tray(Action open, Func<IReadOnlyList<Item>> menu)
    {
        this.open = open;
        this.menu = menu;
        window = new HwndSource(new HwndSourceParameters("ValsaZo tray") {
            Width = 0,
            Height = 0,
            WindowStyle = 0
        });
        window.AddHook(Hook);
        // Action 1 allows these messages through the window's message filter, so they arrive even
        // if the process runs at a higher integrity level than Explorer.
        foreach (var message in new[] { CallbackMessage, taskbarCreated }) ChangeWindowMessageFilterEx(window.Handle, message, 1, IntPtr.Zero);
        (icon, ownIcon) = AppIcon();
        Add();
    }

    public void SetTip(string text)
    {
        // szTip holds 128 characters including the terminator, so a 200-character text keeps its
        // first 127.
        text = text.Length > 127 ? text[..127] : text;
        if (text == tip) return;
        tip = text;
        // Before a successful add only the field changes, and Add picks it up later.
        if (added) { var d = Data(NIF_TIP | NIF_SHOWTIP); Shell_NotifyIcon(NIM_MODIFY, ref d); }
    }

    public void Balloon(string title, string text)
    {
        // With no icon shown, the balloon is dropped rather than queued.
        if (!added) return;
        var d = Data(NIF_INFO);
        // The 63 and 255 limits leave room for the terminator in the 64- and 256-character
        // buffers.
        d.szInfoTitle = title.Length > 63 ? title[..63] : title;
        d.szInfo = text.Length > 255 ? text[..255] : text;
        d.dwInfoFlags = NIIF_INFO;
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    private void Add()
    {
        var d = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
        // If the shell refuses, added stays false until the next TaskbarCreated message tries
        // again.
        added = Shell_NotifyIcon(NIM_ADD, ref d);
        if (!added) return;
        // Version 4 puts the event in lParam's low word and the point in wParam, which Hook relies
        // on.
        d.uVersion = NOTIFYICON_VERSION_4;
        Shell_NotifyIcon(NIM_SETVERSION, ref d);
    }
    private NOTIFYICONDATAW Data(int flags) => new() {
        cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = window.Handle,
        uID = Id,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = icon,
        szTip = tip,
        szInfo = "",
        szInfoTitle = ""
    };

    private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == taskbarCreated) {
            // The old icon disappears with the old taskbar, so it is added from scratch.
            added = false;
            Add();
            return IntPtr.Zero;
        }

        if (message != CallbackMessage) return IntPtr.Zero;
        handled = true;
        var action = (int)(lParam.ToInt64() & 0xFFFF);
        switch (action) {
            // The x coordinate is in the low word and y in the high word; the short casts keep
            // negative coordinates on monitors left of or above the primary one.
            case WM_CONTEXTMENU: ShowMenu((short)(wParam.ToInt64() & 0xFFFF), (short)(wParam.ToInt64() >> 16 & 0xFFFF)); break;
            case WM_LBUTTONDBLCLK or NIN_SELECT or NIN_KEYSELECT: open(); break;
        }
        return IntPtr.Zero;
    }

    private void ShowMenu(int x, int y)
    {
        var items = menu();
        var handle = CreatePopupMenu();
        try {
            // Command ids are index plus one, because TrackPopupMenuEx returns 0 when nothing is
            // chosen; the third item gets id 3, and a result of 3 runs items[2].
            for (var i = 0; i < items.Count; i++)
                if (ReferenceEquals(items[i], Item.Separator)) AppendMenu(handle, MF_SEPARATOR, UIntPtr.Zero, null);
                else AppendMenu(handle, MF_STRING | (items[i].Enabled ? 0 : MF_GRAYED), (nuint)(i + 1), items[i].Text);
            // Taking the foreground and then posting WM_NULL lets the menu close when the user
            // clicks elsewhere.
            SetForegroundWindow(window.Handle);
            var result = TrackPopupMenuEx(handle, TPM_RIGHTBUTTON | TPM_RETURNCMD | TPM_NONOTIFY, x, y, window.Handle, IntPtr.Zero);
            PostMessage(window.Handle, WM_NULL, IntPtr.Zero, IntPtr.Zero);
            // The range and Enabled checks ignore any result that does not map to a usable item.
            if (result > 0 && result <= items.Count && items[result - 1].Enabled) items[result - 1].Run();
        } finally { DestroyMenu(handle); }
    }

    private static (nint Handle, bool Owned) AppIcon()
    {
        // Load the small icon resource of the executable; the SDK icon is a last-resort fallback.
        foreach (var path in new[] { Path.Combine(AppContext.BaseDirectory, "ValsaZo.exe"), Environment.ProcessPath })
            if (path is not null && File.Exists(path)) {
                var small = new nint[1];
                // An extracted icon is owned and destroyed in Dispose.
                if (ExtractIconEx(path, 0, null, small, 1) > 0 && small[0] != IntPtr.Zero) return (small[0], true);
            }
        // This stock icon is shared, so it is marked as not owned and is never destroyed.
        return (LoadIcon(IntPtr.Zero, (nint)32512), false);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The window handle and Id alone identify the icon to delete, so no flags are needed.
        if (added) { var d = Data(0); Shell_NotifyIcon(NIM_DELETE, ref d); }
        window.Dispose();
        if (ownIcon) DestroyIcon(icon);
    }

    internal sealed record Item(string Text, bool Enabled, Action Run)
    {
        /// <summary>
        /// ShowMenu compares by reference, so only this instance draws a separator; another item
        /// with empty text would be a blank entry.
        /// </summary>
        public static readonly Item Separator = new("", false, () => { });
    }

    /// <summary>
    /// The layout must match the shell's structure, and cbSize tells the shell which fields are
    /// present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public int cbSize;
        public nint hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATAW data);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, nint[]? large, nint[]? small, uint icons);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern bool ChangeWindowMessageFilterEx(nint hwnd, int message, int action, nint status);
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);
    [DllImport("user32.dll")] private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern nint LoadIcon(nint instance, nint name);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
}
