/*
 * Tests the CsWin32 helpers against real effects: an INI file in the temp folder, keys pressed on
 * the X display through xdotool, a Windows Forms window, a network connection table, sound calls,
 * and Shift-JIS byte counting. Hold starts one xdotool process that presses a key, sleeps and
 * releases it. Press waits for that process to exit. WaitFor polls a condition, and Take waits for
 * the next key event that a monitor reported. The key monitor tests queue each reported key and
 * state and check them in order.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CsWin32;
using Xunit;

// Needs an X display with a keyboard (xvfb-run) and xdotool; the keys are the display's, so
// these tests run one at a time.
public class CsWin32Tests
{
    // X releases a held key when the xdotool that pressed it exits, so one xdotool holds it.
    private static Process Hold(string key, string seconds)
    {
        // Hold("a", "1") runs "xdotool keydown a sleep 1 keyup a", so the key stays down for about
        // one second.
        return Process.Start("xdotool", "keydown " + key + " sleep " + seconds + " keyup " + key);
    }

    private static void Press(string key)
    {
        Hold(key, "0.3").WaitForExit();
    }

    private static bool WaitFor(Func<bool> condition)
    {
        // 100 tries spaced 50 ms apart give the condition about five seconds to become true.
        for (int i = 0; i < 100; i++) {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    private static Tuple<Keys, bool> Take(BlockingCollection<Tuple<Keys, bool>> events)
    {
        Tuple<Keys, bool> item;
        // The 5000 ms timeout turns a missing event into a failed assertion instead of a test that
        // waits forever.
        Assert.True(events.TryTake(out item, 5000), "no key was reported");
        return item;
    }

    // Presses the key and takes the press and the release that the monitor reports for it.
    private static void PressAndExpect(BlockingCollection<Tuple<Keys, bool>> events, string key, Keys keycode)
    {
        Press(key);
        // A press is reported with state true, and its release follows with state false.
        Assert.Equal(Tuple.Create(keycode, true), Take(events));
        Assert.Equal(Tuple.Create(keycode, false), Take(events));
    }

    [Fact]
    public void ProfilesAreWrittenAndReadBack()
    {
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, new[] { "; kept", "[Other]", "Count=5", "[Main]", "Name=old" });
        // Section and key names match regardless of case. "main"/"NAME" replaces the existing
        // Name=old line in [Main], and the line takes the key spelling given here.
        CsW32API.CsWriteProfile("main", "NAME", "new value", file);
        CsW32API.CsWriteProfile("Main", "Count", 42, file);
        // Booleans are stored as 1 and 0, as the expected file contents show.
        CsW32API.CsWriteProfile("Main", "Flag", true, file);
        CsW32API.CsWriteProfile("Main", "Off", false, file);
        // -1 is stored as "Unset=-1" and is read back as a boolean true.
        CsW32API.CsWriteProfile("Main", "Unset", -1, file);
        // A section that does not exist yet is appended at the end of the file.
        CsW32API.CsWriteProfile("New", "Key", "x", file);
        Assert.Equal("new value", CsW32API.CsGetProfile("MAIN", "name", "default", file));
        Assert.Equal(42, CsW32API.CsGetProfile("Main", "count", 0, file));
        Assert.Equal(5, CsW32API.CsGetProfile("Other", "Count", 0, file));
        Assert.True(CsW32API.CsGetProfile("Main", "Flag", false, file));
        Assert.False(CsW32API.CsGetProfile("Main", "Off", true, file));
        Assert.True(CsW32API.CsGetProfile("Main", "Unset", true, file));
        Assert.Equal(7, CsW32API.CsGetProfile("Main", "Missing", 7, file));
        Assert.Equal("default", CsW32API.CsGetProfile("Missing", "Name", "default", file));
        // When the file does not exist, the default is returned.
        Assert.False(CsW32API.CsGetProfile("Main", "Missing", false, file + ".missing"));
        // The comment line and [Other] stay as they were. New keys follow the existing ones in
        // [Main] in the order they were written.
        Assert.Equal(new[] { "; kept", "[Other]", "Count=5", "[Main]", "NAME=new value", "Count=42", "Flag=1", "Off=0", "Unset=-1", "[New]", "Key=x" },
                     File.ReadAllLines(file));
        File.Delete(file);
    }

    [Fact]
    public void CsGetAsyncKeyStateIsTrueWhileTheKeyIsHeld()
    {
        Process xdotool = Hold("a", "1");
        Assert.True(WaitFor(() => CsW32API.CsGetAsyncKeyState(Keys.A)));
        xdotool.WaitForExit();
        Assert.False(CsW32API.CsGetAsyncKeyState(Keys.A));
    }

    [Fact]
    public void CsKeyMonitorReportsPressAndRelease()
    {
        BlockingCollection<Tuple<Keys, bool>> events = new BlockingCollection<Tuple<Keys, bool>>();
        CsKeyMonitor monitor = new CsKeyMonitor();
        monitor.Start(Keys.F5);
        // A press with no handler attached is passed over.
        Press("F5");
        // The pause lets the monitor see the first press before the handler is attached, so the
        // first queued events come from the second press.
        Thread.Sleep(200);
        monitor.CsKeyMonitorDetect += (sender, keycode, state) => events.Add(Tuple.Create(keycode, state));
        PressAndExpect(events, "F5", Keys.F5);
        monitor.Stop();
    }

    [Fact]
    public void CsKeyMonitor2ReportsEachKeyAndNothingWhilePaused()
    {
        BlockingCollection<Tuple<Keys, bool>> events = new BlockingCollection<Tuple<Keys, bool>>();
        CsKeyMonitor2 monitor = new CsKeyMonitor2();
        monitor.Start(new[] { (int)Keys.D1, (int)Keys.Space });
        Press("1");
        Thread.Sleep(200);
        monitor.CsKeyMonitor2Detect += (sender, keycode, state) => events.Add(Tuple.Create(keycode, state));
        PressAndExpect(events, "1", Keys.D1);
        // While the monitor is paused, the space press below must add no events.
        monitor.Pause();
        Thread.Sleep(200);
        Press("space");
        Thread.Sleep(200);
        Assert.Empty(events);
        monitor.Resume();
        // After Resume, the same key is reported again.
        PressAndExpect(events, "space", Keys.Space);
        monitor.Stop();
    }

    [Fact]
    public void CsFindWindowFindsAFormAndCsPostMessageReachesIt()
    {
        IntPtr hwnd = IntPtr.Zero;
        Form form = new Form();
        form.Text = "CsWin32 test window";
        form.Show();
        // DoEvents lets the form handle its pending messages, so the window appears while the loop
        // is polling.
        Assert.True(WaitFor(() => {
            Application.DoEvents();
            // A null class name makes the search match on the window title alone.
            hwnd = CsW32API.CsFindWindow(null, "CsWin32 test window");
            return hwnd != IntPtr.Zero;
        }));
        Assert.Equal(IntPtr.Zero, CsW32API.CsFindWindow(null, "no window has this title"));
        // 0x0400 is WM_USER, the first message number that is free for private use.
        Assert.True(CsW32API.CsPostMessage(hwnd, 0x0400, 1, 2));
        Assert.True(CsW32API.CsPostCommandMessage(hwnd, 1, 2));
        form.Close();
        // After Close the handle no longer accepts posted messages, and the loop waits until
        // posting fails.
        Assert.True(WaitFor(() => {
            Application.DoEvents();
            return !CsW32API.CsPostMessage(hwnd, 0x0400, 1, 2);
        }));
    }

    [Fact]
    public void CsWNetConnectionsAreAddedAndCancelled()
    {
        // A local path beginning with "Z:" maps the drive. Adding the same share again in a
        // different letter case also returns 0. Mapping another share to z: returns 85,
        // ERROR_ALREADY_ASSIGNED.
        Assert.Equal(0, CsW32API.CsWNetAddConnection(@"\\server\share", @"Z:\data", null, null));
        Assert.Equal(0, CsW32API.CsWNetAddConnection(@"\\SERVER\share", "Z:", "user", "password"));
        Assert.Equal(85, CsW32API.CsWNetAddConnection(@"\\server\other", "z:", null, null));
        Assert.Equal(0, CsW32API.CsWNetCancelConnection("Z:"));
        // Cancelling a drive that is already cancelled still returns 0. A drive name without a
        // colon returns -1.
        Assert.Equal(0, CsW32API.CsWNetCancelConnection("Z:"));
        Assert.Equal(-1, CsW32API.CsWNetAddConnection(@"\\server\share", "Z", null, null));
        Assert.Equal(-1, CsW32API.CsWNetCancelConnection("Z"));
    }

    [Fact]
    public void CsBeepAndCsPlaySoundReachTheSoundCalls()
    {
        CsW32API.CsBeep(MbSounds.MB_ICONASTERISK);
        CsW32API.CsPlaySound("missing.wav", false);
        CsW32API.CsPlaySound(new byte[44], true);
    }

    [Fact]
    public void ByteStringsCountShiftJISBytes()
    {
        // ASCII characters count as one Shift-JIS byte and hiragana as two, so "a" plus two
        // hiragana is 1+2+2 = 5.
        Assert.Equal(3, CsW32API.CsLenB("abc"));
        Assert.Equal(5, CsW32API.CsLenB("a\u3042\u3044"));
        // Start positions are 1-based byte offsets. Byte 4 of "a" plus two hiragana is where the
        // second hiragana begins. A start of 0 or a start past the end returns "".
        Assert.Equal("BC", CsW32API.CsMidB("ABC", 2));
        Assert.Equal("\u3044", CsW32API.CsMidB("a\u3042\u3044", 4));
        Assert.Equal("", CsW32API.CsMidB("ABC", 4));
        Assert.Equal("", CsW32API.CsMidB("ABC", 0));
        Assert.Equal("\u3042", CsW32API.CsMidB("a\u3042\u3044", 2, 2));
        // A length that runs past the end gives "" rather than a shorter string.
        Assert.Equal("", CsW32API.CsMidB("a\u3042\u3044", 4, 3));
        Assert.True(CsW32API.CsIsNumeric("-123"));
        Assert.False(CsW32API.CsIsNumeric("12a"));
    }
}
