/*
 * Drives a real AppController as MainForm joins it: its posts and window callbacks are recorded,
 * and launcher/settings.json points at an HttpListener on 127.0.0.1 that serves files signed with
 * stubs/dev_private_key.xml.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Talnenor.Launcher;
using Talnenor.Launcher.Core;

/// <summary>
/// Each instance owns a fresh temporary folder with a game root inside it, a local HTTP server on a
/// free port, and records of the controller's posts and window calls. Dispose shuts down the
/// controller, closes the server and deletes the folder.
/// </summary>
sealed class Harness : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), Root, BaseUrl;
    /// <summary>
    /// Maps a request path, without its leading slash, to the bytes served for it. Tests change
    /// entries between commands to alter what the server answers, while the serve loop reads the
    /// map from another thread.
    /// </summary>
    public readonly ConcurrentDictionary<string, byte[]> Served = new ConcurrentDictionary<string, byte[]>();
    /// <summary>
    /// The post callback and every reader take a lock on this list, because the controller may post
    /// from its own threads.
    /// </summary>
    public readonly List<JObject> Posts = new List<JObject>();
    public readonly List<string> Calls = new List<string>();
    public AppController App;
    readonly HttpListener _listener = new HttpListener();

    public Harness()
    {
        Root = Path.Combine(Dir, "game");
        Directory.CreateDirectory(Path.Combine(Root, "launcher"));
        // Binding to port 0 lets the system pick a free port. The port is read, the socket is
        // released, and the same number is then used for the HTTP prefix.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Serve is not awaited, so it keeps answering requests until Dispose closes the listener.
        Serve();
    }

    async void Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { c = await _listener.GetContextAsync(); } catch (Exception) { return; }
            byte[] body;
            // A path with no entry leaves body null, so the response is a 404 with an empty body.
            Served.TryGetValue(c.Request.Url.AbsolutePath.Substring(1), out body);
            c.Response.StatusCode = body == null ? 404 : 200;
            // Errors while writing or closing, for example from a client that has gone, are
            // swallowed so that later requests are still served.
            try { if (body != null) await c.Response.OutputStream.WriteAsync(body, 0, body.Length); c.Response.Close(); }
            catch (Exception) { }
        }
    }

    public string InRoot(string path) { return Path.Combine(Root, path); }

    /// <summary>
    /// The arguments alternate between paths and texts. For example, Files("a", "x", "b", "y")
    /// gives two entries holding the UTF-8 bytes of "x" and "y".
    /// </summary>
    public static Dictionary<string, byte[]> Files(params string[] pathsAndTexts)
    {
        var d = new Dictionary<string, byte[]>();
        for (var i = 0; i < pathsAndTexts.Length; i += 2) d[pathsAndTexts[i]] = Encoding.UTF8.GetBytes(pathsAndTexts[i + 1]);
        return d;
    }

    public static string Sha(byte[] b) { using (var s = SHA256.Create()) return Hasher.Hex(s.ComputeHash(b)); }

    /// <summary>
    /// Served is not cleared here, so files from an earlier Publish stay reachable. A path under
    /// "system-" gets the two letters after that prefix as its language: "system-ru/r.ini" gives
    /// "ru", and every other path gets none.
    /// </summary>
    public Manifest Publish(long version, Dictionary<string, byte[]> files, string launcherVersion = "1.0.0", byte[] launcher = null)
    {
        launcher = launcher ?? new byte[] { 1 };
        Served["main/Launcher.exe"] = launcher;
        foreach (var f in files) Served["main/files/" + f.Key] = f.Value;
        var man = new Manifest { Channel = "main", Version = version, FilesUrl = "main/files/", Files = files.Select(f => new ManifestFile
            { Path = f.Key, Size = f.Value.Length, Sha256 = Sha(f.Value), Lang = f.Key.StartsWith("system-") ? f.Key.Substring(7, 2) : null }).ToList() };
        Sign("main/manifest.json", man);
        // The descriptor points to the manifest and the launcher, giving the launcher's size and
        // hash. It carries one web link and one file-scheme link, and the link test relies on
        // both.
        Sign("main/launcher.json", new LauncherInfo { Channel = "main", ServerName = "Test", ManifestUrl = "main/manifest.json",
            Launcher = new LauncherFile { Version = launcherVersion, Url = "main/Launcher.exe", Size = launcher.Length, Sha256 = Sha(launcher) },
            Links = new List<LinkInfo> { new LinkInfo { Id = "site", Url = "https://example.org/" }, new LinkInfo { Id = "file", Url = "file:///etc/hosts" } } });
        return man;
    }

    public void Sign(string path, object value)
    {
        // Both the data and its signature are replaced together, so what is served always matches
        // the object passed in at signing time.
        var data = Encoding.UTF8.GetBytes(Json.Write(value, false));
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(File.ReadAllText(Path.Combine(Bin, "dev_private_key.xml")));
            Served[path] = data;
            // The signature is RSA with SHA-256 and PKCS#1 padding, made with the private key
            // copied beside the test binaries and served as Base64 text at the data's path plus
            // ".sig".
            Served[path + ".sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        }
    }

    // settings.json: language ru, this server, and the given JSON members.
    public void Start(string settings = "")
    {
        // The extra members are pasted in as raw text, so settings must be empty or begin with a
        // comma and hold valid JSON members.
        File.WriteAllText(InRoot("launcher/settings.json"), "{\"baseUrl\":\"" + BaseUrl + "\",\"language\":\"ru\"" + settings + "}");
        // Each post is serialized and parsed back into a JObject, so tests read it the way the
        // page would. The three window callbacks only record their names.
        App = new AppController(Root, InRoot("launcher"), InRoot("Launcher.exe"), new Log(InRoot("launcher/launcher.log")),
            o => { lock (Posts) Posts.Add(JObject.Parse(Json.Write(o, false))); },
            () => Calls.Add("minimize"), () => Calls.Add("drag"), () => Calls.Add("exit"));
    }

    // With a phase, waits for the first state of that phase that follows the command.
    public JObject Send(string cmd, string phase = null, string fields = "")
    {
        int from;
        // The count is taken before the command is sent, so a state of the same phase from an
        // earlier command cannot match.
        lock (Posts) from = Posts.Count;
        App.OnMessage("{\"cmd\":\"" + cmd + "\"" + fields + "}");
        // Without a phase, the method returns null as soon as the controller has taken the
        // message.
        return phase == null ? null : Until(() =>
        {
            lock (Posts) return Posts.Skip(from).FirstOrDefault(p => (string)p["type"] == "state" && (string)p["phase"] == phase);
        }, "state " + phase);
    }

    public T Until<T>(Func<T> found, string what)
    {
        // Polls every 50 ms for up to 30 s. A result counts as found when it is neither null nor a
        // boxed false, so both object and bool conditions work here.
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; Thread.Sleep(50))
        {
            var r = found();
            if (r != null && !r.Equals(false)) return r;
        }
        // The timeout message lists every post, to show which states came instead.
        lock (Posts) throw new TimeoutException("no " + what + " in:\n" + string.Join("\n", Posts));
    }

    public static byte[] Game()
    {
        var exe = Path.Combine(Bin, "l2.exe");
        // The lock keeps parallel tests from compiling the stub at the same time. Once l2.exe
        // exists, it is only read.
        lock (Bin)
            if (!File.Exists(exe))
                using (var p = System.Diagnostics.Process.Start("mcs", "-out:\"" + exe + "\" \"" + Path.Combine(Bin, "l2.cs") + "\""))
                    p.WaitForExit();
        return File.ReadAllBytes(exe);
    }

    public void Dispose()
    {
        // The controller is shut down first, so it stops before its server and folder go away. A
        // failed delete is ignored.
        if (App != null) App.Shutdown();
        _listener.Close();
        try { Directory.Delete(Dir, true); } catch (Exception) { }
    }
}
