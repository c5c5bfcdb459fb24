/*
 * Checks two things about the login helper, which is copied into a temporary bundle's
 * Contents/Library/LoginItems folder and run with dotnet: that it starts the bundle's main
 * executable, a script, from the bundle folder, and that it launches nothing while a process whose
 * bundle carries the shipped Info.plist is running.
 */
using System.Diagnostics;

namespace LocalFiles.Tests;

[Collection("Program")]
public class LoginItemHelperTests
{
    private const UnixFileMode Executable = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    [Fact]
    public void Helper_StartsTheMainAppFromItsBundle_UnlessItRuns()
    {
        var bundle = Directory.CreateTempSubdirectory("Edit.app").FullName;
        var helper = Directory.CreateDirectory(Path.Combine(bundle, "Contents/Library/LoginItems/Helper.app/Contents/MacOS")).FullName;
        foreach (var file in new[] { "LoginItemTestHelper.dll", "LoginItemTestHelper.runtimeconfig.json", "MacOS.dll" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(helper, file));
        }
        var main = Path.Combine(Directory.CreateDirectory(Path.Combine(bundle, "Contents/MacOS")).FullName, "LocalFiles.Mac");
        // pwd writes the script's working folder into launched.txt in that folder, so the wait
        // below passes only if the helper started it with the bundle folder as its working
        // directory.
        File.WriteAllText(main, "#!/bin/sh\npwd > launched.txt\n");
        File.SetUnixFileMode(main, Executable);
        var launched = Path.Combine(bundle, "launched.txt");

        Assert.Contains("CHECKING IF MAIN APP OPEN...", RunHelper(helper));
        Wait.Until(() => File.Exists(launched) && File.ReadAllText(launched).Trim() == bundle, "the main app");

        // Another copy of the main app, named by the shipped Info.plist, is running.
        var running = Directory.CreateTempSubdirectory("Running.app").FullName;
        Directory.CreateDirectory(Path.Combine(running, "Contents/MacOS"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Contents/Info.plist"), Path.Combine(running, "Contents/Info.plist"));
        // The stub's RunningApplications resolves /proc/<pid>/exe to this copy, climbs from
        // Contents/MacOS to the bundle and reads its identifier from the plist.
        File.Copy("/usr/bin/sleep", Path.Combine(running, "Contents/MacOS/LocalFiles.Mac"));
        using var other = Process.Start(Path.Combine(running, "Contents/MacOS/LocalFiles.Mac"), "30");
        File.Delete(launched);
        try
        {
            Assert.Contains("Noop: main app already running.", RunHelper(helper));
            // Gives a wrongly started script time to write its file before its absence is checked.
            Thread.Sleep(500);
            Assert.False(File.Exists(launched));
        }
        finally
        {
            other.Kill();
        }
    }

    private static string RunHelper(string folder)
    {
        using var helper = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(folder, "LoginItemTestHelper.dll")) { RedirectStandardOutput = true })!;
        var output = helper.StandardOutput.ReadToEnd();
        Assert.True(helper.WaitForExit(20000));
        return output;
    }
}
