/*
 * Brings the game folder to a manifest for the settings' language: verifies, checks free space,
 * downloads with several workers and deletes what the manifest dropped. The state is saved as
 * files finish, so a cancelled run keeps what it finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Talnenor.Launcher.Core
{
    public sealed class UpdateResult
    {
        public int Downloaded { get; set; }
        public int Deleted { get; set; }
        public List<string> Failed { get; } = new List<string>();
        public bool Complete { get { return Failed.Count == 0; } }
    }

    public sealed class NotEnoughSpaceException : IOException
    {
        public NotEnoughSpaceException(long needed) : base("trūksta vietos diske: reikia " + needed + " B") { Needed = needed; }

        public long Needed { get; }
    }

    public sealed class Updater
    {
        const int Tries = 3;
        readonly string _root, _statePath;
        readonly IHttpSource _http;
        readonly Settings _settings;
        readonly RateLimiter _limiter;
        readonly Pauser _pauser;
        readonly ProgressTracker _progress;
        readonly Action<string> _log;

        public Updater(string root, string statePath, IHttpSource http, Settings settings, RateLimiter limiter,
            Pauser pauser, ProgressTracker progress, Action<string> log)
        {
            _root = root; _statePath = statePath; _http = http; _settings = settings;
            _limiter = limiter; _pauser = pauser; _progress = progress; _log = log;
        }

        /// <summary>
        /// Raised with "verifying" and "downloading", from a worker thread.
        /// </summary>
        public event Action<string> Phase;

        public Task<UpdateResult> RunAsync(Manifest manifest, LocalState state, UpdateMode mode, CancellationToken ct)
        {
            return Task.Run(() => Run(manifest, state, mode, ct), ct);
        }

        async Task<UpdateResult> Run(Manifest manifest, LocalState state, UpdateMode mode, CancellationToken ct)
        {
            var language = _settings.Language;
            var probe = new DiskProbe(_root);
            Phase?.Invoke("verifying");
            var plan = Planner.Make(manifest, state, language, mode, probe);
            _progress.Start(plan.Verify.Sum(f => f.Size));
            foreach (var f in plan.Verify)
            {
                string sha;
                using (var s = File.OpenRead(probe.FullPath(f.Path))) sha = await CopyAsync(f.Path, s, null, ct);
                if (Matches(sha, f)) { Record(state, probe, f); continue; }
                plan.Download.Add(f);
                lock (state) state.Files.Remove(f.Path);
            }
            lock (state) state.Save(_statePath);

            var needed = plan.Download.Sum(f => f.Size);
            if (needed > new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_root))).AvailableFreeSpace)
                throw new NotEnoughSpaceException(needed);
            Phase?.Invoke("downloading");
            _progress.Start(needed);
            var result = new UpdateResult();
            var queue = new ConcurrentQueue<ManifestFile>(plan.Download);
            await Task.WhenAll(Enumerable.Range(0, _settings.Threads).Select(async i =>
            {
                ManifestFile f;
                while (queue.TryDequeue(out f)) await DownloadAsync(manifest, state, probe, f, result, ct);
            }));

            foreach (var p in plan.Delete)
            {
                File.Delete(probe.FullPath(p));
                lock (state) state.Files.Remove(p);
                result.Deleted++;
            }
            lock (state)
            {
                if (result.Complete) { state.Installed[language] = manifest.Version; state.ManifestVersion = manifest.Version; }
                state.Save(_statePath);
            }
            return result;
        }

        async Task DownloadAsync(Manifest manifest, LocalState state, DiskProbe probe, ManifestFile f, UpdateResult result,
            CancellationToken ct)
        {
            var path = probe.FullPath(f.Path);
            var part = path + ".part";
            var uri = new Uri(new Uri(new Uri(_settings.BaseUrl), manifest.FilesUrl), f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    string sha;
                    using (var src = await _http.OpenReadAsync(uri, ct))
                    using (var dst = File.Create(part))
                        sha = await CopyAsync(f.Path, src, dst, ct);
                    if (!Matches(sha, f)) throw new InvalidDataException("sha256 nesutampa");
                    File.Delete(path);
                    File.Move(part, path);
                    lock (state) { Record(state, probe, f); result.Downloaded++; state.Save(_statePath); }
                    return;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // The bytes of a failed try are taken back, so the progress never passes its total.
                    if (File.Exists(part)) { _progress.Add(-new FileInfo(part).Length); File.Delete(part); }
                    if (attempt < Tries) continue;
                    lock (state) result.Failed.Add(f.Path);
                    _progress.AddError();
                    _log("nepavyko atsiųsti " + f.Path + ": " + ex.Message);
                    return;
                }
            }
        }

        // 64 KiB chunks, each after the Pauser; a download's also wait for the RateLimiter.
        async Task<string> CopyAsync(string path, Stream src, Stream dst, CancellationToken ct)
        {
            using (var sha = SHA256.Create())
            {
                var buf = new byte[65536];
                int n;
                while (true)
                {
                    await _pauser.WaitAsync(ct);
                    ct.ThrowIfCancellationRequested();
                    if ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) == 0) break;
                    if (dst != null)
                    {
                        await _limiter.WaitAsync(n, ct);
                        await dst.WriteAsync(buf, 0, n, ct);
                    }
                    sha.TransformBlock(buf, 0, n, null, 0);
                    _progress.Current = path;
                    _progress.Add(n);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hasher.Hex(sha.Hash);
            }
        }

        static bool Matches(string sha, ManifestFile f)
        {
            return string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        static void Record(LocalState state, DiskProbe probe, ManifestFile f)
        {
            lock (state)
                state.Files[f.Path] = new FileRecord { Size = f.Size, Sha256 = f.Sha256, Written = probe.Info(f.Path).LastWriteTimeUtc.Ticks };
        }
    }
}
