/*
 * Checks both bridges through the byte protocol the POS program uses: a line goes in as ESC, its
 * bytes and a closing CR, and the reply comes back one byte per read until CR. Each test starts
 * the bridge it uses; the tests that change the working folder run in a fresh temporary one via
 * InTempDir. The asserts pin down the code each line answers, how ESC and a leading ';' are
 * treated, the decoding set by the CodePage key, where configuration is looked up, and the log
 * line format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EposW;
using Eposw32;
using Xunit;

public class BridgeTests
{
    const byte ESC = 0x1B, CR = 0x0D;

    /// <summary>
    /// ASCII only suits plain text here; other characters would become '?', so the code-page test
    /// passes raw bytes instead.
    /// </summary>
    static short Send(Func<byte, short> write, string line) => Send(write, Encoding.ASCII.GetBytes(line));

    // ESC, the line, then CR, as the POS program sends them; answers the device's code for the line.
    static short Send(Func<byte, short> write, byte[] line)
    {
        write(ESC);
        foreach (byte b in line)
            write(b);
        // Only the CR's return value is kept, as that is the code for the whole line.
        return write(CR);
    }

    static string Reply(Func<byte> read)
    {
        var bytes = new List<byte>();
        // The closing CR ends the loop and is not added to the reply.
        for (byte b = read(); b != CR; b = read())
            bytes.Add(b);
        return Encoding.Default.GetString(bytes.ToArray());
    }

    static void WriteConfig(string path, string codePage) => File.WriteAllText(path,
        "<configuration><appSettings><add key=\"CodePage\" value=\"" + codePage + "\"/></appSettings></configuration>");

    // Runs in a new working folder, with an eKasa.config there unless codePage is null.
    static void InTempDir(string codePage, Action act)
    {
        string old = Directory.GetCurrentDirectory();
        // A random name gives each run an empty folder, so no config or log from another run is
        // picked up.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        Directory.SetCurrentDirectory(dir);
        try
        {
            if (codePage != null)
                WriteConfig("eKasa.config", codePage);
            act();
        }
        finally
        {
            // The old folder is restored before the delete, so the folder being removed is no
            // longer the working one.
            Directory.SetCurrentDirectory(old);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void EposW_StartsSendsALineAndReadsTheReplyBack()
    {
        var epos = new EposWdll();
        Assert.Equal(0, epos.StartLibProc());
        // 9000 'A's give code 9000, the line's length; the next line's reply replaces this one.
        Assert.Equal(9000, Send(epos.EasyposWrite, new string('A', 9000)));
        Assert.Equal(5, Send(epos.EasyposWrite, "HELLO"));
        Assert.Equal("HELLO", Reply(epos.EasyposRead));
        // Once the reply is drained, further reads keep answering CR.
        Assert.Equal(CR, epos.EasyposRead());
    }

    [Fact]
    public void Eposw32_StartsSendsATnLineWithEscAndReadsTheReplyBack()
    {
        Assert.Equal(0, EposW32dll.StartLibProc());
        // "TN;" plus 8997 'A's makes 9000 characters, matching the code.
        Assert.Equal(9000, Send(EposW32dll.SellafenWrite, "TN;" + new string('A', 8997)));
        // After a leading "TN;" an inner ESC is kept as data, so all six characters count and come
        // back.
        Assert.Equal(6, Send(EposW32dll.SellafenWrite, "TN;A\u001bB"));
        Assert.Equal("TN;A\u001bB", Reply(EposW32dll.SellafenRead));
        Assert.Equal(CR, EposW32dll.SellafenRead());
    }

    [Theory]
    [InlineData("852", 852)]
    [InlineData("utf-8", 65001)]
    public void CodePage_DecodesTheLineInBothBridges(string codePage, int encoding)
    {
        const string text = "Žltý kôň úpäl ďaleko";
        // The text is encoded with the code page named in the config, and both bridges must turn
        // those bytes back into the same text.
        byte[] line = Encoding.GetEncoding(encoding).GetBytes(text);
        InTempDir(codePage, () =>
        {
            var epos = new EposWdll();
            epos.StartLibProc();
            Send(epos.EasyposWrite, line);
            Assert.Equal(text, Reply(epos.EasyposRead));
            EposW32dll.StartLibProc();
            Send(EposW32dll.SellafenWrite, line);
            Assert.Equal(text, Reply(EposW32dll.SellafenRead));
        });
    }

    [Fact]
    public void Eposw32_GetConfigData_PrefersTheFileBesideTheAssembly()
    {
        string beside = Path.Combine(Path.GetDirectoryName(typeof(EposW32dll).Assembly.Location), "eKasa.config");
        InTempDir("cwd", () =>
        {
            // With no file beside the assembly, the file in the working folder is read.
            Assert.Equal("cwd", EposW32dll.GetConfigData("CodePage"));
            WriteConfig(beside, "beside");
            try
            {
                Assert.Equal("beside", EposW32dll.GetConfigData("CodePage"));
                // A key absent from the file yields an empty string.
                Assert.Equal("", EposW32dll.GetConfigData("Missing"));
            }
            finally
            {
                // Deleted so later tests see only the working-folder file again.
                File.Delete(beside);
            }
        });
    }

    [Fact]
    public void Eposw32_LogMsg_AppendsALineACall()
    {
        InTempDir(null, () =>
        {
            EposW32dll.LogMsg("a", "one");
            EposW32dll.LogMsg("b", "two");
            Assert.Equal(new[] { "Dbg: a: one", "Dbg: b: two" }, File.ReadAllLines("sellafen.log"));
        });
    }

    [Fact]
    public void Esc_DropsTheGatheredBytes_ButEposw32KeepsItAfterTn()
    {
        var epos = new EposWdll();
        epos.StartLibProc();
        EposW32dll.StartLibProc();
        // Without the TN prefix, the inner ESC drops "TN;A", leaving only "B", so the code is 1.
        Assert.Equal(1, Send(epos.EasyposWrite, "TN;A\u001bB"));
        Assert.Equal("B", Reply(epos.EasyposRead));
        Assert.Equal(1, Send(EposW32dll.SellafenWrite, "XN;A\u001bB"));
        Assert.Equal("B", Reply(EposW32dll.SellafenRead));
    }

    [Fact]
    public void Semicolon_FirstOnAnEmptyLineIsDropped()
    {
        var epos = new EposWdll();
        epos.StartLibProc();
        EposW32dll.StartLibProc();
        // Send first writes ESC, which empties the line, so each ';' here comes first on an empty
        // line and is dropped.
        Assert.Equal(0, epos.EasyposWrite((byte)';'));
        Assert.Equal(2, Send(epos.EasyposWrite, ";x;"));
        Assert.Equal("x;", Reply(epos.EasyposRead));
        Assert.Equal(0, EposW32dll.SellafenWrite((byte)';'));
        Assert.Equal(2, Send(EposW32dll.SellafenWrite, ";x;"));
        Assert.Equal("x;", Reply(EposW32dll.SellafenRead));
    }

    [Fact]
    public void WAndLForms_SendOnlyTheLowByte()
    {
        var epos = new EposWdll();
        epos.StartLibProc();
        EposW32dll.StartLibProc();
        AssertSendsLowBytesOnly(b => epos.EasyposWriteW((short)b), epos.EasyposRead);
        AssertSendsLowBytesOnly(b => epos.EasyposWriteL(b), epos.EasyposRead);
        AssertSendsLowBytesOnly(b => EposW32dll.SellafenWriteW((short)b), EposW32dll.SellafenRead);
        AssertSendsLowBytesOnly(b => EposW32dll.SellafenWriteL(b), EposW32dll.SellafenRead);
    }

    static void AssertSendsLowBytesOnly(Func<int, short> write, Func<byte> read)
    {
        // 0x011B keeps low byte 0x1B (ESC), 0x0141 gives 'A', 0x10042 gives 'B' and 0x1000D gives
        // CR, so the line is "AB" with code 2.
        write(0x011B);
        write(0x0141);
        write(0x10042);
        Assert.Equal(2, write(0x1000D));
        Assert.Equal("AB", Reply(read));
    }
}
