/*
 * Rules the jobs rest on: validation, the settings' language, launcher versions and download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Talnenor.Launcher.Core;
using Xunit;

/// <summary>
/// Checks the rules directly, without a controller. Only the download case uses a Harness for its
/// server.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Sixty-four hex characters: a well-formed SHA-256 string that no file here actually has.
    /// </summary>
    static readonly string Hash = new string('a', 64);

    static Manifest Man(params ManifestFile[] files)
    {
        return new Manifest { Channel = "main", Version = 1, Files = files.ToList() };
    }

    static ManifestFile F(string path, string lang = null, string sha = null)
    {
        return new ManifestFile { Path = path, Size = 3, Sha256 = sha ?? Hash, Lang = lang };
    }

    [Fact]
    public void Validator_RefusesUnsafePathsBadFilesAndOtherChannels()
    {
        // A language file and a path containing a space are both accepted.
        ManifestValidator.Validate(Man(F("system-ru/l2.ini", "ru"), F("data/a b.dat")));
        // These are rejected: a parent step, an absolute path, an empty segment, a dot segment, a
        // backslash, a drive colon and an empty path.
        foreach (var path in new[] { "../x", "/x", "a//b", "a/./b", "a\\b", "c:x", "" })
            Assert.Throws<InvalidDataException>(() => ManifestValidator.Validate(Man(F(path))));
        // Paths that differ only in case count as duplicates.
        Assert.Throws<InvalidDataException>(() => ManifestValidator.Validate(Man(F("a"), F("A"))));
        Assert.Throws<InvalidDataException>(() => ManifestValidator.Validate(Man(F("a", null, "abc"))));
        Assert.Throws<InvalidDataException>(() => ManifestValidator.Validate(Man(F("a", "de"))));
        var info = new LauncherInfo { Channel = "main", ManifestUrl = "m", Launcher = new LauncherFile { Version = "1.x", Url = "u", Size = 1, Sha256 = Hash } };
        Assert.Throws<InvalidDataException>(() => ManifestValidator.Validate(info));
        Assert.Throws<InvalidDataException>(() => ManifestValidator.ExpectChannel(info, "test"));
        var state = new LocalState { Channel = "test", ManifestVersion = 5, Installed = new Dictionary<string, long> { { "ru", 5 } } };
        // Given "test", the call throws. Given "main", it resets the state to channel main,
        // version 0 and no installed languages.
        Assert.Throws<InvalidDataException>(() => ManifestValidator.AcceptVersion(Man(), state, "test"));
        ManifestValidator.AcceptVersion(Man(), state, "main");
        Assert.True(state.Channel == "main" && state.ManifestVersion == 0 && state.Installed.Count == 0);
    }

    [Fact]
    public void Settings_TakeTheCulturesLanguageOnlyWhenTheirsIsNotRuOrEn()
    {
        var s = new Settings { Language = "de", BaseUrl = "http://h" };
        // A saved "de" is neither ru nor en, so the culture gives ru. Because ru is then kept,
        // "en-US" changes nothing. The base URL also gains a trailing slash.
        s.Normalize("RU-ru");
        s.Normalize("en-US");
        Assert.Equal(new[] { "ru", "http://h/" }, new[] { s.Language, s.BaseUrl });
        s.Language = null;
        s.Normalize("uk-UA");
        Assert.Equal("en", s.Language);
    }

    [Fact]
    public void SelfUpdate_OrdersVersionsAndRefusesAWrongDownload()
    {
        // Parts are compared as numbers, so 1.0.10 beats 1.0.9. Any valid version beats a missing
        // one, while equal versions and unparsable ones are not newer.
        Assert.True(SelfUpdate.IsNewer("1.0.10", "1.0.9") && SelfUpdate.IsNewer("0.0.1", null));
        Assert.False(SelfUpdate.IsNewer("1.0.0", "1.0.0") || SelfUpdate.IsNewer("bad", "0.0.0"));
        using (var h = new Harness())
        {
            h.Served["L.exe"] = new byte[] { 1, 2 };
            var exe = h.InRoot("Launcher.exe");
            // The size matches the two served bytes, but the hash is that of other bytes, so only
            // the hash check can refuse the download.
            var file = new LauncherFile { Url = "L.exe", Size = 2, Sha256 = Harness.Sha(new byte[] { 1, 3 }) };
            var ex = Record.Exception(() => SelfUpdate.DownloadAsync(new HttpSource("test"), h.BaseUrl, file, exe, CancellationToken.None).Wait());
            // Wait wraps the failure, so the refusal shows up as the inner exception, and no
            // ".new" file is left.
            Assert.IsType<InvalidDataException>(ex.InnerException);
            Assert.False(File.Exists(exe + ".new"));
        }
    }
}
