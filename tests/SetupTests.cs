/*
 * Runs the packed installer end to end and checks what it leaves on disk. Pack builds a throwaway
 * app folder and turns it into an installer through pack.sh, and Run executes that installer under
 * Mono, capturing its exit code, stdout and stderr. Tests then check the extracted files, the
 * generated scripts, the shortcut and the Mono registry entry. They also cover reinstall, the
 * silent and uninstall switches, and hand-built corrupt installers.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using Xunit;

// Each test packs the built Setup.exe with pack.sh and runs it under Mono as a user does, with
// HOME and the working directory in a fresh temporary folder and stubs/ first on PATH.
public class SetupTests : IDisposable
{
    /// <summary>
    /// Climbs four directory levels from the test binary folder to reach the repository root, where
    /// pack.sh, stubs/ and src/ live.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string BuiltSetup = Path.Combine(Root, "src/bin/Debug/net48/Setup.exe");
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty home, which
    /// Dispose deletes afterwards.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("setup-test-").FullName;

    string InstallRoot => Path.Combine(home, ".local/share/AI Assurance/CRA");
    string Shortcut => Path.Combine(home, "AI Assurance/CRA Cyber Resilience Workbench.lnk");
    string RegistryKey => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/pellelix-cra");

    public void Dispose() => Directory.Delete(home, true);

    /// <summary>
    /// Each file's content is its own relative path, so later assertions can tell from the text
    /// which source file ended up where.
    /// </summary>
    string Pack(string name, params string[] appFiles)
    {
        var app = Path.Combine(home, name);
        foreach (var f in appFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(app, f))!);
            File.WriteAllText(Path.Combine(app, f), f);
        }
        var exe = Path.Combine(home, name + ".exe");
        var psi = new ProcessStartInfo(Path.Combine(Root, "pack.sh")) { ArgumentList = { BuiltSetup, app, exe } };
        // A non-zero exit from pack.sh fails the test here, before any installer is run.
        using (var p = Process.Start(psi)!) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
        return exe;
    }

    (int Code, string Out, string Err) Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = home, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        // The colon separator assumes a Unix PATH, matching the use of mono and pack.sh.
        psi.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using var p = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read, so a child that fills one pipe's
        // buffer cannot block while the other is being read.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    [Fact]
    public void InstallExtractsTheAppAndWritesScriptsShortcutAndRegistryEntry()
    {
        var r = Run(Pack("app", "src/server.js", "src/lib/util.js", "public/index.html"));

        Assert.Equal(0, r.Code);
        Assert.Contains("Installed to: " + InstallRoot, r.Out);
        Assert.Contains("http://localhost:4204", r.Out);
        Assert.Equal("public/index.html", File.ReadAllText(Path.Combine(InstallRoot, "public/index.html")));
        Assert.Equal("src/lib/util.js", File.ReadAllText(Path.Combine(InstallRoot, "src/lib/util.js")));
        var bat = File.ReadAllText(Path.Combine(InstallRoot, "start.bat"));
        Assert.Contains("\"%NODE%\" src\\server.js", bat);
        Assert.Contains("findstr /R /C\":4204 .*LISTENING\"", bat);
        Assert.Contains("taskkill /PID %%p", bat);
        Assert.Contains("rd /s /q \"" + InstallRoot + "\"", File.ReadAllText(Path.Combine(InstallRoot, "uninstall.cmd")));
        Assert.Contains(Path.Combine(InstallRoot, "start.bat"), File.ReadAllText(Shortcut));
        // Turns the key's values.xml into a name-to-text map; a repeated value name would make
        // ToDictionary throw.
        var values = XDocument.Load(Path.Combine(RegistryKey, "values.xml")).Root!.Elements("value")
            .ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
        Assert.Equal(InstallRoot, values["InstallLocation"]);
        Assert.Equal("\"" + Path.Combine(InstallRoot, "uninstall.cmd") + "\"", values["UninstallString"]);
    }

    [Fact]
    public void ReinstallClearsFilesOfTheEarlierInstall()
    {
        // v1 ships src/old.js and v2 does not, so old.js surviving would show that the earlier
        // install was left in place.
        Assert.Equal(0, Run(Pack("v1", "src/server.js", "src/old.js")).Code);
        Assert.Equal(0, Run(Pack("v2", "src/server.js")).Code);

        Assert.True(File.Exists(Path.Combine(InstallRoot, "src/server.js")));
        Assert.False(File.Exists(Path.Combine(InstallRoot, "src/old.js")));
    }

    [Fact]
    public void SilentSwitchInAnyCaseInstallsWithoutOutput()
    {
        // The switch is passed in lower case to check that it is matched regardless of case.
        var r = Run(Pack("app", "src/server.js"), "/verysilent");

        Assert.Equal(0, r.Code);
        Assert.Equal("", r.Out);
        Assert.True(File.Exists(Path.Combine(InstallRoot, "src/server.js")));
    }

    [Fact]
    public void UninstallRemovesShortcutRegistryKeyAndFolderAndCanBeRepeated()
    {
        var exe = Pack("app", "src/server.js");
        Assert.Equal(0, Run(exe).Code);

        var r = Run(exe, "/UNINSTALL");

        Assert.Equal(0, r.Code);
        Assert.Contains("Uninstalled CRA Cyber Resilience Workbench", r.Out);
        Assert.False(File.Exists(Shortcut));
        Assert.False(Directory.Exists(RegistryKey));
        Assert.False(Directory.Exists(InstallRoot));
        // A second uninstall, run when nothing is left to remove, must still exit 0.
        Assert.Equal(0, Run(exe, "/UNINSTALL").Code);
    }

    [Fact]
    public void BrokenInstallersFailWithTheirReason()
    {
        var setup = File.ReadAllBytes(BuiltSetup);
        var marker = Encoding.ASCII.GetBytes("AAIAUDIT_SFX_ZIP_V1");
        string Write(string name, params byte[][] parts)
        {
            var path = Path.Combine(home, name);
            File.WriteAllBytes(path, parts.SelectMany(b => b).ToArray());
            return path;
        }
        // Appends payload bytes, the marker and an eight-byte length to a real Setup.exe. Here the
        // length 5 matches "hello", so only the ZIP check can reject it.
        var notZip = Write("notzip.exe", setup, Encoding.ASCII.GetBytes("hello"), marker, BitConverter.GetBytes(5L));
        // No payload, and a length of long.MaxValue that cannot fit in the file, so the length
        // check fails.
        var tooLong = Write("toolong.exe", setup, marker, BitConverter.GetBytes(long.MaxValue));

        // The unmodified Setup.exe has no marker appended. Each case must exit 1 with exactly its
        // reason on stderr.
        foreach (var (exe, reason) in new[] { (BuiltSetup, "Marker not found; corrupt Setup.exe"), (notZip, "Payload is not a ZIP"), (tooLong, "Invalid zip length") })
        {
            var r = Run(exe);
            Assert.Equal(1, r.Code);
            Assert.Equal("Setup failed: " + reason, r.Err.TrimEnd());
        }
    }
}
