// Stand-in for the game MAT, which can't be had here: not the game, only what MATPerformanceCounter sees of it.
// A process named MAT that runs a frame loop for the given seconds (10 if none) and, once a second, posts its
// process id and fps to the window titled "MATPerformanceCounter" as message 0x8001 (WM_APP + 1).
// Under Mono a message posted from another process is an X11 ClientMessage of type "_SWF_PostMessageAtom"
// sent to the form's client window, the child of the top-level window that bears the form's title.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

const int ClientMessage = 33;
const int WM_MAT_POST_MESSAGE = 0x8001;

var seconds = args.Length > 0 ? int.Parse(args[0]) : 10;
var display = X11.XOpenDisplay(null);
var postAtom = X11.XInternAtom(display, "_SWF_PostMessageAtom", false);
var clock = Stopwatch.StartNew();
var frames = 0;
var second = 1;

while (clock.Elapsed.TotalSeconds < seconds)
{
    Thread.Sleep(16);
    frames++;
    if (clock.Elapsed.TotalSeconds < second) continue;

    var window = FindClientWindow(X11.XDefaultRootWindow(display), "MATPerformanceCounter");
    if (window != IntPtr.Zero)
    {
        var e = new X11.XClientMessageEvent
        {
            type = ClientMessage, display = display, window = window, message_type = postAtom, format = 32,
            l0 = window, l1 = WM_MAT_POST_MESSAGE, l2 = Environment.ProcessId, l3 = frames,
        };
        X11.XSendEvent(display, window, false, IntPtr.Zero, ref e);
        X11.XFlush(display);
    }
    frames = 0;
    second++;
}

// The form's client window: the first child of the top-level window named after the form's title.
IntPtr FindClientWindow(IntPtr root, string title)
{
    foreach (var top in Children(root))
        if (X11.XFetchName(display, top, out var name) != 0 && Marshal.PtrToStringAnsi(name) == title)
            return Children(top) is { Length: > 0 } c ? c[0] : IntPtr.Zero;
    return IntPtr.Zero;
}

IntPtr[] Children(IntPtr window)
{
    X11.XQueryTree(display, window, out _, out _, out var children, out var count);
    var result = new IntPtr[count];
    if (count > 0) Marshal.Copy(children, result, 0, count);
    return result;
}

static class X11
{
    [StructLayout(LayoutKind.Sequential, Size = 192)]
    public struct XClientMessageEvent
    {
        public int type;
        public IntPtr serial;
        public int send_event;
        public IntPtr display;
        public IntPtr window;
        public IntPtr message_type;
        public int format;
        public IntPtr l0, l1, l2, l3, l4;
    }

    [DllImport("libX11.so.6")] public static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11.so.6")] public static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] public static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
    [DllImport("libX11.so.6")] public static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
    [DllImport("libX11.so.6")] public static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] public static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent e);
    [DllImport("libX11.so.6")] public static extern int XFlush(IntPtr display);
}
