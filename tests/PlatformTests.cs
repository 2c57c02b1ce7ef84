/*
 * Tests Platform's drop-file hook against a real window whose procedure is swapped for a recorder,
 * so any message Platform passes on can be seen. Each test gets a fresh STATIC window from Host,
 * and the constructor subclasses it with the recorder. Each test then hooks the window through
 * Platform and checks the WS_EX_ACCEPTFILES bit, the window procedure, and what reached the
 * callback or the recorder. One test runs the example program as its own process and checks its
 * output and exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

// One class, so the tests that share Platform's static hook table never run in parallel.
public class PlatformTests
{
    [DllImport("user32.dll")]
    static extern IntPtr GetWindowLongPtrW(IntPtr hwnd, int nIndex);
    [DllImport("user32.dll")]
    static extern IntPtr SetWindowLongPtrW(IntPtr hwnd, int nIndex, IntPtr dwNewLong);

    delegate IntPtr WNDPROC(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    // Static, so the collector keeps it while the window still calls it.
    static WNDPROC recorder;
    List<(IntPtr, int, IntPtr, IntPtr)> recorded = new List<(IntPtr, int, IntPtr, IntPtr)>();
    List<string> dropped = new List<string>();
    IntPtr hwnd = Host.CreateWindow();

    public PlatformTests()
    {
        recorder = (hWnd, msg, wParam, lParam) =>
        {
            recorded.Add((hWnd, msg, wParam, lParam));
            // The result 7 lets a test tell that a reply came from the recorder.
            return (IntPtr)7;
        };
        // The recorder is installed before any Platform hook, so it is the procedure the hook
        // passes messages on to and that unhooking puts back.
        SetWindowLongPtrW(hwnd, Platform.GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(recorder));
    }
    long AcceptFiles()
    {
        // Masks the extended style down to the accept-files bit, so this gives 0 once the bit is
        // cleared.
        return GetWindowLongPtrW(hwnd, Platform.GWL_EXSTYLE).ToInt64() & Platform.WS_EX_ACCEPTFILES;
    }

    [Fact]
    public void ExamplePrintsDroppedPathsAndEndsOnClose()
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet",
            new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "a.txt", "b c.png" });
        start.RedirectStandardOutput = true;
        using (Process example = Process.Start(start))
        {
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            // The paths come out one per line in drop order, and "b c.png" shows that a path with
            // a space stays one entry.
            Assert.EndsWith("\na.txt\nb c.png\n", output);
            Assert.Equal(137, example.ExitCode);
        }
    }

    [Fact]
    public void NamedWindowTakesDropsAndPassesOtherMessagesOn()
    {
        Platform.SetAcceptFile(hwnd, dropped.AddRange);
        Assert.Equal(Platform.WS_EX_ACCEPTFILES, AcceptFiles());
        Host.Drop(hwnd, "a.txt", "b c.png");
        Assert.Equal(new[] { "a.txt", "b c.png" }, dropped);
        // The hook consumes the drop, so nothing reaches the recorder.
        Assert.Empty(recorded);
        // A message that is not a drop goes on to the recorder, and the recorder's 7 comes back to
        // the sender.
        Assert.Equal((IntPtr)7, Host.SendMessageW(hwnd, 0x0400, (IntPtr)1, (IntPtr)2));
        Assert.Equal(new[] { (hwnd, 0x0400, (IntPtr)1, (IntPtr)2) }, recorded);
    }

    [Fact]
    public void UnsetGivesTheWindowBack()
    {
        Platform.SetAcceptFile(hwnd, dropped.AddRange);
        Platform.UnsetAcceptFile(hwnd);
        // Unhooking restores the recorder's pointer as the window procedure.
        Assert.Equal(Marshal.GetFunctionPointerForDelegate(recorder), GetWindowLongPtrW(hwnd, Platform.GWL_WNDPROC));
        Assert.Equal(0, AcceptFiles());
        Host.Drop(hwnd, "a.txt");
        Assert.Empty(dropped);
        // With the hook gone, the drop reaches the recorder as its only message.
        Assert.Single(recorded);
    }

    [Fact]
    public void DropWithoutCallbackGoesOnAndSecondHookThrows()
    {
        Platform.SetAcceptFile(hwnd, null);
        Host.Drop(hwnd, "a.txt");
        // With a null callback, the drop is passed on to the recorder instead of being consumed.
        Assert.Single(recorded);
        IntPtr hooked = GetWindowLongPtrW(hwnd, Platform.GWL_WNDPROC);
        Assert.Throws<ArgumentException>(() => Platform.SetAcceptFile(hwnd, dropped.AddRange));
        // The rejected second hook leaves the procedure set by the first one in place.
        Assert.Equal(hooked, GetWindowLongPtrW(hwnd, Platform.GWL_WNDPROC));
    }
}
