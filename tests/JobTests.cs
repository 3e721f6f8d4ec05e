/*
 * One test a job, through a real AppController as MainForm joins it, and one for server errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Talnenor.Launcher.Core;
using Xunit;

/// <summary>
/// Every test builds its own Harness, so no folder, port or state is shared between tests.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Game has one common file and one file for each language. Big is 400000 zero bytes: at 100
    /// KB/s that takes about four seconds, which leaves time to pause or close during the download.
    /// </summary>
    static readonly Dictionary<string, byte[]> Game = Harness.Files("data/a.dat", "aaa", "system-ru/r.ini", "ru", "system-en/e.ini", "en"),
        Big = new Dictionary<string, byte[]> { { "big.dat", new byte[400000] } };

    /// <summary>
    /// The default settings keep automatic update on, so "ready" installs version 1 before the test
    /// goes on.
    /// </summary>
    static Harness Installed(Dictionary<string, byte[]> files)
    {
        var h = new Harness();
        h.Publish(1, files);
        h.Start();
        h.Send("ready", "ready");
        return h;
    }

    [Fact]
    public void Start_OpensWindowAndAnswersReady()
    {
        using (var h = new Harness())
        {
            h.Publish(1, Game);
            // The built launcher and its JSON library are copied into the root, so a real process
            // runs from the game folder.
            foreach (var f in new[] { "Launcher.exe", "Newtonsoft.Json.dll" }) File.Copy(Path.Combine(Harness.Bin, f), h.InRoot(f));
            File.WriteAllText(h.InRoot("Launcher.exe.old"), "old");
            h.Start(",\"autoUpdate\":false");
            // The launcher runs under mono with "--updated" and talks in JSON lines over its
            // standard input and output. Its first reply must be the config, and lines are then
            // skipped until the needsUpdate state arrives.
            var p = Process.Start(new ProcessStartInfo("mono", "Launcher.exe --updated")
                { WorkingDirectory = h.Root, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            p.StandardInput.WriteLine("{\"cmd\":\"ready\"}");
            Assert.Equal("config", (string)JObject.Parse(p.StandardOutput.ReadLine())["type"]);
            while (!p.StandardOutput.ReadLine().Contains("needsUpdate")) { }
            p.StandardInput.WriteLine("{\"cmd\":\"close\"}");
            Assert.True(p.WaitForExit(20000) && p.ExitCode == 0);
            // Startup unpacks its bin and ui files, logs its version, and after "--updated"
            // removes the old launcher copy.
            Assert.True(File.Exists(h.InRoot("launcher/bin/WebView2Loader.dll")) && File.Exists(h.InRoot("launcher/ui/index.html")));
            Assert.Contains("start 1.0.0", File.ReadAllText(h.InRoot("launcher/launcher.log")));
            Assert.False(File.Exists(h.InRoot("Launcher.exe.old")));
        }
    }

    [Fact]
    public void Ready_PostsConfigAndChecksOnly()
    {
        using (var h = new Harness())
        {
            h.Publish(1, Game);
            h.Start(",\"autoUpdate\":false");
            // With automatic update off, "ready" only checks: the state is needsUpdate, the game
            // cannot be played, and nothing is downloaded.
            Assert.False((bool)h.Send("ready", "needsUpdate")["canPlay"]);
            Assert.Equal("Test", (string)h.Posts.Last(p => (string)p["type"] == "config")["serverName"]);
            Assert.False(File.Exists(h.InRoot("data/a.dat")));
            h.Send("quickUpdate", "ready");
            // A second controller over the same folder finds the install complete and can play.
            h.Start(",\"autoUpdate\":false");
            Assert.True((bool)h.Send("ready", "ready")["canPlay"]);
        }
    }

    [Fact]
    public void QuickUpdate_DownloadsDeletesAndRecords()
    {
        using (var h = Installed(Game))
        {
            // The language is ru, so the English file is not installed.
            Assert.False(File.Exists(h.InRoot("system-en/e.ini")));
            // Version 2 drops a.dat and e.ini, adds b.dat and changes r.ini.
            h.Publish(2, Harness.Files("data/b.dat", "bbb", "system-ru/r.ini", "ru2"));
            h.Send("quickUpdate", "ready");
            Assert.False(File.Exists(h.InRoot("data/a.dat")));
            Assert.Equal("ru2", File.ReadAllText(h.InRoot("system-ru/r.ini")));
            var state = LocalState.Load(h.InRoot("launcher/state.json"));
            // The state records manifest version 2 and version 2 for the ru language, and it lists
            // only the two current paths.
            Assert.Equal(new long[] { 2, 2 }, new[] { state.ManifestVersion, state.Installed["ru"] });
            Assert.Equal(new[] { "data/b.dat", "system-ru/r.ini" }, state.Files.Keys.OrderBy(k => k));
        }
    }

    [Fact]
    public void FullUpdate_RepairsDamagedFileThatQuickSkips()
    {
        using (var h = Installed(Game))
        {
            // Mono sets write times in whole microseconds, so a round time is recorded first.
            var file = h.InRoot("data/a.dat");
            File.SetLastWriteTimeUtc(file, new DateTime(2020, 1, 1));
            h.Send("quickUpdate", "ready");
            // The content changes but the length stays the same and the recorded write time is
            // restored, so the next quick update leaves the file alone while the full update
            // restores "aaa".
            File.WriteAllText(file, "xxx");
            File.SetLastWriteTimeUtc(file, new DateTime(2020, 1, 1));
            h.Send("quickUpdate", "ready");
            Assert.Equal("xxx", File.ReadAllText(file));
            h.Send("fullUpdate", "ready");
            Assert.Equal("aaa", File.ReadAllText(file));
        }
    }

    [Fact]
    public void Pause_HoldsDownloadUntilResume()
    {
        using (var h = new Harness())
        {
            h.Publish(1, Big);
            h.Start(",\"speedLimitKBs\":100");
            h.Send("ready", "downloading");
            h.Send("pause", "paused");
            var part = new FileInfo(h.InRoot("big.dat.part"));
            // The first wait lets a write already in progress finish. After that, the part file
            // must not grow for a whole second.
            Thread.Sleep(300);
            var held = part.Length;
            Thread.Sleep(1000);
            part.Refresh();
            Assert.Equal(held, part.Length);
            h.Send("resume", "downloading");
            h.Until(() => File.Exists(h.InRoot("big.dat")), "big.dat");
        }
    }

    [Fact]
    public void NewerLauncher_IsSwappedAndRelaunched()
    {
        using (var h = new Harness())
        {
            // The newer launcher's bytes are the game stub, so its relaunch becomes visible: it
            // writes game.log in the folder above the root.
            File.WriteAllText(h.InRoot("Launcher.exe"), "old");
            h.Publish(1, Game, "9.0.0", Harness.Game());
            h.Start();
            h.Send("ready");
            // On "ready", a newer launcher version makes the controller swap the files and call
            // exit.
            h.Until(() => h.Calls.Contains("exit"), "exit");
            Assert.Equal(Harness.Game(), File.ReadAllBytes(h.InRoot("Launcher.exe")));
            Assert.Equal("old", File.ReadAllText(h.InRoot("Launcher.exe.old")));
            h.Until(() => File.Exists(Path.Combine(h.Dir, "game.log")), "relaunch");
            Assert.Contains("--updated", File.ReadAllText(Path.Combine(h.Dir, "game.log")));
        }
    }

    [Fact]
    public void Play_StartsGameAndRefusesUpdateWhileItRuns()
    {
        var files = Harness.Files("data/a.dat", "aaa");
        // The Russian client is the stub, which logs its own folder. "system-ru" in the log shows
        // which client was started.
        files["system-ru/l2.exe"] = Harness.Game();
        using (var h = Installed(files))
        {
            h.Send("play");
            // Play only minimizes the window; it does not exit.
            Assert.Equal(new[] { "minimize" }, h.Calls);
            h.Until(() => File.Exists(h.InRoot("game.log")), "game.log");
            Assert.Contains("system-ru", File.ReadAllText(h.InRoot("game.log")));
            // The stub keeps running for 60 s, so the update is refused while it runs.
            Assert.Equal("err_gameRunning", (string)h.Send("quickUpdate", "error")["message"]);
        }
    }

    [Fact]
    public void SetLanguage_SavesItAndUpdatesItsFiles()
    {
        using (var h = Installed(Game))
        {
            // The language arrives as an extra message field. English files are then installed,
            // and the ru record is kept.
            h.Send("setLanguage", "ready", ",\"lang\":\"en\"");
            Assert.True(File.Exists(h.InRoot("system-en/e.ini")));
            Assert.Equal("en", Settings.Load(h.InRoot("launcher/settings.json"), "ru").Language);
            Assert.Equal(new[] { "en", "ru" }, LocalState.Load(h.InRoot("launcher/state.json")).Installed.Keys.OrderBy(k => k));
        }
    }

    [Fact]
    public void SaveSettings_SavesNormalizedValues()
    {
        using (var h = new Harness())
        {
            h.Start(",\"autoUpdate\":false");
            // Out-of-range values are clamped on save: 40 threads become 16 and -5 becomes 0. The
            // language stays ru, as written by Start.
            h.Send("saveSettings", null, ",\"threads\":40,\"speedLimitKBs\":-5,\"autoUpdate\":true");
            var s = Settings.Load(h.InRoot("launcher/settings.json"), "en");
            Assert.Equal(new object[] { 16, 0, true, "ru" }, new object[] { s.Threads, s.SpeedLimitKBs, s.AutoUpdate, s.Language });
            Assert.Equal(16, (int)h.Posts.Last()["settings"]["threads"]);
        }
    }

    // Mono here has no URL opener, so a link that passes reaches Process.Start and throws.
    [Fact]
    public void OpenLink_OpensOnlyHttpLinksOfTheDescriptor()
    {
        using (var h = Installed(Game))
        {
            // The file-scheme link is refused without an exception.
            h.Send("openLink", null, ",\"id\":\"file\"");
            Assert.Throws<System.ComponentModel.Win32Exception>(() => h.Send("openLink", null, ",\"id\":\"site\""));
        }
    }

    [Fact]
    public void Window_CommandsAndCloseCancellingAnUpdate()
    {
        using (var h = new Harness())
        {
            h.Publish(1, Big);
            h.Start(",\"speedLimitKBs\":50");
            h.Send("minimize");
            h.Send("drag");
            h.Send("ready", "downloading");
            // Closing during a download cancels it, so the state returns to idle before exit is
            // called.
            h.Send("close", "idle");
            Assert.Equal(new[] { "minimize", "drag", "exit" }, h.Calls);
        }
    }

    [Fact]
    public void ServerProblems_ShowTheirErrors()
    {
        using (var h = new Harness())
        {
            Func<string, JToken> error = cmd => h.Send(cmd, "error")["message"];
            h.Start(",\"autoUpdate\":false");
            // Nothing is published yet, so every request gets a 404.
            Assert.Equal("err_unreachable", error("ready"));
            var man = h.Publish(1, Game);
            // The first byte is changed after signing, so the signature no longer matches.
            h.Served["main/manifest.json"][0] = (byte)' ';
            Assert.Equal("err_corrupt", error("quickUpdate"));
            h.Publish(1, Game);
            // The descriptor is served with the manifest's signature.
            h.Served["main/launcher.json.sig"] = h.Served["main/manifest.json.sig"];
            Assert.Equal("err_corrupt", error("quickUpdate"));
            h.Publish(1, Game);
            // The size is 2^55 bytes, about 32 PiB, and it is signed again, so only the space
            // check can refuse it.
            man.Files[0].Size = 1L << 55;
            h.Sign("main/manifest.json", man);
            Assert.Equal("err_noSpace", error("quickUpdate"));
            h.Publish(1, Game);
            // The replacement has the same three-byte length as "aaa" but a different hash. After
            // the error, no part file is left behind.
            h.Served["main/files/data/a.dat"] = new byte[] { 1, 2, 3 };
            Assert.Equal("1", (string)h.Send("quickUpdate", "error")["detail"]);
            Assert.False(File.Exists(h.InRoot("data/a.dat.part")));
            // Only r.ini is installed, so there is no client to start, and the failed play returns
            // to ready.
            h.Publish(1, Harness.Files("system-ru/r.ini", "ru"));
            h.Send("quickUpdate", "ready");
            Assert.Equal("err_gameStart", (string)h.Send("play", "ready")["message"]);
            // With the server gone after an install, the controller goes offline but still allows
            // play.
            h.Served.Clear();
            var offline = h.Send("quickUpdate", "offline");
            Assert.True((string)offline["message"] == "err_unreachable_offline" && (bool)offline["canPlay"]);
        }
    }
}
