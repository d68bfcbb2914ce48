/*
 * Checks LogControl's text and binary output in a temp folder that Dispose deletes with its
 * contents. The tests cover the timestamp forms chosen by DateFormatType, log names without a
 * folder, a missing folder that switches logging off, Shift-JIS output, LocalLogout while logging
 * is off, hex dumps under a message, direction-tagged block dumps, and binary records.
 */
using System;
using System.IO;
using System.Linq;
using CsLog;
using Xunit;

public class LogControlTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test writes into its own new folder.
    /// </summary>
    private readonly string m_dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public void Dispose()
    {
        Directory.Delete(m_dir, true);
    }

    private string FileIn(string name)
    {
        return Path.Combine(m_dir, name);
    }

    [Fact]
    public void LogoutWritesEachTimestampFormAndStopsForAMissingFolder()
    {
        string file = FileIn("log.txt");
        LogControl log = new LogControl(file, true);
        // Type 5 writes the date and time, type 1 writes only the time, and -1 writes no
        // timestamp. In the patterns, "." matches any separator character.
        log.DateFormatType = 5;
        Assert.Equal(0, log.Logout("long"));
        log.DateFormatType = 1;
        Assert.Equal(0, log.Logout("short"));
        log.DateFormatType = -1;
        Assert.Equal(0, log.Logout("none"));
        string[] lines = File.ReadAllLines(file);
        Assert.Matches(@"^\d{4}.\d\d.\d\d-\d\d.\d\d.\d\d\.\d{3} long$", lines[0]);
        Assert.Matches(@"^\d\d.\d\d.\d\d\.\d{3} short$", lines[1]);
        Assert.Equal("none", lines[2]);

        // A bare file name is in the current folder.
        string bare = Guid.NewGuid() + ".log";
        log.LogfileName = bare;
        Assert.Equal(0, log.Logout("bare"));
        Assert.Equal(0, new LogControl(bare, true).Logout("bare"));
        Assert.Equal(2, File.ReadAllLines(bare).Length);
        File.Delete(bare);
        log.LogfileName = file;

        string missing = FileIn(Path.Combine("missing", "log.txt"));
        // Writing into a folder that does not exist returns 1.
        Assert.Equal(1, new LogControl(missing, true).Logout("off"));
        log.LogfileName = missing;
        Assert.Equal(1, log.Logout("off"));
        log.LogfileName = file;
        // Once a write has failed, logging stays off even after the name points back to a good
        // file. The file keeps only the first 3 lines.
        Assert.Equal(1, log.Logout("still off"));
        Assert.Equal(3, File.ReadAllLines(file).Length);
    }

    [Fact]
    public void ShiftJISEncodeWritesCodePage932()
    {
        string file = FileIn("sjis.txt");
        LogControl log = new LogControl(file, true);
        log.DateFormatType = 0;
        log.ShiftJISEncode = true;
        log.Logout("\u3042");
        // The first two bytes must be the character's code page 932 bytes, which holds because
        // type 0 writes no timestamp before it.
        Assert.Equal(new byte[] { 0x82, 0xA0 }, File.ReadAllBytes(file).Take(2));
    }

    [Fact]
    public void LocalLogoutWritesWhileLoggingIsOff()
    {
        string file = FileIn("off.txt");
        string local = FileIn("local.txt");
        LogControl log = new LogControl(file, false);
        log.DateFormatType = 1;
        // Logging is turned off, yet LocalLogout writes the message and the error joined on one
        // line, with a timestamp, to its own file.
        log.LocalLogout(local, "message ", "error");
        Assert.Matches(@"^\d\d.\d\d.\d\d\.\d{3} message error$", File.ReadAllLines(local).Single());
        Assert.Equal(1, log.Logout("off"));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void LogdumpIndentsRowsOf16BytesUnderTheMessage()
    {
        string file = FileIn("dump.txt");
        LogControl log = new LogControl(file, true);
        // 17 bytes make one full row of 16, with a dash between the 8th and 9th bytes, and a
        // second row holding only "10 ".
        log.Logdump("dump", Enumerable.Range(0, 17).Select(i => (byte)i).ToArray());
        string text = File.ReadAllText(file);
        string row = "\r\n" + new string(' ', 24);
        // The message starts at column 24, and each dump row starts on a "\r\n" line indented to
        // the same column. The text ends with Environment.NewLine.
        Assert.Equal(24, text.IndexOf("dump"));
        Assert.EndsWith("dump" + row + "00 01 02 03 04 05 06 07-08 09 0A 0B 0C 0D 0E 0F" + row + "10 " + Environment.NewLine, text);
    }

    [Fact]
    public void LogdumpTypeAMSummarisesFrom18BytesAndTagsTheDirection()
    {
        string file = FileIn("am.txt");
        LogControl log = new LogControl(file, true);
        log.DateFormatType = 0;
        // An 18-byte block is written as bar-separated fields in which some byte pairs are run
        // together, then "*****", then the last byte. A shorter block is plain hex. Direction 1 is
        // tagged [S], 0 is tagged [R], and any other value is tagged [?].
        log.LogdumpTypeAM(1, Enumerable.Range(0, 18).Select(i => (byte)i).ToArray());
        log.LogdumpTypeAM(0, new byte[] { 0xAB, 0xCD });
        log.LogdumpTypeAM(7, new byte[0]);
        Assert.Equal(new[] {
            "[S] | 00 0102 03 04 05 06 07 0809 0A0B 0C 0D0E 0F10 | ***** | 11 |",
            "[R] AB CD ",
            "[?] ",
        }, File.ReadAllLines(file));
    }

    [Fact]
    public void BinarydumpAndRawdumpAppendRecordsAndReturnTheFileSize()
    {
        string file = FileIn("bin.dat");
        LogControl log = new LogControl(file, true);
        byte[] data = { 1, 2, 3, 4 };
        long before = DateTime.Now.Ticks;
        // A Binarydump record is 8 bytes of ticks, a 4-byte length and the data. The returned size
        // grows from 15 to 31. Rawdump adds only the 2 raw bytes, giving 33.
        Assert.Equal(15, log.Binarydump(data, 3));
        Assert.Equal(31, log.Binarydump(1234L, data, 10));
        Assert.Equal(33, log.Rawdump(data, 2));
        byte[] bytes = File.ReadAllBytes(file);
        Assert.InRange(BitConverter.ToInt64(bytes, 0), before, DateTime.Now.Ticks);
        Assert.Equal(3, BitConverter.ToInt32(bytes, 8));
        Assert.Equal(1234L, BitConverter.ToInt64(bytes, 15));
        // The record was asked for length 10, but the stored length is 4 and 4 data bytes follow
        // it at offset 27.
        Assert.Equal(4, BitConverter.ToInt32(bytes, 23));
        Assert.Equal(new byte[] { 1, 2, 3, 1, 2, 3, 4, 1, 2 }, bytes.Skip(12).Take(3).Concat(bytes.Skip(27)));
        // With a missing folder, Rawdump returns 0.
        Assert.Equal(0, new LogControl(FileIn(Path.Combine("missing", "bin.dat")), true).Rawdump(data, 4));
    }
}
