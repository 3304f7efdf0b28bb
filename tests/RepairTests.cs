/*
 * Runs the whole Repair against a local update server. UpdateServer is created once for the test
 * class by xunit. It picks a free port, starts the update-server script with python3 and waits
 * until the port accepts connections. It then sets that server as the process-wide web proxy, so
 * the repair's requests reach it. Published keeps the manifest text as the server first wrote it.
 * Each test writes its own manifest before calling Repair, so the tests do not depend on the order
 * in which they run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Starts stubs/update-server, publishing a launcher, and points the program at it as its proxy.
public sealed class UpdateServer : IDisposable
{
    internal readonly string Manifest, Published;
    private readonly Process server;

    public UpdateServer()
    {
        // Binding to port 0 lets the system choose a free port, which is released so the script
        // can listen on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var published = LocalTests.Install("published launcher", null);
        var folder = Path.GetDirectoryName(published);
        // Climbs four folders up from the test assembly's directory to reach the stubs folder.
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/update-server");
        Manifest = Path.Combine(folder, "updates", "manifest.json");
        server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port} \"{folder}\" \"{published}\"") { UseShellExecute = false });
        // Retries every 200 ms; once 100 tries have passed or the script has exited, the filter no
        // longer matches and the SocketException fails the fixture.
        for (var tries = 0; ; tries++)
            try { new TcpClient("127.0.0.1", port).Close(); break; }
            catch (SocketException) when (tries < 100 && !server.HasExited) { Thread.Sleep(200); }
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        // Read only after the wait, when the script is already listening.
        Published = File.ReadAllText(Manifest);
    }

    public void Dispose() { server.Kill(); }
}

public class RepairTests : IClassFixture<UpdateServer>
{
    private readonly UpdateServer server;

    public RepairTests(UpdateServer server) { this.server = server; }

    [Fact]
    public void RepairPointsTheConfigAtTheManifestKeepsSettingsAndInstallsThePublishedLauncher()
    {
        // Restores the published manifest, because the other test overwrites it.
        File.WriteAllText(server.Manifest, server.Published);
        const string config = "{\"ManifestUrl\":\"https://old.example/manifest.json\",\"Language\":\"en\",\"Accounts\":[{\"Name\":\"one\"},{\"Name\":\"two\"}]}";
        var launcher = LocalTests.Install("old launcher", config);
        var folder = Path.GetDirectoryName(launcher);
        LauncherRepair.Repair(launcher);
        Assert.Equal(config.Replace("old.example", "downloads.game-updates.example/updates"), File.ReadAllText(Path.Combine(folder, "launcher-config.json")));
        Assert.Equal(config, File.ReadAllText(Directory.GetFiles(folder, "launcher-config.json.before-updater-repair.*.bak").Single()));
        Assert.Equal("published launcher", File.ReadAllText(launcher));
        Assert.Equal("old launcher", File.ReadAllText(Directory.GetFiles(folder, LocalTests.Name + ".before-access-repair.*.bak").Single()));
    }

    [Fact]
    public void RepairRefusesAManifestOutsideTheRules()
    {
        // Each case changes one field of the published manifest and names the exact IOException
        // message expected; the two size cases test 0 and 104857601, one more than 100 × 1024 ×
        // 1024.
        var cases = new (string, Action<Dictionary<string, object>, Dictionary<string, object>>)[]
        {
            ("Unsupported launcher manifest.", (manifest, entry) => manifest["SchemaVersion"] = 3),
            ("Unexpected launcher download address.", (manifest, entry) => manifest["BaseUrl"] = "https://elsewhere.example/updates/"),
            ("Unexpected launcher package.", (manifest, entry) => entry["Path"] = "Other.exe"),
            ("No launcher update was published.", (manifest, entry) => entry["Target"] = "Client"),
            ("Unexpected launcher size.", (manifest, entry) => entry["Size"] = 0),
            ("Unexpected launcher size.", (manifest, entry) => entry["Size"] = 104857601),
        };
        var json = new JavaScriptSerializer();
        foreach (var (message, change) in cases)
        {
            // Deserialized again for each case so changes don't pile up; JavaScriptSerializer
            // gives JSON arrays as ArrayList and objects as Dictionary<string, object>, which is
            // why Files[0] is cast that way.
            var manifest = json.Deserialize<Dictionary<string, object>>(server.Published);
            change(manifest, (Dictionary<string, object>)((ArrayList)manifest["Files"])[0]);
            File.WriteAllText(server.Manifest, json.Serialize(manifest));
            var launcher = LocalTests.Install("old launcher", "{}");
            Assert.Equal(message, Assert.Throws<IOException>(() => LauncherRepair.Repair(launcher)).Message);
            // A refused manifest must leave the installed launcher untouched.
            Assert.Equal("old launcher", File.ReadAllText(launcher));
        }
    }
}
