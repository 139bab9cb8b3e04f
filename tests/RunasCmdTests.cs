/*
 * Runs the built ConsoleApp1.exe under mono and checks its exit code, output and side effects,
 * once beside CalronexUpdater.exe and once as a lone copy in a new temporary directory.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class RunasCmdTests
{
    /// <summary>
    /// First throws if no assembly metadata entry has the key ConsoleApp1Dir.
    /// </summary>
    static string BuildDir => typeof(RunasCmdTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "ConsoleApp1Dir").Value;

    static (int code, string output) RunMono(string exe)
    {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\"") { RedirectStandardOutput = true, UseShellExecute = false };
        using var p = Process.Start(info);
        // Reading to the end before WaitForExit keeps a full output pipe from blocking the child
        // while the test waits.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void StartsTheUpdaterBesideItAndExitsWithOne()
    {
        string record = Path.Combine(BuildDir, "CalronexUpdater.started.txt");
        // Deleting the record first means the last assertion passes only on a file written by this
        // run.
        File.Delete(record);
        var (code, output) = RunMono(Path.Combine(BuildDir, "ConsoleApp1.exe"));
        Assert.Equal(1, code);
        Assert.Contains("exeName = " + Path.GetFullPath(BuildDir).TrimEnd('/') + "/CalronexUpdater.exe", output);
        Assert.Contains("write complete\nwrite complete\n", output);
        // the updater inherits the output, which is read to its end once both have exited
        Assert.Contains("CalronexUpdater started", output);
        Assert.StartsWith("CalronexUpdater started", File.ReadAllText(record));
    }

    [Fact]
    public void WithoutTheUpdaterTheStartFailsAndExitsWithZero()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // Only the exe is copied, so no updater sits beside it.
        File.Copy(Path.Combine(BuildDir, "ConsoleApp1.exe"), Path.Combine(dir, "ConsoleApp1.exe"));
        var (code, output) = RunMono(Path.Combine(dir, "ConsoleApp1.exe"));
        Assert.Equal(0, code);
        Assert.EndsWith("write complete\nREAD complete\n", output);
    }
}
