/*
 * Runs a small Windows Forms dialog that finds an installed game launcher, points the JSON
 * configuration beside it at a fixed update manifest, then downloads a newer launcher and swaps it
 * in. FindLauncher fills the path box, and the button calls Repair. Repair checks the path,
 * refuses while that exact launcher is running, replaces and re-reads the configuration, then
 * calls InstallLatestLauncher. That method reads the manifest, picks the single launcher entry and
 * downloads it to a temporary file, which InstallVerifiedLauncher checks by size and SHA-256
 * before replacing the executable. PlainPath rejects reparse points on every path before it is
 * written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

internal static class LauncherRepair
{
    /// <summary>
    /// Written into the configuration by Repair and also fetched by InstallLatestLauncher; the host
    /// check on BaseUrl is a separate literal.
    /// </summary>
    private const string ManifestUrl = "https://downloads.game-updates.example/updates/manifest.json";
    private const string LauncherName = "MU WAR Launcher.exe";

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new RepairWindow());
    }

    /// <summary>
    /// Looks for an uninstall entry's InstallLocation under both hives and both registry views,
    /// then tries fixed folders. It returns the first candidate whose folder holds both the
    /// executable and launcher-config.json, or an empty string, which leaves the path box blank.
    /// </summary>
    internal static string FindLauncher()
    {
        var candidates = new List<string>();
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            // A view that cannot be opened or read is skipped so the rest of the search still
            // runs.
            try
            {
                using (var key = RegistryKey.OpenBaseKey(hive, view))
                using (var uninstall = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8B13255F-8D81-4D34-9D4C-0D93D750A421}_is1"))
                {
                    var folder = uninstall == null ? null : uninstall.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(folder))
                        candidates.Add(Path.Combine(folder, LauncherName));
                }
            }
            catch { }
        }
        candidates.Add(@"C:\MuOnlineS21\DormeVoLauncher\DesktopS21\MU WAR Launcher.exe");
        candidates.Add(@"C:\MuOnlineS21\Client\MU WAR Launcher.exe");
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MU WAR", LauncherName));
        // Registry hits come first, so an installed location wins over the fixed fallbacks;
        // duplicate candidates are harmless because the first match returns.
        foreach (var candidate in candidates)
            if (File.Exists(candidate) && File.Exists(Path.Combine(Path.GetDirectoryName(candidate), "launcher-config.json")))
                return candidate;
        return "";
    }

    internal static void Repair(string launcherPath)
    {
        // Normalising first lets the process comparison and the name check below work on one
        // canonical path; typed relative text resolves against the current directory.
        launcherPath = Path.GetFullPath(launcherPath);
        PlainPath(launcherPath);
        // The name comparison is ordinal and case-sensitive, so a differently cased file name is
        // rejected.
        if (!File.Exists(launcherPath) || Path.GetFileName(launcherPath) != LauncherName)
            throw new InvalidOperationException("Select the existing " + LauncherName + " file.");
        // Only a running instance whose main module is this exact file blocks the repair. A
        // Win32Exception from MainModule skips that process, while the InvalidOperationException
        // thrown here still escapes.
        foreach (var open in Process.GetProcessesByName("MU WAR Launcher"))
            using (open)
            {
                try
                {
                    if (string.Equals(Path.GetFullPath(open.MainModule.FileName), launcherPath, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Close the MU WAR Launcher before repairing it.");
                }
                catch (Win32Exception) { }
            }

        var path = Path.Combine(Path.GetDirectoryName(launcherPath), "launcher-config.json");
        if (!File.Exists(path)) throw new FileNotFoundException("Launcher configuration was not found next to the selected launcher.", path);
        var json = new JavaScriptSerializer();
        // Other keys in the configuration are kept; only ManifestUrl is overwritten. A JSON null
        // yields null and is caught by the next check.
        var config = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
        if (config == null) throw new InvalidDataException("Launcher configuration is invalid.");
        config["ManifestUrl"] = ManifestUrl;
        var backup = path + ".before-updater-repair." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak";
        var pending = path + ".pending";
        // The new text goes to a pending file first, written without a BOM, and File.Replace then
        // swaps it in while moving the old file to the timestamped backup, so the configuration is
        // never left half-written.
        File.WriteAllText(pending, json.Serialize(config), new UTF8Encoding(false));
        // Clears read-only so File.Replace can overwrite the target.
        Writable(path);
        File.Replace(pending, path, backup);
        // Re-reading confirms the URL actually landed; the error names the backup so it can be
        // restored by hand.
        var saved = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
        if (!saved.ContainsKey("ManifestUrl") || (string)saved["ManifestUrl"] != ManifestUrl)
            throw new IOException("Could not verify the repaired update URL. Backup: " + backup);
        // The launcher is replaced only after the configuration has been verified.
        InstallLatestLauncher(launcherPath);
    }

    private static void Writable(string path)
    {
        if (!File.Exists(path)) return;
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
    }

    /// <summary>
    /// Walks from the full path up to the root, for example x.exe, then C:\A\B, C:\A, C:\. Any
    /// existing entry carrying the ReparsePoint attribute aborts. Entries that do not exist yet are
    /// skipped, so a file still to be created passes.
    /// </summary>
    private static void PlainPath(string path)
    {
        for (var item = Path.GetFullPath(path); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
        {
            if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Select an installation without symbolic links or junctions.");
            if (Path.GetDirectoryName(item) == item) return;
        }
    }

    internal static void InstallVerifiedLauncher(string launcherPath, string download, string expectedHash, long expectedSize)
    {
        PlainPath(launcherPath);
        PlainPath(download);
        string hash;
        using (var sha = SHA256.Create())
        using (var file = File.OpenRead(download))
            hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
        if (new FileInfo(download).Length != expectedSize ||
            !string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The launcher download did not pass verification; existing launcher was preserved.");
        // Attributes are captured before read-only is cleared so a failed replace can restore
        // them.
        var attributes = File.GetAttributes(launcherPath);
        // A fresh GUID per run keeps backups from colliding; the backup stays after success.
        var backup = launcherPath + ".before-access-repair." + Guid.NewGuid().ToString("N") + ".bak";
        try { Writable(launcherPath); File.Replace(download, launcherPath, backup); }
        catch { if (File.Exists(launcherPath)) File.SetAttributes(launcherPath, attributes); throw; }
    }

    private static void InstallLatestLauncher(string launcherPath)
    {
        // Sets the process-wide protocol to TLS 1.2 alone before any request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        PlainPath(launcherPath);
        // The temporary file sits beside the launcher so File.Replace works within one volume.
        var temp = launcherPath + "." + Guid.NewGuid().ToString("N") + ".download";
        using (var http = new WebClient())
        {
            http.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            var json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            var manifest = json.Deserialize<Dictionary<string, object>>(http.DownloadString(ManifestUrl));
            // Only schema 2 is accepted; a missing key throws rather than passing.
            if (Convert.ToInt32(manifest["SchemaVersion"]) != 2)
                throw new IOException("Unsupported launcher manifest.");
            Uri baseUrl;
            // BaseUrl must be absolute HTTPS on the fixed host with no user info, query or
            // fragment.
            if (!Uri.TryCreate(Convert.ToString(manifest["BaseUrl"]), UriKind.Absolute, out baseUrl) ||
                baseUrl.Scheme != "https" || baseUrl.Host != "downloads.game-updates.example" ||
                baseUrl.UserInfo != "" || baseUrl.Query != "" || baseUrl.Fragment != "")
                throw new IOException("Unexpected launcher download address.");
            Dictionary<string, object> file = null;
            // Exactly one Launcher entry is allowed, and its Path must equal the launcher name; a
            // second entry is rejected.
            foreach (Dictionary<string, object> item in (System.Collections.IEnumerable)manifest["Files"])
                if (Convert.ToString(item["Target"]) == "Launcher")
                {
                    if (file != null || Convert.ToString(item["Path"]) != LauncherName) throw new IOException("Unexpected launcher package.");
                    file = item;
                }
            if (file == null) throw new IOException("No launcher update was published.");
            var size = Convert.ToInt64(file["Size"]);
            // The upper limit is 100 MiB, 100 × 1024 × 1024 bytes.
            if (size <= 0 || size > 104857600) throw new IOException("Unexpected launcher size.");
            // Resolves relative to BaseUrl with spaces escaped as %20: a base ending in /updates/
            // gives /updates/launcher/…, while /updates without the slash gives /launcher/…. The
            // manifest Path is only checked, never used here.
            var source = new Uri(baseUrl, "launcher/" + Uri.EscapeDataString(LauncherName));
            try
            {
                http.DownloadFile(source, temp);
                InstallVerifiedLauncher(launcherPath, temp, Convert.ToString(file["Sha256"]), size);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// Single dialog that collects the launcher path and runs the repair.
    /// </summary>
    private sealed class RepairWindow : Form
    {
        private readonly TextBox pathBox = new TextBox();
        private readonly Label status = new Label();
        public RepairWindow()
        {
            Text = "MU WAR Update Permission Repair";
            ClientSize = new Size(680, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var title = new Label { Text = "Repair MU WAR update permissions", Left = 20, Top = 18, Width = 630, Height = 36, Font = new Font(Font.FontFamily, 16, FontStyle.Bold) };
            var body = new Label { Text = "Close the game and launcher, then click Repair to install the fixed launcher. Accounts and settings are kept.", Left = 20, Top = 57, Width = 640, Height = 25 };
            pathBox.SetBounds(20, 92, 535, 27);
            pathBox.Text = FindLauncher();
            var browse = new Button { Text = "Browse..." };
            browse.SetBounds(565, 90, 92, 30);
            browse.Click += delegate {
                using (var dialog = new OpenFileDialog { Title = "Select your MU WAR Launcher", Filter = "MU WAR Launcher|MU WAR Launcher.exe", FileName = LauncherName })
                    if (dialog.ShowDialog(this) == DialogResult.OK) pathBox.Text = dialog.FileName;
            };
            var repair = new Button { Text = "Repair and open Launcher" };
            repair.SetBounds(20, 135, 225, 36);
            // Runs on the UI thread. The button is disabled against re-entry, and DoEvents lets
            // the status paint before the blocking download.
            repair.Click += delegate {
                try {
                    repair.Enabled = false; status.Text = "Downloading and verifying the fixed launcher...";
                    Application.DoEvents(); Repair(pathBox.Text);
                    status.Text = "Launcher repaired. Opening it to install the game update...";
                    // Starts the raw path-box text through the shell, with its folder as the
                    // working directory.
                    Process.Start(new ProcessStartInfo { FileName = pathBox.Text, WorkingDirectory = Path.GetDirectoryName(pathBox.Text), UseShellExecute = true });
                    Close();
                }
                catch (Exception ex) {
                    MessageBox.Show(this, ex.Message, "Repair stopped", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    repair.Enabled = true; status.Text = "Repair stopped; see the message above.";
                }
            };
            status.SetBounds(260, 141, 400, 28);
            Controls.AddRange(new Control[] { title, body, pathBox, browse, repair, status });
        }
    }
}
