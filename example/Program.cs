using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EposW;
using Eposw32;

// Does the POS program's part: starts both bridges, then sends each line of standard input
// through both, byte by byte, and prints the device's code and reply.
class Program
{
    const byte ESC = 0x1B, CR = 0x0D;

    static void Main()
    {
        var epos = new EposWdll();
        Console.WriteLine("EposW start: " + epos.StartLibProc());
        Console.WriteLine("Eposw32 start: " + EposW32dll.StartLibProc());
        Console.WriteLine("CodePage: " + EposW32dll.GetConfigData("CodePage"));

        Stream input = Console.OpenStandardInput();
        for (byte[] line = ReadLine(input); line != null; line = ReadLine(input))
        {
            Console.WriteLine("EposW: " + Send(epos.EasyposWrite, epos.EasyposRead, line));
            Console.WriteLine("Eposw32: " + Send(EposW32dll.SellafenWrite, EposW32dll.SellafenRead, line));
            EposW32dll.LogMsg("line", Encoding.Default.GetString(line));
        }

        epos.ExitLibProc();
        EposW32dll.ExitLibProc();
    }

    static string Send(Func<byte, short> write, Func<byte> read, byte[] line)
    {
        write(ESC);
        foreach (byte b in line)
            write(b);
        short rc = write(CR);
        var reply = new List<byte>();
        for (byte b = read(); b != CR; b = read())
            reply.Add(b);
        return rc + " " + Encoding.Default.GetString(reply.ToArray());
    }

    // The bytes up to the next LF, without it; null at the end of input.
    static byte[] ReadLine(Stream input)
    {
        var line = new MemoryStream();
        int b;
        while ((b = input.ReadByte()) != -1 && b != '\n')
            line.WriteByte((byte)b);
        return b == -1 && line.Length == 0 ? null : line.ToArray();
    }
}
