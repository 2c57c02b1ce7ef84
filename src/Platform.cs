using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

/// <summary>
/// Finds this process's top-level window, turns on its file-drop style and swaps in a managed
/// window procedure, so paths dropped onto the window reach a managed callback while other messages
/// go on to the previous procedure.
/// </summary>
public static class Platform
{
    /// <summary>
    /// Called with index -1 this returns the number of dropped files; with a real index it copies
    /// that file's path into the buffer, up to ch characters.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "DragQueryFileW")]
    static extern unsafe uint DragQueryFile(
      IntPtr hDrop, int iFile, void* lpStr, int ch);
    [DllImport("shell32.dll")]
    static extern void DragFinish(IntPtr hDrop);

    /// <summary>
    /// Used as the per-file character buffer size in OnDropFiles.
    /// </summary>
    public const int MAX_PATH = 260;
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern IntPtr GetWindowThreadProcessId(IntPtr hwnd, out IntPtr lpdwProcessId);
    private delegate bool EnumWindowsCallBack(IntPtr hwnd, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern IntPtr EnumWindows(EnumWindowsCallBack lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int nIndex, IntPtr dwNewLong);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern WNDPROC SetWindowLongPtr(
       IntPtr hwnd, int nIndex, WNDPROC dwNewLong);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int nIndex);
    [DllImport("kernel32.dll")]
    static extern int GetLastError();

    public const int GWL_WNDPROC = -4;
    public const int GWL_EXSTYLE = -20;  //扩展窗口风格
    public const int WS_EX_ACCEPTFILES = 0x00000010;  //接收拖放  
    public const int WM_DROPFILES = 0x233;
    public const int WM_CLOSE = 0x0010;
    public const int WM_DESTROY = 0x0002;

    private delegate IntPtr WNDPROC(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// The static dictionary holds newwndproc, so the delegate stays referenced while native code
    /// calls it; oldwndproc is used both for forwarding messages and for restoring the window.
    /// </summary>
    private struct HookInfo {
        public WNDPROC oldwndproc;
        public WNDPROC newwndproc;
        public Action<String[]> acceptFiles;
    }
    /// <summary>
    /// Keyed by window handle; NewWndProc finds its own entry through the hWnd that each message
    /// carries.
    /// </summary>
    private static Dictionary<IntPtr, HookInfo> hookinfos = new Dictionary<IntPtr, HookInfo>();
    public static void SetAcceptFile(Action<String[]> acceptFiles)
    {
        // The current process id is passed as lParam, so the callback can keep the first window
        // owned by this process in selfHandle.
        EnumWindows(new EnumWindowsCallBack(EnumWindowCallBack),
                (IntPtr)System.Diagnostics.Process.GetCurrentProcess().Id);
        if (selfHandle != IntPtr.Zero)
            SetAcceptFile(selfHandle, acceptFiles);
        else
            UnityEngine.Debug.LogError("selfHandle == null");
    }
    public static void SetAcceptFile(IntPtr hwnd, Action<String[]> acceptFiles)    
    {
        // A second hook for the same window is refused before the window is touched, so the first
        // saved old procedure is kept and the window stays on the delegate that hookinfos holds.
        if (hookinfos.ContainsKey(hwnd))
            throw new ArgumentException("hwnd is already hooked", "hwnd");
        // Adds the drop flag to the existing extended style; for example 0x100 becomes 0x110.
        Int64 dwExStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        dwExStyle |= WS_EX_ACCEPTFILES;
        UnityEngine.Debug.Log("GetWindowLongPtr=" + dwExStyle + ", error=" + GetLastError());
        IntPtr oldExStyle = SetWindowLongPtr(hwnd, GWL_EXSTYLE, (IntPtr)dwExStyle);
        UnityEngine.Debug.Log("SetWindowLongPtr=" + oldExStyle.ToString() + ", error=" + GetLastError());
        HookInfo hookinfo = new HookInfo();
        hookinfo.acceptFiles = acceptFiles;
        hookinfo.newwndproc = new WNDPROC(NewWndProc);
        // Replacing GWL_WNDPROC returns the previous procedure, which is marshaled back as a
        // delegate and stored for forwarding and restore.
        hookinfo.oldwndproc = SetWindowLongPtr(hwnd, GWL_WNDPROC, hookinfo.newwndproc);
        UnityEngine.Debug.Log("oldwndproc=" + hookinfo.oldwndproc?.ToString() + ", error=" + GetLastError());
        hookinfos.Add(hwnd, hookinfo);
    }
    public static void UnsetAcceptFile()
    {
        // Acts only once SetAcceptFile(Action) has found the window; otherwise selfHandle is still
        // zero.
        if (selfHandle != IntPtr.Zero)
        {
            UnsetAcceptFile(selfHandle);
        }
    }
    public static void UnsetAcceptFile(IntPtr hWnd)    
    {//关闭 WS_EX_ACCEPTFILES ， 恢复窗口的消息处理方法为旧方法
        HookInfo hookinfo;
        if (hookinfos.TryGetValue(hWnd, out hookinfo))
        {
            // The old procedure goes back first, then the flag is cleared with AND NOT, so 0x110
            // returns to 0x100, and the entry is removed last.
            SetWindowLongPtr(hWnd, GWL_WNDPROC, hookinfo.oldwndproc);
            Int64 dwExStyle = GetWindowLongPtr(hWnd, GWL_EXSTYLE).ToInt64();
            dwExStyle &= ~WS_EX_ACCEPTFILES;
            SetWindowLongPtr(hWnd, GWL_EXSTYLE, (IntPtr)dwExStyle);
            hookinfos.Remove(hWnd);
        }
    }
    static IntPtr NewWndProc(IntPtr hWnd, int msg, IntPtr wParam,
        IntPtr lParam)    
    {
        HookInfo hookinfo;
        if (hookinfos.TryGetValue(hWnd, out hookinfo))
        {
            switch (msg)
            {
                // A handled drop returns zero without forwarding; with a null callback the message
                // falls through to the old procedure.
                case WM_DROPFILES:
                    if (hookinfo.acceptFiles != null)
                    {
                        hookinfo.acceptFiles(OnDropFiles(hWnd, wParam));
                        return IntPtr.Zero;
                    }
                    break;
                case WM_CLOSE:                    
                    // On close, the window is restored to its original procedure and then the
                    // current process is killed.
                    UnsetAcceptFile(hWnd);
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                    break;
                default:
                    break;
            }
            return hookinfo.oldwndproc(hWnd, msg, wParam, lParam);
        }
        // Messages for windows not in hookinfos get zero and are not forwarded.
        return IntPtr.Zero;
    }
    static IntPtr selfHandle;
    static unsafe string[] OnDropFiles(IntPtr hwnd, IntPtr hDropInfo)
    {
        uint nFileNum = DragQueryFile(hDropInfo, -1, null, 0);
        String[] filenames = new String[nFileNum];
        // One stack buffer is reused for every file; new String(char*) reads up to the null
        // terminator that DragQueryFile writes.
        char* buffer = stackalloc char[MAX_PATH];
        for (int i = 0; i < nFileNum; i++)
        {
            DragQueryFile(hDropInfo, i, buffer, MAX_PATH);
            filenames[i] = new String(buffer);
        }
        // Releases the drop handle once every name is copied, so hDropInfo must not be used
        // afterwards.
        DragFinish(hDropInfo);
        return filenames;
    }
    static bool EnumWindowCallBack(IntPtr hWnd, IntPtr lParam)
    {
        IntPtr processId;
        GetWindowThreadProcessId(hWnd, out processId);
        if (processId == lParam)
        {
            selfHandle = hWnd;
            // Returning false stops the enumeration at the first match; returning true moves on to
            // the next window.
            return false;
        }
        return true;
    }
}
