/*
 * Tests the local steps of LauncherRepair against throwaway installations in the temp folder. It
 * checks three things: that the launcher is found through a per-user uninstall registry entry,
 * that refused repairs leave every file as it was, and that a download is installed only when both
 * its size and its SHA-256 match. Install builds each installation. Refused snapshots the launcher
 * bytes and the folder's files, and compares them after the expected exception. The tests call the
 * ln command and /bin/sleep, so both must exist on the machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class LocalTests
{
    internal const string Name = "MU WAR Launcher.exe";

    // A new folder holding the launcher and, unless config is null, launcher-config.json.
    internal static string Install(string launcher, string config)
    {
        // The "N" format gives 32 hex digits with no hyphens, so every call gets a folder of its
        // own; these tests never delete those folders.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        if (config != null) File.WriteAllText(Path.Combine(folder, "launcher-config.json"), config);
        File.WriteAllText(Path.Combine(folder, Name), launcher);
        return Path.Combine(folder, Name);
    }

    [Fact]
    public void FindLauncherTakesTheUninstallEntryOnlyWithItsConfig()
    {
        // The key is created under HKEY_CURRENT_USER and removed in finally even if an assertion
        // fails; passing false stops DeleteSubKeyTree from throwing when the key is already gone.
        const string entry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8B13255F-8D81-4D34-9D4C-0D93D750A421}_is1";
        var launcher = Install("old", "{}");
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(entry))
                key.SetValue("InstallLocation", Path.GetDirectoryName(launcher));
            Assert.Equal(launcher, LauncherRepair.FindLauncher());
            File.Delete(Path.Combine(Path.GetDirectoryName(launcher), "launcher-config.json"));
            // Without launcher-config.json next to it, the launcher is not reported, and the
            // result is an empty string rather than null.
            Assert.Equal("", LauncherRepair.FindLauncher());
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(entry, false); }
    }

    [Fact]
    public void RepairRefusesAndLeavesTheInstallationAsItWas()
    {
        const string config = "{\"ManifestUrl\":\"https://old.example/manifest.json\"}";
        var installed = Install("old", config);
        // The folder name is a GUID, so only the file name can match Name here.
        var renamed = installed.Replace(Name, "Other.exe");
        File.Move(installed, renamed);
        Refused<InvalidOperationException>(renamed, config);
        Refused<FileNotFoundException>(Install("old", null), null);
        var linked = Path.GetDirectoryName(Install("old", config));
        // Makes a symbolic link to the whole folder and reaches the launcher through it; the link
        // itself is left behind.
        Process.Start("ln", "-s " + linked + " " + linked + "-link").WaitForExit();
        Refused<IOException>(Path.Combine(linked + "-link", Name), config);
        // The launcher file is overwritten with a copy of /bin/sleep and run for 30 seconds, so
        // the repair sees a launcher that is still running.
        var running = Install("", config);
        File.Copy("/bin/sleep", running, true);
        using (var sleep = Process.Start(new ProcessStartInfo(running, "30") { UseShellExecute = false }))
            try { Refused<InvalidOperationException>(running, config); }
            finally { sleep.Kill(); }
    }

    private static void Refused<T>(string launcher, string config) where T : Exception
    {
        var bytes = File.ReadAllBytes(launcher);
        Assert.Throws<T>(() => LauncherRepair.Repair(launcher));
        Assert.Equal(bytes, File.ReadAllBytes(launcher));
        var folder = Path.GetDirectoryName(launcher);
        // Exactly one file, or two with the config, means no backup or partial download was left
        // beside the launcher.
        Assert.Equal(config != null ? 2 : 1, Directory.GetFiles(folder).Length);
        if (config != null) Assert.Equal(config, File.ReadAllText(Path.Combine(folder, "launcher-config.json")));
    }

    [Fact]
    public void InstallVerifiedLauncherNeedsTheSizeAndHash()
    {
        const string hash = "11507a0e2f5e69d5dfa40a62a1bd7b6ee57e6bcd85c67c9b8431b36fff21c437"; // SHA-256 of "new"
        var launcher = Install("old", null);
        var download = launcher + ".download";
        File.WriteAllText(download, "new");
        // "new" is 3 bytes, so a declared size of 4 must be rejected even though the hash is
        // right.
        Assert.Throws<IOException>(() => LauncherRepair.InstallVerifiedLauncher(launcher, download, hash, 4));
        // The size is right but every '1' in the hash becomes '2', so the hash check alone must
        // reject it.
        Assert.Throws<IOException>(() => LauncherRepair.InstallVerifiedLauncher(launcher, download, hash.Replace('1', '2'), 3));
        Assert.Equal("old", File.ReadAllText(launcher));
        LauncherRepair.InstallVerifiedLauncher(launcher, download, hash, 3);
        Assert.Equal("new", File.ReadAllText(launcher));
        // A successful install keeps exactly one backup of the replaced launcher, holding its old
        // contents.
        Assert.Equal("old", File.ReadAllText(Directory.GetFiles(Path.GetDirectoryName(launcher), Name + ".before-access-repair.*.bak").Single()));
    }
}
