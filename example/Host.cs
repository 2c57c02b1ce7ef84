// Plays the host's part around Platform: makes this program's window, drops the files named on the
// command line on it as the shell does, and closes it.
using System;
using System.Runtime.InteropServices;
using System.Text;

public static class Host
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateWindowExW(int dwExStyle, string lpClassName, string lpWindowName,
        int dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu,
        IntPtr hInstance, IntPtr lpParam);
    [DllImport("user32.dll")]
    public static extern IntPtr SendMessageW(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    public static IntPtr CreateWindow()
    {
        return CreateWindowExW(0, "STATIC", "Platform", 0, 0, 0, 0, 0,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    }
    // A DROPFILES block as the shell makes it: the offset of the path list (20), a point, the
    // non-client flag and the wide flag, then each path ended by a zero and one more zero.
    public static void Drop(IntPtr hwnd, params string[] paths)
    {
        byte[] list = Encoding.Unicode.GetBytes(string.Join("\0", paths) + "\0\0");
        IntPtr hDrop = Marshal.AllocHGlobal(20 + list.Length);
        Marshal.Copy(new int[] { 20, 0, 0, 0, 1 }, 0, hDrop, 5);
        Marshal.Copy(list, 0, hDrop + 20, list.Length);
        SendMessageW(hwnd, Platform.WM_DROPFILES, hDrop, IntPtr.Zero);
    }
    public static void Main(string[] args)
    {
        IntPtr hwnd = CreateWindow();
        Platform.SetAcceptFile(paths => Array.ForEach(paths, Console.WriteLine));
        Drop(hwnd, args);
        SendMessageW(hwnd, Platform.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
    }
}
