/*
 * Installs or removes a per-user application from one executable that carries a ZIP archive
 * appended to its own file. Main reads the switches and then either runs DoUninstall, or reads the
 * payload with ExtractAppendedZip and replaces the install folder under local application data. It
 * then unpacks the archive there and writes a launcher batch file, an uninstall script, a Start
 * Menu shortcut and an uninstall registry entry, in that order. The shortcut path and registry key
 * are built from the shared constants in several places, so uninstall.cmd and DoUninstall must
 * match what install writes. Main returns 0 on success and 1 on a caught exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;

class Setup {
    const string Product = "NCD";
    const string Port = "4205";
    const string AppTitle = "NCD Workbench";
    /// <summary>
    /// Must equal the bytes the packer writes just before the trailing 8-byte length, or
    /// ExtractAppendedZip rejects the executable.
    /// </summary>
    const string Marker = "AAIAUDIT_SFX_ZIP_V1";

    static int Main(string[] args) {
        bool silent = false;
        bool uninstall = false;
        // Switches are matched case-insensitively and in any order; unknown arguments are ignored,
        // and /UNINSTALL combined with a silent switch gives a quiet uninstall.
        foreach (var arg in args) {
            var u = arg.ToUpperInvariant();
            if (u == "/S" || u == "/SILENT" || u == "/VERYSILENT" || u == "/Q") {
                silent = true;
            }
            if (u == "/UNINSTALL") {
                uninstall = true;
            }
        }

        // The install root is per user, so neither install nor uninstall needs administrator
        // rights.
        var install = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Northwind Labs",
            Product);

        if (uninstall) {
            return DoUninstall(install, silent);
        }

        try {
            if (!silent) {
                Console.WriteLine("Northwind Labs Setup");
                Console.WriteLine("Installing " + AppTitle + " ...");
            }

            // The payload is read and checked before the existing install is touched, so a damaged
            // installer fails without removing the old copy.
            var zipBytes = ExtractAppendedZip();
            if (Directory.Exists(install)) {
                // The old install is moved aside before it is deleted: a locked file makes the move
                // fail whole, so setup stops with the old install intact, not half deleted, and a
                // file the delete leaves behind is no longer in the way of the extraction below.
                var old = install + "-old-" + Guid.NewGuid().ToString("N");
                Directory.Move(install, old);
                try { Directory.Delete(old, true); } catch { }
            }
            Directory.CreateDirectory(install);

            // ExtractToDirectory takes a file path, so the bytes go through a uniquely named temp
            // file that the finally block removes even when extraction throws.
            var tempZip = Path.Combine(Path.GetTempPath(), "nwl-" + Product + "-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(tempZip, zipBytes);
            try {
                // The target folder was just created empty, so extraction cannot collide with
                // files left from the previous install.
                ZipFile.ExtractToDirectory(tempZip, install);
            } finally {
                try { File.Delete(tempZip); } catch { }
            }

            // The scripts are written before the registry entry so that EstimatedSize also counts
            // them.
            var startBat = Path.Combine(install, "start.bat");
            WriteStartBat(startBat, Port);
            WriteUninstallCmd(install);
            CreateShortcut(install);
            WriteUninstallRegistry(install);

            if (!silent) {
                Console.WriteLine("Installed to: " + install);
                Console.WriteLine("Start Menu: Northwind Labs\\" + AppTitle);
                Console.WriteLine("URL after start: http://localhost:" + Port);
                Console.WriteLine("Done.");
            }
            return 0;
        } catch (Exception ex) {
            Console.Error.WriteLine("Setup failed: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// The file layout is [executable][zip][marker][8-byte zip length]. With the 19-byte marker the
    /// tail is 27 bytes, so a 10,000-byte file declaring 9,000 zip bytes yields a payload starting
    /// at offset 10,000 - 27 - 9,000 = 973.
    /// </summary>
    static byte[] ExtractAppendedZip() {
        var exe = typeof(Setup).Assembly.Location;
        using (var fs = File.OpenRead(exe)) {
            long fileLen = fs.Length;
            byte[] markerBytes = Encoding.ASCII.GetBytes(Marker);
            long tailLen = markerBytes.Length + 8;
            // At least one payload byte must precede the tail.
            if (fileLen < tailLen + 1) throw new Exception("Corrupt installer");
            fs.Seek(fileLen - tailLen, SeekOrigin.Begin);
            var tailMarker = new byte[markerBytes.Length];
            if (fs.Read(tailMarker, 0, tailMarker.Length) != tailMarker.Length) throw new Exception("Read marker failed");
            for (int i = 0; i < markerBytes.Length; i++) {
                if (tailMarker[i] != markerBytes[i]) throw new Exception("Marker not found; corrupt Setup.exe");
            }
            var sizeBuf = new byte[8];
            if (fs.Read(sizeBuf, 0, 8) != 8) throw new Exception("Read size failed");
            // The length is decoded in BitConverter's machine byte order, so the packer must write
            // it the same way.
            long zipLen = BitConverter.ToInt64(sizeBuf, 0);
            if (zipLen < 1 || zipLen > fileLen) throw new Exception("Invalid zip length");
            long start = fileLen - tailLen - zipLen;
            if (start < 0) throw new Exception("Invalid zip offset");
            fs.Seek(start, SeekOrigin.Begin);
            var zipBytes = new byte[zipLen];
            int read = 0;
            // Read can return fewer bytes than requested, so it loops until the buffer is full and
            // treats a zero-byte read as truncation.
            while (read < zipBytes.Length) {
                int n = fs.Read(zipBytes, read, zipBytes.Length - read);
                if (n <= 0) throw new Exception("Truncated zip payload");
                read += n;
            }
            // Only the first two bytes of the ZIP signature are checked as a quick sanity test.
            if (zipBytes.Length < 4 || zipBytes[0] != 0x50 || zipBytes[1] != 0x4B) throw new Exception("Payload is not a ZIP");
            return zipBytes;
        }
    }

    static void WriteStartBat(string path, string port) {
        var bat = new StringBuilder();
        bat.AppendLine("@echo off");
        // %~dp0 expands to the script's own folder, so the server starts with the install folder
        // as its working directory wherever it is launched from.
        bat.AppendLine("cd /d \"%~dp0\"");
        bat.AppendLine("set \"NODE=\"");
        // A bundled node.exe under runtime is preferred; otherwise node is looked up on PATH.
        bat.AppendLine("if exist \"%~dp0runtime\\node.exe\" set \"NODE=%~dp0runtime\\node.exe\"");
        bat.AppendLine("if not defined NODE set \"NODE=node\"");
        // Stop any process already listening on the port
        bat.AppendLine("for /f \"tokens=5\" %%p in ('netstat -ano ^| findstr /R /C\":" + port + " .*LISTENING\"') do (");
        bat.AppendLine("  echo Stopping existing process %%p on port " + port + "...");
        bat.AppendLine("  taskkill /PID %%p /F >nul 2>&1");
        bat.AppendLine(")");
        bat.AppendLine("echo Starting NCD at http://localhost:" + port);
        bat.AppendLine("\"%NODE%\" src\\server.js");
        File.WriteAllText(path, bat.ToString());
    }

    static void WriteUninstallCmd(string installRoot) {
        var un = new StringBuilder();
        un.AppendLine("@echo off");
        un.AppendLine("echo Uninstalling " + AppTitle + "...");
        // The shortcut and registry removal mirror DoUninstall, but here they run through
        // PowerShell because the script works without the installer executable.
        un.AppendLine("powershell -NoProfile -ExecutionPolicy Bypass -Command \"$s=[Environment]::GetFolderPath('Programs'); $p=Join-Path $s 'Northwind Labs\\" + AppTitle + ".lnk'; if(Test-Path $p){Remove-Item $p -Force}; Remove-Item 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\NorthwindLabs-" + Product + "' -Recurse -Force -ErrorAction SilentlyContinue\"");
        // Leaving the install folder first lets rd remove it, since a shell whose current
        // directory is inside the folder would block the removal.
        un.AppendLine("cd /d \"%TEMP%\"");
        un.AppendLine("rd /s /q \"" + installRoot + "\"");
        un.AppendLine("echo Done.");
        File.WriteAllText(Path.Combine(installRoot, "uninstall.cmd"), un.ToString());
    }

    static void CreateShortcut(string installRoot) {
        var programs = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            "Northwind Labs");
        Directory.CreateDirectory(programs);
        var lnk = Path.Combine(programs, AppTitle + ".lnk");
        var target = Path.Combine(installRoot, "start.bat");
        // Single quotes are doubled because the paths sit inside PowerShell single-quoted
        // literals.
        var ps = "$ws=New-Object -ComObject WScript.Shell; $s=$ws.CreateShortcut('" +
            lnk.Replace("'", "''") + "'); $s.TargetPath='" + target.Replace("'", "''") +
            "'; $s.WorkingDirectory='" + installRoot.Replace("'", "''") +
            "'; $s.WindowStyle=1; $s.Description='" + AppTitle.Replace("'", "''") + "'; $s.Save()";
        var psi = new ProcessStartInfo {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -Command " + ps,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using (var p = Process.Start(psi)) {
            // Setup waits up to 20 seconds and carries on without checking the exit code, so a
            // failed shortcut does not fail the install.
            if (p != null) p.WaitForExit(20000);
        }
    }

    static void WriteUninstallRegistry(string installRoot) {
        var uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorthwindLabs-" + Product;
        using (var key = Registry.CurrentUser.CreateSubKey(uninstallKey)) {
            key.SetValue("DisplayName", AppTitle);
            key.SetValue("Publisher", "Northwind Labs");
            key.SetValue("InstallLocation", installRoot);
            key.SetValue("DisplayVersion", "2.0.0");
            // The path is quoted because the install root may contain spaces.
            key.SetValue("UninstallString", "\"" + Path.Combine(installRoot, "uninstall.cmd") + "\"");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            try {
                // The size is reported in kilobytes, so 52,428,800 bytes gives 51,200. Math.Min
                // keeps the int cast in range, and any failure just leaves EstimatedSize unset.
                long sizeKb = DirSize(new DirectoryInfo(installRoot)) / 1024;
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
            } catch { }
        }
    }

    static long DirSize(DirectoryInfo d) {
        long size = 0;
        // A folder that cannot be listed contributes what was summed before the error, so the
        // result may undercount instead of throwing.
        try {
            foreach (var fi in d.GetFiles()) size += fi.Length;
            foreach (var sub in d.GetDirectories()) size += DirSize(sub);
        } catch { }
        return size;
    }

    static int DoUninstall(string installRoot, bool silent) {
        try {
            var programs = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "Northwind Labs");
            var lnk = Path.Combine(programs, AppTitle + ".lnk");
            if (File.Exists(lnk)) File.Delete(lnk);
            var uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorthwindLabs-" + Product;
            // Passing false means a missing key is not an error. The shortcut and key are removed
            // before the folder, so a failed folder delete returns 1 with only the files left
            // behind.
            Registry.CurrentUser.DeleteSubKeyTree(uninstallKey, false);
            if (Directory.Exists(installRoot)) Directory.Delete(installRoot, true);
            if (!silent) Console.WriteLine("Uninstalled " + AppTitle);
            return 0;
        } catch (Exception ex) {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
