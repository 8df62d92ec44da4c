using System.Diagnostics;
using System.Reflection;

namespace TrayStatus.Tests;

/// <summary>The tray program as Mono runs it, on its own virtual X display.</summary>
public class SingleInstanceTests
{
    [Fact]
    public void A_second_start_exits_at_once_while_the_first_keeps_running()
    {
        var exe = typeof(SingleInstanceTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "TrayExe").Value!;
        Assert.True(File.Exists(exe), $"{exe} was not built");
        var temp = Directory.CreateTempSubdirectory("tray-test").FullName;

        using var xvfb = Start("Xvfb", "-displayfd 1 -screen 0 640x200x24", null, temp);
        Process? first = null;
        try
        {
            var display = ":" + xvfb.StandardOutput.ReadLine();
            first = Start("mono", $"\"{exe}\"", display, temp);
            // The first start reaches its message loop with the icon showing the service state.
            Thread.Sleep(4000);
            if (first.HasExited)
            {
                Assert.Fail("the first start ended: " + first.StandardError.ReadToEnd());
            }

            using var second = Start("mono", $"\"{exe}\"", display, temp);
            Assert.True(second.WaitForExit(15000), "the second start kept running");
            Assert.Equal(0, second.ExitCode);
            Assert.False(first.HasExited, "the first start ended with the second");
        }
        finally
        {
            // Closing the display also ends a start that kept running.
            first?.Kill();
            xvfb.Kill();
            Directory.Delete(temp, true);
        }
    }

    private static Process Start(string program, string arguments, string? display, string temp)
    {
        var info = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        if (display is not null)
        {
            info.Environment["DISPLAY"] = display;
        }

        // A temp folder of its own, so a tray already running for this user does not count as the first start.
        info.Environment["TMPDIR"] = temp;
        try
        {
            return Process.Start(info)!;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            throw new InvalidOperationException(
                $"'{program}' could not be started ({e.Message}): install Debian's mono-runtime, "
                + "libmono-system-windows-forms4.0-cil, libmono-system-serviceprocess4.0-cil, libgdiplus and xvfb (see .ci/run)", e);
        }
    }
}
