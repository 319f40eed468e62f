/*
 * Tests iSerialPort against an echo device. xUnit builds a new instance for each test, so every
 * test gets its own temp device path and port. Dispose closes the port before it stops the device.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using SerialPortInterface;
using Xunit;

public class iSerialPortTests : IDisposable
{
    readonly EchoDevice device = new EchoDevice(Path.Combine(Path.GetTempPath(), "echo-" + Guid.NewGuid().ToString("N")));
    readonly iSerialPort port = new iSerialPort();

    public void Dispose()
    {
        port.CloseSerialPort();
        device.Dispose();
    }

    [Fact]
    public void Open_send_and_request_reply_through_the_echo_device()
    {
        Assert.True(port.bOpenSerialPort(device.Path, 9600));
        Assert.True(port.IsOpen());
        Assert.Equal(device.Path, port.getPortName());
        Assert.Equal(9600, port.getBaudRate());
        // The next test expects 7 at 19200, so this value halves when the rate doubles.
        Assert.Equal(14, port.get_UseTimes(10));

        var arrived = new MemoryStream();
        // The same lock guards the handler's writes and the later read of the stream.
        port.AcceptData += bytes => { lock (arrived) arrived.Write(bytes, 0, bytes.Length); };
        byte[] hello = Encoding.ASCII.GetBytes("hello");
        Assert.Equal(0, port.iSendData(hello));
        // Polls for up to 2 s (100 times 20 ms) until all five echoed bytes have arrived.
        for (int i = 0; i < 100 && arrived.Length < hello.Length; i++) Thread.Sleep(20);
        lock (arrived) Assert.Equal(hello, arrived.ToArray());

        byte[] request = { 0x01, 0x03, 0x00, 0x10, 0xFF };
        byte[] reply;
        // The echo returns the request unchanged, so the reply count equals the five bytes sent.
        Assert.Equal(request.Length, port.iSendData(request, 200, out reply));
        Assert.Equal(request, reply);
    }

    [Fact]
    public void SetBaudRate_applies_while_open()
    {
        port.setBaudRate(19200);
        // The rate was set before opening, and this gives 0.
        Assert.Equal(0, port.get_UseTimes(10));
        Assert.True(port.bOpenSerialPort(device.Path, 9600));
        port.setBaudRate(19200);
        Assert.Equal(19200, port.getBaudRate());
        Assert.Equal(7, port.get_UseTimes(10));
    }

    [Fact]
    public void Missing_port_and_closed_port_fail()
    {
        string err;
        Assert.False(port.bOpenSerialPort(device.Path + "-missing", 9600, out err));
        Assert.NotEqual("", err);

        Assert.True(port.bOpenSerialPort(device.Path, 9600));
        port.CloseSerialPort();
        Assert.False(port.IsOpen());
        byte[] reply;
        Assert.Equal(-1, port.iSendData(new byte[] { 1 }));
        Assert.Equal(-1, port.iSendData(new byte[] { 1 }, 50, out reply));
    }
}
