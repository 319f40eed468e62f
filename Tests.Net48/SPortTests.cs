/*
 * Tests SPort against an echo device placed at a free /dev/ttyUSB name. Open asserts with the
 * error text, and Read gathers polled chunks until it has a given byte count. One test covers raw,
 * line and queued writes and their log. Another covers reopening after a close, and a third the
 * DataReceived event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using ISerialPort;
using Xunit;

// Against the echo device, linked under /dev/ttyUSB<n> so that SerialPort.GetPortNames lists it.
public class SPortTests : IDisposable
{
    readonly EchoDevice device = new EchoDevice(FreeTtyUsb());
    readonly SPort port = new SPort();

    static string FreeTtyUsb()
    {
        // Numbering starts at 40 and moves up to the first name not yet taken.
        int n = 40;
        while (File.Exists("/dev/ttyUSB" + n)) n++;
        return "/dev/ttyUSB" + n;
    }

    public void Dispose()
    {
        port.CloseSerialPort();
        device.Dispose();
    }

    void Open()
    {
        string err;
        Assert.True(port.bOpenSerialPort(device.Path, 9600, out err), err);
    }

    byte[] Read(int count)
    {
        var all = new List<byte>();
        byte[] datas;
        // At most 250 polls, sleeping 20 ms only after an empty one, so about 5 s before it
        // returns with fewer bytes.
        for (int i = 0; i < 250 && all.Count < count; i++)
        {
            if (port.IsReadComData(out datas)) all.AddRange(datas);
            else Thread.Sleep(20);
        }
        return all.ToArray();
    }

    [Fact]
    public void Writes_reads_lines_and_queued_commands_with_their_log()
    {
        Open();
        Assert.Equal(device.Path, port.getSerialPortName());
        Assert.Equal(9600, port.getBaudRate());
        string log = Path.GetTempFileName();
        // Queued commands are logged to this file.
        port.setLogFile(log);

        Assert.Equal(0, port.iWrite(new byte[] { 0x10, 0x20, 0x30 }));
        Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, Read(3));
        Assert.Equal(0, port.iWriteLine("hello"));
        Assert.Equal("hello", port.sReadLine());

        // iWriteNew queues each command. getRemainCmdCount falls to 0 once all three are sent, and
        // the echoes arrive in queue order.
        Assert.Equal(0, port.iWriteNew("first", new byte[] { 0x01, 0x02 }, 50));
        Assert.Equal(0, port.iWriteNew("second", new byte[] { 0x03 }, 50));
        Assert.Equal(0, port.iWriteNew("third", new byte[] { 0x0a, 0xff }, 50));
        for (int i = 0; i < 100 && port.getRemainCmdCount() > 0; i++) Thread.Sleep(20);
        Assert.Equal(0, port.getRemainCmdCount());
        Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x0a, 0xff }, Read(5));

        // Gives the log time to take the last entries before it is read.
        Thread.Sleep(200);
        // FileShare.ReadWrite lets the read share the file with a writer that still holds it open.
        using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        {
            string text = reader.ReadToEnd();
            // Each entry is the command name in 【】 followed by its bytes as lowercase hex,
            // separated by spaces.
            Assert.Contains("【first】01 02", text);
            Assert.Contains("【second】03", text);
            Assert.Contains("【third】0a ff", text);
        }
        File.Delete(log);
    }

    [Fact]
    public void Reopen_keeps_the_port_name_so_the_port_can_be_closed_again()
    {
        Open();
        Assert.True(port.bReOpenSerialPort());
        Assert.Equal(device.Path, port.getSerialPortName());
        port.CloseSerialPort();
        // Closing clears the reported name, yet bReOpenSerialPort still finds the port, so SPort
        // keeps the last name apart from it.
        Assert.Equal("", port.getSerialPortName());
        Assert.True(port.bReOpenSerialPort());
        Assert.Equal(device.Path, port.getSerialPortName());
        Assert.Equal(0, port.iWriteNew("again", new byte[] { 0x42 }, 50));
        Assert.Equal(new byte[] { 0x42 }, Read(1));
        port.CloseSerialPort();
        // A closed port refuses writes with -1.
        Assert.Equal(-1, port.iWrite(new byte[] { 1 }));

        string err;
        Assert.False(new SPort().bOpenSerialPort(device.Path + "-missing", 9600, out err));
        Assert.NotEqual("", err);
    }

    [Fact]
    public void DataReceived_gives_the_port_name_the_bytes_and_status_1()
    {
        Open();
        string name = null;
        byte[] got = null;
        int statu = 0;
        port.DataReceived += (portName, datas, iStatu) => { name = portName; got = datas; statu = iStatu; };
        Assert.Equal(0, port.iWrite(Encoding.ASCII.GetBytes("ping")));
        // Gives the echo time to reach the port before the handler reads it.
        Thread.Sleep(300);
        // Mono never raises SerialPort.DataReceived, so the test calls SPort's handler as the
        // framework would once the device has sent data.
        typeof(SPort).GetMethod("Com_DataReceived", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(port, new object[] { null, null });
        Assert.Equal(device.Path, name);
        Assert.Equal("ping", Encoding.ASCII.GetString(got));
        Assert.Equal(1, statu);
    }
}
