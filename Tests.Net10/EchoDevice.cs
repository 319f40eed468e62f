/*
 * Starts stubs/serial/echo-device.sh for a device path and waits up to 5 s (100 polls of 50 ms)
 * for that path to appear; Dispose kills the script, waits for it and deletes the path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

// Starts the echo device of stubs/serial at a path and stops it by its own process id.
public sealed class EchoDevice : IDisposable
{
    public readonly string Path;
    readonly Process process;

    public EchoDevice(string path)
    {
        Path = path;
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Climbs parent folders from the base directory until one of them holds stubs.
        while (!Directory.Exists(System.IO.Path.Combine(dir, "stubs")))
            dir = System.IO.Path.GetDirectoryName(dir.TrimEnd('/'));
        var info = new ProcessStartInfo("sh", System.IO.Path.Combine(dir, "stubs/serial/echo-device.sh") + " " + path);
        info.UseShellExecute = false;
        process = Process.Start(info);
        for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(50);
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        File.Delete(Path);
    }
}
