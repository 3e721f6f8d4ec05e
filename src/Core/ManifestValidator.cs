/*
 * Checks the descriptor and the manifest before the launcher trusts them, and takes a manifest into
 * the local state. Each rule that fails throws InvalidDataException naming what is wrong.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talnenor.Launcher.Core
{
    public static class ManifestValidator
    {
        public static void Validate(LauncherInfo info)
        {
            Require(!string.IsNullOrEmpty(info.Channel), "nėra channel");
            Require(!string.IsNullOrEmpty(info.ManifestUrl), "nėra manifestUrl");
            var l = info.Launcher;
            Version v;
            Require(l != null && Version.TryParse(l.Version, out v) && !string.IsNullOrEmpty(l.Url) && l.Size > 0 && IsSha256(l.Sha256),
                "netinkamas launcher");
            Require(info.Links == null || info.Links.All(x => x != null && !string.IsNullOrEmpty(x.Id)), "nuoroda be id");
        }

        public static void Validate(Manifest man)
        {
            Require(!string.IsNullOrEmpty(man.Channel), "nėra channel");
            Require(man.Version > 0, "netinkama versija");
            Require(man.Files != null, "nėra files");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in man.Files)
            {
                Require(f != null && !string.IsNullOrEmpty(f.Path) && f.Path.IndexOfAny(new[] { '\\', ':' }) < 0 &&
                    f.Path.Split('/').All(p => p.Length > 0 && p != "." && p != ".."), "nesaugus kelias " + f?.Path);
                Require(seen.Add(f.Path), "kelias kartojasi " + f.Path);
                Require(f.Size >= 0 && IsSha256(f.Sha256), "netinkamas dydis arba sha256 " + f.Path);
                Require(f.Lang == null || f.Lang == "ru" || f.Lang == "en", "netinkama kalba " + f.Path);
            }
        }

        public static void ExpectChannel(LauncherInfo info, string channel)
        {
            Require(info.Channel == channel, "launcher.json kanalas " + info.Channel + ", laukta " + channel);
        }

        /// <summary>
        /// Versions of two channels don't compare, so a state from another channel (or none) takes
        /// the new channel and starts its versions over. An older version is accepted: it is the
        /// operator's rollback.
        /// </summary>
        public static void AcceptVersion(Manifest man, LocalState state, string channel)
        {
            Require(man.Channel == channel, "manifesto kanalas " + man.Channel + ", laukta " + channel);
            if (state.Channel == channel) return;
            state.Channel = channel;
            state.ManifestVersion = 0;
            state.Installed.Clear();
        }

        static bool IsSha256(string s)
        {
            return s != null && s.Length == 64 && s.All(Uri.IsHexDigit);
        }

        static void Require(bool ok, string what)
        {
            if (!ok) throw new InvalidDataException(what);
        }
    }
}
