/*
 * Installs and uninstalls the host for the current user. Install copies the bundle from the
 * running folder into Program.InstallDirectory and creates desktop and Start-menu shortcuts
 * through the WScript.Shell COM object. It then removes other listed shortcuts that point at the
 * same executable and writes an uninstall entry in the registry. Uninstall removes those shortcuts
 * and the registry entry, then hands folder deletion to a hidden PowerShell process. Both first
 * probe the host's named mutex, so files are not replaced or removed while a host is running.
 */
using Microsoft.Win32;
using System.Diagnostics;

static class Installer
{
    /// <summary>
    /// The key lives under HKCU, so the uninstall entry belongs to this user only.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MobileRemote";
    static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Localizer.Translate("掌控") + ".lnk");
    static string MenuLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", Localizer.Translate("掌控") + ".lnk");

    /// <summary>
    /// A zero-wait WaitOne that fails means another process owns the mutex. If it succeeds, this
    /// process now owns it and must release it. A missing mutex or an abandoned one is treated as
    /// no running host.
    /// </summary>
    static bool OtherHostRunning()
    {
        try
        {
            using var mutex = Mutex.OpenExisting(Program.MutexName);
            if (!mutex.WaitOne(0)) return true;
            mutex.ReleaseMutex();
            return false;
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (AbandonedMutexException) { return false; }
    }

    public static void Install()
    {
        var source = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var installDirectory = Path.GetFullPath(Program.InstallDirectory);
        // When the program already runs from the install folder, the copy is skipped and only
        // shortcuts and registry values are refreshed.
        if (!source.Equals(installDirectory, StringComparison.OrdinalIgnoreCase))
        {
            // The copy overwrites the installed executables, so a running host must be closed
            // first.
            if (OtherHostRunning()) throw new IOException("请先关闭掌控，再运行安装入口。");
            InstallBundle.Copy(source, installDirectory);
        }
        var exe = Path.Combine(installDirectory, "RemoteHost.exe");

        // WScript.Shell is late-bound through dynamic. CreateShortcut returns an object for a new
        // or existing .lnk, and nothing is written until Save.
        Type type = Type.GetTypeFromProgID("WScript.Shell")!;
        dynamic shell = Activator.CreateInstance(type)!;
        foreach (string link in new[] { DesktopLink, MenuLink })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(link)!);
            dynamic shortcut = shell.CreateShortcut(link);
            shortcut.TargetPath = exe;
            shortcut.WorkingDirectory = installDirectory;
            shortcut.Save();
        }
        foreach (string link in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "电脑遥控台.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "掌控.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Glide.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "掌控.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Glide.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "电脑遥控台.lnk")
        })
        {
            // This skips the two shortcuts just created, because their translated names may equal
            // a listed name. It also skips missing files. Any other listed shortcut is deleted
            // only if it targets this exe, so unrelated shortcuts with the same name stay.
            if (link == DesktopLink || link == MenuLink || !File.Exists(link)) continue;
            dynamic old = shell.CreateShortcut(link);
            if (string.Equals(old.TargetPath, exe, StringComparison.OrdinalIgnoreCase)) File.Delete(link);
        }
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", Localizer.Translate("掌控"));
        key.SetValue("DisplayVersion", "0.2.8");
        key.SetValue("Publisher", Localizer.Translate("掌控"));
        key.SetValue("InstallLocation", installDirectory);
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        // NoModify and NoRepair remove the Modify and Repair options from the uninstall entry.
        key.SetValue("NoModify", 1);
        key.SetValue("NoRepair", 1);
        System.Windows.Forms.MessageBox.Show(Localizer.Translate("已安装，可从桌面或开始菜单打开。"), Localizer.Translate("掌控"));
        // The host is launched only if none holds the mutex, so a second instance is not started.
        if (!OtherHostRunning()) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
    }

    public static void Uninstall()
    {
        if (OtherHostRunning()) throw new IOException("请先关闭掌控，再卸载。");
        // Declining this prompt aborts before anything is changed.
        if (System.Windows.Forms.MessageBox.Show(Localizer.Translate("卸载掌控？"), Localizer.Translate("掌控"), System.Windows.Forms.MessageBoxButtons.YesNo) != System.Windows.Forms.DialogResult.Yes) return;
        bool deleteData = System.Windows.Forms.MessageBox.Show(Localizer.Translate("同时删除设置、录音和手机配对？"), Localizer.Translate("掌控"), System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes;
        var exe = Path.Combine(Program.InstallDirectory, "RemoteHost.exe");
        Type type = Type.GetTypeFromProgID("WScript.Shell")!;
        dynamic shell = Activator.CreateInstance(type)!;
        // Three names are checked in two folders, giving six candidate paths. Each is deleted only
        // when it points at the installed exe.
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs") })
            foreach (string name in new[] { "掌控", "Glide", "电脑遥控台" })
            {
                var link = Path.Combine(root, name + ".lnk");
                if (!File.Exists(link)) continue;
                dynamic shortcut = shell.CreateShortcut(link);
                if (string.Equals(shortcut.TargetPath, exe, StringComparison.OrdinalIgnoreCase)) File.Delete(link);
            }
        // Passing false means an absent key raises no error.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        // Exactly one folder is removed: the data folder if the user agreed to delete data,
        // otherwise the install folder.
        var target = deleteData ? Program.DataDirectory : Program.InstallDirectory;
        // Doubling single quotes escapes the path inside a PowerShell single-quoted literal, so
        // C:\a'b becomes 'C:\a''b'. The two-second sleep gives this process time to exit before
        // the folder goes.
        var command = "Start-Sleep -Seconds 2; Remove-Item -LiteralPath '" + target.Replace("'", "''") + "' -Recurse -Force";
        var info = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add("-NoProfile");
        info.ArgumentList.Add("-EncodedCommand");
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces. This
        // avoids quoting the command on the command line.
        info.ArgumentList.Add(Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command)));
        Process.Start(info);
    }
}
