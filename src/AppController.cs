/*
 * Connects the web page to the launcher logic. OnMessage handles JSON commands from the page, and
 * every reply is pushed back through _post as a config, state or progress object. A check first
 * fetches and validates the signed launcher descriptor, may self-update and restart, then fetches
 * the signed manifest, and finally either only plans or runs an Updater. _busy keeps one check or
 * update at a time. _phase and _canPlay hold the last state, so a page that sends "ready" again
 * gets the same state back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Talnenor.Launcher.Core;
using Newtonsoft.Json.Linq;

namespace Talnenor.Launcher
{
    sealed class AppController
    {
        readonly string _root, _dir, _exe, _pubKey;
        readonly Log _log;
        readonly Action<object> _post;
        readonly Action _minimize, _drag, _exit;
        readonly Settings _settings;
        readonly LocalState _state;
        readonly IHttpSource _http;
        readonly RateLimiter _limiter;
        readonly Pauser _pauser = new Pauser();
        readonly ProgressTracker _progress = new ProgressTracker(null);
        /// <summary>
        /// A Windows Forms timer fires on the UI thread; UpdateAsync starts it and stops it around
        /// a run, and each tick posts a progress snapshot four times a second.
        /// </summary>
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 250 };

        LauncherInfo _info;
        Manifest _manifest;
        CancellationTokenSource _cts;
        bool _busy, _canPlay;
        /// <summary>
        /// "starting" marks that no check has run yet; only the first "ready" in this phase starts
        /// the automatic check.
        /// </summary>
        string _phase = "starting";

        public AppController(string root, string dir, string exe, Log log,
            Action<object> post, Action minimize, Action drag, Action exit)
        {
            _root = root; _dir = dir; _exe = exe; _log = log;
            _post = post; _minimize = minimize; _drag = drag; _exit = exit;
            _pubKey = Resources.ReadText("public_key.xml");
            // The loaded settings are saved back at once, so settings.json on disk always matches
            // what Load produced.
            _settings = Settings.Load(SettingsPath, CultureInfo.CurrentUICulture.Name);
            _settings.Save(SettingsPath);
            _state = LocalState.Load(StatePath);
            // MaxLauncherVersion records the highest launcher version seen; raising it to the
            // running version means a descriptor that offers an older launcher is never recorded
            // as the maximum.
            if (SelfUpdate.IsNewer(CurrentVersion, _state.MaxLauncherVersion)) _state.MaxLauncherVersion = CurrentVersion;
            // Converts KB/s to bytes per second in long arithmetic; for example 512 gives 524288.
            _limiter = new RateLimiter(_settings.SpeedLimitKBs * 1024L);
            _http = new HttpSource("TalnenorLauncher/" + CurrentVersion);
            _timer.Tick += (s, e) => PostProgress();
            _log.Write("start " + CurrentVersion + " root=" + root + " channel=" + _settings.Channel + " base=" + _settings.BaseUrl);
        }

        public static string CurrentVersion
        {
            get { var v = Assembly.GetExecutingAssembly().GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
        }

        string SettingsPath { get { return Path.Combine(_dir, "settings.json"); } }
        string StatePath { get { return Path.Combine(_dir, "state.json"); } }

        public void OnMessage(string json)
        {
            JObject m;
            // Malformed JSON is ignored, and a command with no matching case does nothing.
            try { m = JObject.Parse(json); } catch (Exception) { return; }
            switch ((string)m["cmd"])
            {
                case "ready":
                    PostConfig();
                    SetState(_phase, _canPlay);
                    // The returned task is not awaited; CheckAsync reports its outcome only
                    // through SetState.
                    if (_phase == "starting") CheckAsync(_settings.AutoUpdate, UpdateMode.Quick);
                    break;
                case "drag": _drag(); break;
                case "minimize": _minimize(); break;
                // Cancels a running update before closing so the Updater stops its transfers.
                case "close": if (_cts != null) _cts.Cancel(); _exit(); break;
                case "setLanguage": SetLanguage((string)m["lang"]); break;
                case "saveSettings": SaveSettings(m); break;
                case "quickUpdate": if (!_busy) CheckAsync(true, UpdateMode.Quick); break;
                case "fullUpdate": if (!_busy) CheckAsync(true, UpdateMode.Full); break;
                case "pause":
                    // Pause is accepted only while a check or update is running, but resume always
                    // releases the Pauser and changes the state only when busy.
                    if (!_busy) break;
                    _pauser.Pause();
                    SetState("paused", false);
                    break;
                case "resume":
                    _pauser.Resume();
                    if (_busy) SetState("downloading", false);
                    break;
                case "play": Play(); break;
                case "openLink": OpenLink((string)m["id"]); break;
            }
        }

        /// <summary>
        /// _busy covers only the fetch and validation; the finally clears it before the final step,
        /// so UpdateAsync can set it again for its own run. Every failure returns early, so no plan
        /// or update starts.
        /// </summary>
        async Task CheckAsync(bool update, UpdateMode mode = UpdateMode.Quick)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                SetState("checking", false);
                try
                {
                    // 1. Launcher descriptor
                    var info = await Signed.FetchAsync<LauncherInfo>(_http, _settings.BaseUrl,
                        _settings.LauncherJsonPath(), _pubKey, CancellationToken.None, 2);
                    ManifestValidator.Validate(info);
                    // The descriptor must belong to the channel in settings; otherwise validation
                    // throws and the check ends as corrupt data.
                    ManifestValidator.ExpectChannel(info, _settings.Channel);
                    _info = info;
                    PostConfig();
                    // A successful self-update has already asked the form to close and relaunch,
                    // so the manifest is not fetched.
                    if (await TrySelfUpdateAsync()) return;

                    // 2. Manifest
                    var man = await Signed.FetchAsync<Manifest>(_http, _settings.BaseUrl,
                        _info.ManifestUrl, _pubKey, CancellationToken.None, 2);
                    ManifestValidator.Validate(man);
                    // AcceptVersion and the save run under the same lock that guards every other
                    // save of _state.
                    lock (_state) { ManifestValidator.AcceptVersion(man, _state, _settings.Channel); _state.Save(StatePath); }
                    // A manifest older than the installed one passed AcceptVersion, so it is still
                    // used, and only a log line records it.
                    if (man.Version < _state.ManifestVersion)
                        _log.Write("manifestas " + man.Version + " senesnis už įdiegtą " + _state.ManifestVersion + " — grąžinta ankstesnė versija (rollback)");
                    _manifest = man;
                    _log.Write("manifestas " + man.Version + ", failų " + man.Files.Count);
                }
                catch (Exception ex) when (ex is SignatureException || ex is InvalidDataException || ex is Newtonsoft.Json.JsonException)
                {
                    _log.Write("netinkami serverio duomenys: " + ex.Message);
                    SetState("error", false, "err_corrupt");
                    return;
                }
                catch (Exception ex)
                {
                    _log.Write("serveris nepasiekiamas: " + ex.Message);
                    // If files for the current language are already installed, the game can still
                    // start offline.
                    if (_state.Installed.ContainsKey(_settings.Language))
                        SetState("offline", true, "err_unreachable_offline");
                    else
                        SetState("error", false, "err_unreachable");
                    return;
                }
            }
            finally { _busy = false; }

            // Runs only when the fetch succeeded, because every failure path above returned.
            if (update) await UpdateAsync(mode); else await CheckOnlyAsync();
        }

        async Task CheckOnlyAsync()
        {
            // Builds a Quick plan on a worker thread, since DiskProbe reads the game folder; the
            // state becomes ready only when nothing needs downloading, verifying or deleting.
            try
            {
                var plan = await Task.Run(() => Planner.Make(_manifest, _state, _settings.Language,
                    UpdateMode.Quick, new DiskProbe(_root)));
                if (plan.Download.Count + plan.Verify.Count + plan.Delete.Count == 0) SetState("ready", true);
                else SetState("needsUpdate", false);
            }
            catch (Exception ex)
            {
                _log.Write("tikrinimo klaida: " + ex);
                SetState("error", false, "err_generic", ex.Message);
            }
        }

        async Task UpdateAsync(UpdateMode mode)
        {
            // Requires a manifest from a successful check and refuses to touch files while the
            // game runs from this root.
            if (_busy || _manifest == null) return;
            if (GameRunner.IsRunning(_root)) { SetState("error", false, "err_gameRunning"); return; }
            _busy = true;
            _cts = new CancellationTokenSource();
            // Clears any pause left from an earlier run, and the limiter takes the current speed
            // setting before the Updater starts.
            _pauser.Resume();
            _limiter.BytesPerSecond = _settings.SpeedLimitKBs * 1024L;
            var updater = new Updater(_root, StatePath, _http, _settings, _limiter, _pauser, _progress,
                m => _log.Write(m));
            // Phase changes from the Updater become states, but the state stays "paused" while the
            // Pauser is paused, so the page keeps showing the pause.
            updater.Phase += p => SetState(_pauser.IsPaused ? "paused" : p, false);
            _timer.Start();
            try
            {
                var res = await updater.RunAsync(_manifest, _state, mode, _cts.Token);
                _log.Write("atnaujinimas baigtas: atsiųsta=" + res.Downloaded + " ištrinta=" + res.Deleted + " nepavyko=" + res.Failed.Count);
                if (res.Complete) SetState("ready", true);
                else SetState("error", false, "err_failedFiles", res.Failed.Count.ToString());
            }
            catch (NotEnoughSpaceException ex)
            {
                // Converts the needed bytes to gigabytes with one decimal and a dot separator; for
                // example 3260000000 gives "3.3".
                SetState("error", false, "err_noSpace", (ex.Needed / 1e9).ToString("0.0", CultureInfo.InvariantCulture));
            }
            catch (OperationCanceledException) { SetState("idle", false); }
            catch (Exception ex)
            {
                _log.Write("atnaujinimo klaida: " + ex);
                SetState("error", false, "err_generic", ex.Message);
            }
            finally { _busy = false; _timer.Stop(); PostProgress(); }
        }

        /// <summary>
        /// The remote version is recorded as the new maximum only when it is higher than the
        /// maximum seen; a lower one is only logged. Whether to update depends only on whether the
        /// remote version is newer than the running one.
        /// </summary>
        async Task<bool> TrySelfUpdateAsync()
        {
            var remote = _info.Launcher.Version;
            if (SelfUpdate.IsNewer(_state.MaxLauncherVersion, remote))
                _log.Write("launcher.json " + remote + " senesnis už matytą " + _state.MaxLauncherVersion + " — ignoruojama");
            else if (SelfUpdate.IsNewer(remote, _state.MaxLauncherVersion))
            {
                _state.MaxLauncherVersion = remote;
                lock (_state) _state.Save(StatePath);
            }
            if (!SelfUpdate.IsNewer(remote, CurrentVersion)) return false;
            SetState("updatingLauncher", false);
            try
            {
                var file = await SelfUpdate.DownloadAsync(_http, _settings.BaseUrl, _info.Launcher, _exe, CancellationToken.None);
                // Swap replaces the running executable with the downloaded file, and the relaunch
                // with "--updated" then waits in Main for this process to release its folder
                // mutex.
                SelfUpdate.Swap(_exe, file);
                _log.Write("self-update " + CurrentVersion + " -> " + remote);
                Process.Start(new ProcessStartInfo(_exe, "--updated") { UseShellExecute = false, WorkingDirectory = _root });
                // Returns true so CheckAsync stops while the form closes.
                _exit();
                return true;
            }
            catch (Exception ex)
            {
                // On any failure the check goes on with the current launcher.
                _log.Write("self-update nepavyko: " + ex.Message);
                return false;
            }
        }

        void Play()
        {
            // Play needs the last state to allow it; on success the window only minimizes and
            // stays open.
            if (_busy || !_canPlay) return;
            try
            {
                GameRunner.Start(_root, _settings.Language);
                _log.Write("žaidimas paleistas (" + _settings.Language + ")");
                _minimize();
            }
            catch (Exception ex)
            {
                _log.Write("žaidimo paleisti nepavyko: " + ex.Message);
                // Keeps the current phase and leaves play allowed, so the user can try again.
                SetState(_phase, true, "err_gameStart", ex.Message);
            }
        }

        void SetLanguage(string lang)
        {
            // Only "ru" and "en" are accepted; a rejected, unchanged or mid-run request only posts
            // config again, so the page shows the saved language.
            if ((lang != "ru" && lang != "en") || lang == _settings.Language || _busy) { PostConfig(); return; }
            _settings.Language = lang;
            _settings.Save(SettingsPath);
            _log.Write("kalba " + lang);
            PostConfig();
            // Installed files are tracked per language in _state.Installed, so a switch starts a
            // quick update for the new language.
            CheckAsync(true, UpdateMode.Quick);
        }

        void SaveSettings(JObject m)
        {
            // Missing or null fields keep their current values; Normalize runs after the merge and
            // before the values are saved and applied.
            _settings.Threads = (int?)m["threads"] ?? _settings.Threads;
            _settings.SpeedLimitKBs = (int?)m["speedLimitKBs"] ?? _settings.SpeedLimitKBs;
            _settings.AutoUpdate = (bool?)m["autoUpdate"] ?? _settings.AutoUpdate;
            _settings.Normalize(null);
            _settings.Save(SettingsPath);
            _limiter.BytesPerSecond = _settings.SpeedLimitKBs * 1024L;
            PostConfig();
            var lang = (string)m["language"];
            // The language is handled last, after the other settings are saved, because
            // SetLanguage may start a check.
            if (lang != null) SetLanguage(lang);
        }

        /// <summary>
        /// The page sends only a link id; the URL comes from the signed descriptor and must use
        /// http or https, and anything else is dropped.
        /// </summary>
        void OpenLink(string id)
        {
            var url = _info?.Links?.FirstOrDefault(l => l.Id == id)?.Url;
            if (string.IsNullOrEmpty(url)) return;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return;
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        void PostConfig()
        {
            // Links without a URL are left out, and for the rest only the id and captions reach
            // the page, never the URL.
            _post(new
            {
                type = "config",
                version = CurrentVersion,
                serverName = _info?.ServerName ?? "Lineage II",
                links = (_info?.Links ?? new List<LinkInfo>()).Where(l => !string.IsNullOrEmpty(l.Url))
                    .Select(l => new { l.Id, l.Ru, l.En }).ToList(),
                notice = _info?.Notice ?? new Dictionary<string, string>(),
                launch = _info?.Launch,
                settings = new { _settings.Language, _settings.Threads,
                    _settings.SpeedLimitKBs, _settings.AutoUpdate }
            });
        }

        void PostProgress()
        {
            var s = _progress.Snapshot();
            _post(new { type = "progress", done = s.Done, total = s.Total, bytesPerSec = s.BytesPerSec,
                etaSeconds = s.EtaSeconds, current = s.Current, errors = s.Errors });
        }

        /// <summary>
        /// Stores the phase and play flag so that Play, a later "ready" and the paused state can
        /// use them, then logs the state and posts it.
        /// </summary>
        void SetState(string phase, bool canPlay, string message = null, string detail = null)
        {
            _phase = phase;
            _canPlay = canPlay;
            _log.Write("state " + phase + (message != null ? " " + message : "") + (detail != null ? " " + detail : ""));
            _post(new { type = "state", phase, canPlay, message, detail });
        }

        /// <summary>
        /// Runs from FormClosing; any error is only logged because the window is closing anyway.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                if (_cts != null) _cts.Cancel();
                lock (_state) _state.Save(StatePath);
            }
            catch (Exception ex) { _log.Write("uždarymas: " + ex.Message); }
        }
    }
}
