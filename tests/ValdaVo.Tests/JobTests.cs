/*
 * Runs the test assembly's own App executable as a child process in its --selftest and --sample
 * modes, each against a fresh temporary folder, and checks the exit code plus the printed output
 * or the saved picture. Run waits up to two minutes and kills the process if it has not exited. A
 * test deletes its folder only after its assertions pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ValdaVo.Tests {
// the built ValdaVo.exe in its own --selftest and --sample modes; a hang fails instead of blocking
public class JobTests
{
    static async Task<Tuple<int, string>> Run(string args) {
        var si = new ProcessStartInfo(typeof(App).Assembly.Location, args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(si)) {
            // Standard output is drained before waiting, so a child that fills the pipe buffer
            // cannot stall and be reported as a hang.
            var output = p.StandardOutput.ReadToEndAsync();
            bool exited = p.WaitForExit(120000);
            if (!exited) p.Kill();
            Assert.True(exited, "ValdaVo.exe " + args + " hung");
            return Tuple.Create(p.ExitCode, await output);
        }
    }

    static string Temp() {
        // A random name gives each test its own empty folder.
        string tmp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(tmp);
        return tmp;
    }

    [Fact]
    public async Task SelfTestSearchesReplacesAndUndoes() {
        string tmp = Temp();
        var r = await Run("--selftest \"" + tmp + "\"");
        Assert.Equal(0, r.Item1);
        Assert.Contains("OK selftest", r.Item2);
        Directory.Delete(tmp, true);
    }

    [Fact]
    public async Task SampleSavesAPictureAfterTheSearch() {
        string tmp = Temp(), png = Path.Combine(tmp, "s.png");
        var r = await Run("--sample \"" + tmp + "\" \"" + png + "\"");
        Assert.Equal(0, r.Item1);
        Assert.True(File.Exists(png));
        Directory.Delete(tmp, true);
    }
}
}
