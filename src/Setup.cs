/*
 * Installs a bundled application for the current user by reading a ZIP payload appended to the
 * running executable and unpacking it under the local application data folder. Main parses
 * switches, then either hands off to DoUninstall or runs the install path. That path extracts the
 * payload, wipes and recreates the target folder, unzips, writes start.bat and uninstall.cmd, adds
 * a Start Menu shortcut, and writes an uninstall registry entry. The shortcut and registry entry
 * point at files written earlier, so those steps must come last. Any exception ends the install
 * with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;

internal class Setup
{
    const string Product = "CRA";
    const string Port = "4204";
    const string AppTitle = "CRA Cyber Resilience Workbench";
    /// <summary>
    /// ExtractAppendedZip expects these ASCII bytes just before the trailing 8-byte length, so
    /// whatever packs the installer must write the same tag.
    /// </summary>
    const string Marker = "AAIAUDIT_SFX_ZIP_V1";
    static int Main(string[] args)
    {
        bool silent = false, uninstall = false;
        foreach (var a in args)
        {
            var u = a.ToUpperInvariant();
            // Switches match case-insensitively; the quiet forms only suppress console progress,
            // while failures still go to stderr.
            if (u == "/S" || u == "/SILENT" || u == "/VERYSILENT" || u == "/Q") silent = true;
            if (u == "/UNINSTALL") uninstall = true;
        }
        var installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AI Assurance", Product);
        // This returns before the try block, so uninstall errors are handled inside DoUninstall.
        if (uninstall) return DoUninstall(installRoot, silent);
        try
        {
            if (!silent)
            {
                Console.WriteLine("AI Assurance Setup");
                Console.WriteLine("Installing {0} ...", AppTitle);
            }
            // The payload is read before the old folder is deleted, so a corrupt installer fails
            // without touching an existing install.
            var payload = ExtractAppendedZip();
            if (Directory.Exists(installRoot))
            {
                // Delete failures are swallowed; leftover files may then make extraction throw,
                // which reaches the outer catch.
                try { Directory.Delete(installRoot, true); } catch { }
            }
            Directory.CreateDirectory(installRoot);
            // A GUID in the name keeps concurrent runs from sharing a temp file, and the finally
            // removes it whether or not extraction succeeds.
            var tmpZip = Path.Combine(Path.GetTempPath(), "aia-" + Product + "-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(tmpZip, payload);
            try { ZipFile.ExtractToDirectory(tmpZip, installRoot); }
            finally { try { File.Delete(tmpZip); } catch { } }
            var bat = Path.Combine(installRoot, "start.bat");
            WriteStartBat(bat, Port);
            WriteUninstallCmd(installRoot);
            CreateShortcut(installRoot);
            WriteUninstallRegistry(installRoot);
            if (!silent)
            {
                Console.WriteLine("Installed to: " + installRoot);
                Console.WriteLine("Start Menu: AI Assurance\\" + AppTitle);
                Console.WriteLine("URL after start: http://localhost:" + Port);
                Console.WriteLine("Done.");
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Setup failed: " + ex.Message);
            return 1;
        }
    }

    static byte[] ExtractAppendedZip()
    {
        // The executable's own file is expected to end as program bytes, then ZIP bytes, then the
        // marker, then an 8-byte ZIP length.
        var self = typeof(Setup).Assembly.Location;
        using (var fs = File.OpenRead(self))
        {
            long len = fs.Length;
            var marker = Encoding.ASCII.GetBytes(Marker);
            // The tail is the marker plus the length field; with the 19-byte marker that is 27, so
            // a 1,000,000-byte file with zipLen 400,000 puts the marker at 999,973 and the ZIP at
            // offset 599,973.
            long tail = marker.Length + 8;
            if (len < tail + 1) throw new Exception("Corrupt installer");
            fs.Seek(len - tail, SeekOrigin.Begin);
            var markerRead = new byte[marker.Length];
            if (fs.Read(markerRead, 0, markerRead.Length) != markerRead.Length) throw new Exception("Read marker failed");
            for (int i = 0; i < marker.Length; i++)
                if (markerRead[i] != marker[i]) throw new Exception("Marker not found; corrupt Setup.exe");
            var szBuf = new byte[8];
            if (fs.Read(szBuf, 0, 8) != 8) throw new Exception("Read size failed");
            // BitConverter uses the machine's byte order, which is little-endian on usual Windows
            // hardware.
            long zipLen = BitConverter.ToInt64(szBuf, 0);
            if (zipLen < 1 || zipLen > len) throw new Exception("Invalid zip length");
            long offset = len - tail - zipLen;
            if (offset < 0) throw new Exception("Invalid zip offset");
            fs.Seek(offset, SeekOrigin.Begin);
            var data = new byte[zipLen];
            int got = 0;
            // Stream.Read may return fewer bytes than asked, so this loops until the payload is
            // complete; a zero read means the file is shorter than the stored length claims.
            while (got < data.Length)
            {
                int n = fs.Read(data, got, data.Length - got);
                if (n <= 0) throw new Exception("Truncated zip payload");
                got += n;
            }
            // Only the "PK" signature in the first two bytes is checked; damage further in
            // surfaces later from ExtractToDirectory.
            if (data.Length < 4 || data[0] != 0x50 || data[1] != 0x4B) throw new Exception("Payload is not a ZIP");
            return data;
        }
    }

    static void WriteStartBat(string path, string port)
    {
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // %~dp0 is the script's own folder, so the relative paths below work whatever directory
        // the shortcut or user starts from.
        sb.AppendLine("cd /d \"%~dp0\"");
        sb.AppendLine("set \"NODE=\"");
        // A bundled runtime\node.exe is preferred, with node from PATH as the fallback.
        sb.AppendLine("if exist \"%~dp0runtime\\node.exe\" set \"NODE=%~dp0runtime\\node.exe\"");
        sb.AppendLine("if not defined NODE set \"NODE=node\"");
        // The fifth netstat column is the PID, and every process listening on the port is
        // force-killed so the server can bind it.
        sb.AppendLine("for /f \"tokens=5\" %%p in ('netstat -ano ^| findstr /R /C\":" + port + " .*LISTENING\"') do (");
        sb.AppendLine("  echo Stopping existing process %%p on port " + port + "...");
        sb.AppendLine("  taskkill /PID %%p /F >nul 2>&1");
        sb.AppendLine(")");
        sb.AppendLine("echo Starting CRA at http://localhost:" + port);
        sb.AppendLine("\"%NODE%\" src\\server.js");
        File.WriteAllText(path, sb.ToString());
    }

    static void WriteUninstallCmd(string installRoot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("echo Uninstalling " + AppTitle + "...");
        // The shortcut path and registry key here must match CreateShortcut and
        // WriteUninstallRegistry, or uninstall leaves them behind.
        sb.AppendLine("powershell -NoProfile -ExecutionPolicy Bypass -Command \"$s=[Environment]::GetFolderPath('Programs'); $p=Join-Path $s 'AI Assurance\\" + AppTitle + ".lnk'; if(Test-Path $p){Remove-Item $p -Force}; Remove-Item 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PelleLix-" + Product + "' -Recurse -Force -ErrorAction SilentlyContinue\"");
        // Moving to %TEMP% first keeps the prompt's current directory out of the folder that rd
        // then removes.
        sb.AppendLine("cd /d \"%TEMP%\"");
        sb.AppendLine("rd /s /q \"" + installRoot + "\"");
        sb.AppendLine("echo Done.");
        File.WriteAllText(Path.Combine(installRoot, "uninstall.cmd"), sb.ToString());
    }

    static void CreateShortcut(string installRoot)
    {
        var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AI Assurance");
        Directory.CreateDirectory(startMenu);
        var lnkPath = Path.Combine(startMenu, AppTitle + ".lnk");
        var startBat = Path.Combine(installRoot, "start.bat");
        // Single quotes are doubled because each value sits inside a PowerShell single-quoted
        // string.
        var psScript =
            "$ws=New-Object -ComObject WScript.Shell; $s=$ws.CreateShortcut('" + lnkPath.Replace("'", "''") + "'); " +
            "$s.TargetPath='" + startBat.Replace("'", "''") + "'; $s.WorkingDirectory='" + installRoot.Replace("'", "''") + "'; " +
            "$s.WindowStyle=1; $s.Description='" + AppTitle.Replace("'", "''") + "'; $s.Save()";
        var psi = new ProcessStartInfo();
        psi.FileName = "powershell.exe";
        psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -Command " + psScript;
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        // Waits up to 20 seconds; neither exit code nor timeout is checked, so a failed shortcut
        // does not fail the install.
        using (var p = Process.Start(psi)) { if (p != null) p.WaitForExit(20000); }
    }

    static void WriteUninstallRegistry(string installRoot)
    {
        // The key lives under HKCU, so no elevation is needed; uninstall.cmd and DoUninstall
        // delete this same path.
        var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelleLix-" + Product;
        using (var k = Registry.CurrentUser.CreateSubKey(keyPath))
        {
            k.SetValue("DisplayName", AppTitle);
            k.SetValue("Publisher", "AI Assurance");
            k.SetValue("InstallLocation", installRoot);
            k.SetValue("DisplayVersion", "2.0.0");
            // The path is quoted because the install folder may contain spaces.
            k.SetValue("UninstallString", "\"" + Path.Combine(installRoot, "uninstall.cmd") + "\"");
            k.SetValue("NoModify", 1);
            k.SetValue("NoRepair", 1);
            // Size goes in KiB, clamped to the int range for a DWORD; any failure leaves the value
            // unset without failing the install.
            try { long kb = DirSize(new DirectoryInfo(installRoot)) / 1024; k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord); } catch { }
        }
    }

    /// <summary>
    /// Sums file lengths recursively; if a folder can't be read, only what was counted before the
    /// error is kept.
    /// </summary>
    static long DirSize(DirectoryInfo d)
    {
        long n = 0;
        try
        {
            foreach (var f in d.GetFiles()) n += f.Length;
            foreach (var sub in d.GetDirectories()) n += DirSize(sub);
        }
        catch { }
        return n;
    }

    static int DoUninstall(string installRoot, bool silent)
    {
        try
        {
            var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AI Assurance");
            var lnk = Path.Combine(startMenu, AppTitle + ".lnk");
            if (File.Exists(lnk)) File.Delete(lnk);
            var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelleLix-" + Product;
            // Passing false means a missing key raises no exception; an exception at any earlier
            // or later step skips the rest and returns 1.
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            if (Directory.Exists(installRoot)) Directory.Delete(installRoot, true);
            if (!silent) Console.WriteLine("Uninstalled " + AppTitle);
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }
}
