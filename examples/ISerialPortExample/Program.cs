/*
 * Opens a serial port at 9600 and logs to the given file. It sends a line and reads one back,
 * queues two commands, then prints any bytes waiting and the log.
 */
using System;
using System.IO;
using System.Threading;
using ISerialPort;

// Usage: ISerialPortExample.exe <port> <log file>
class Program
{
    static int Main(string[] args)
    {
        var port = new SPort();
        string err;
        // Returns exit code 1 when the port cannot be opened.
        if (!port.bOpenSerialPort(args[0], 9600, out err))
        {
            Console.WriteLine("open failed: " + err);
            return 1;
        }
        port.setLogFile(args[1]);
        port.iWriteLine("hello device");
        Console.WriteLine("line: " + port.sReadLine());

        port.iWriteNew("query", new byte[] { 0x01, 0x03, 0x00, 0x10 }, 200);
        port.iWriteNew("reset", new byte[] { 0x05, 0xff }, 200);
        // Leaves time for both queued commands to be sent and answered before reading.
        Thread.Sleep(1000);
        byte[] datas;
        if (port.IsReadComData(out datas))
            Console.WriteLine("bytes: " + BitConverter.ToString(datas));
        port.CloseSerialPort();

        Console.WriteLine("--- " + args[1]);
        using (var reader = new StreamReader(new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            Console.Write(reader.ReadToEnd());
        return 0;
    }
}
