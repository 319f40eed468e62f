/*
 * Drives the ReplaceFileGrogram updater end to end. The constructor writes a copy list and a start
 * script beside the exe. RunUpdater runs the updater under mono with a parent id, then checks the
 * moved files and the script's arguments. Dispose removes all of it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Runs the built updater as its users do: mono ReplaceFileGrogram.exe parentPid listFile program 0.
public class ReplaceFileGrogramTests : IDisposable
{
    readonly string exe = typeof(ReplaceFileGrogram.FrmMain).Assembly.Location;
    readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string list = "list-" + Guid.NewGuid().ToString("N") + ".txt";
    readonly string script = "start-" + Guid.NewGuid().ToString("N") + ".sh";

    public ReplaceFileGrogramTests()
    {
        Directory.CreateDirectory(work);
        string dir = Path.GetDirectoryName(exe);
        // Each line is source,target: s1 overwrites t1, s2 creates t2, the blank line breaks
        // nothing, and s3 targets a folder that does not exist.
        File.WriteAllText(Path.Combine(dir, list), string.Format("{0}/s1,{0}/t1\n{0}/s2,{0}/t2\n\n{0}/s3,{0}/no-such-folder/t3\n", work));
        // The start script records the arguments it is launched with in work/args.
        File.WriteAllText(Path.Combine(dir, script), "#!/bin/sh\necho \"$@\" > " + work + "/args\n");
        Process.Start("chmod", "+x " + Path.Combine(dir, script)).WaitForExit();
        File.WriteAllText(work + "/s1", "one");
        File.WriteAllText(work + "/s2", "two");
        File.WriteAllText(work + "/s3", "kept");
        File.WriteAllText(work + "/t1", "old");
    }

    public void Dispose()
    {
        File.Delete(Path.Combine(Path.GetDirectoryName(exe), list));
        File.Delete(Path.Combine(Path.GetDirectoryName(exe), script));
        Directory.Delete(work, true);
    }

    void RunUpdater(int parentPid)
    {
        // The list and the script are passed by bare file name, and both were written beside the
        // exe.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + parentPid + " " + list + " " + script + " 0");
        info.UseShellExecute = false;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        Process updater = Process.Start(info);
        Assert.True(updater.WaitForExit(30000), "the updater did not exit by itself");
        Assert.Equal(0, updater.ExitCode);

        Assert.Equal("one", File.ReadAllText(work + "/t1"));
        Assert.Equal("two", File.ReadAllText(work + "/t2"));
        Assert.False(File.Exists(work + "/s1"));
        Assert.False(File.Exists(work + "/s2"));
        // A source whose copy fails stays.
        Assert.Equal("kept", File.ReadAllText(work + "/s3"));
        // The script may start after the updater has exited, so its output is polled for up to 5
        // s.
        for (int i = 0; i < 100 && !File.Exists(work + "/args"); i++) Thread.Sleep(50);
        // The program is started with @@@ and the updater's own process id.
        Assert.Equal("@@@ " + updater.Id, File.ReadAllText(work + "/args").Trim());
    }

    [Fact]
    public void Ends_the_parent_replaces_the_files_and_starts_the_program()
    {
        Process parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
        RunUpdater(parent.Id);
        // The sleep 60 parent has been ended by the updater long before its minute runs out.
        Assert.True(parent.WaitForExit(5000));
    }

    [Fact]
    public void A_parent_id_of_no_process_still_replaces_and_starts()
    {
        Process gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
        gone.WaitForExit();
        RunUpdater(gone.Id);
    }
}
