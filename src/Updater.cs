/*
 * Runs one automatic check about five seconds after startup if the config allows it, and further
 * checks or installs on request, with at most one web request in flight at a time. Tick finishes
 * each request and routes the response by the current State: a check picks the highest stable
 * tagged release newer than the built version and records its zip asset. An install downloads that
 * asset, checks its SHA-256 when GitHub gave one, extracts the package folder into a cache staging
 * area with an update.txt, and writes the embedded installer into BepInEx's patcher folder. Set
 * publishes each step to DrawNotice and the game console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace CasPrepared;

/// <summary>
/// Checks this mod's GitHub releases and, on request, stages the newest one for installation on the next start.
/// </summary>
internal static class Updater
{
    /// <summary>
    /// Checking and Downloading mean a request is in flight: Check and Install refuse to start
    /// during either, and Tick uses them to tell a release list from a package.
    /// </summary>
    public enum State
    {
        Idle,
        Checking,
        UpToDate,
        Available,
        Downloading,
        Ready,
        Failed,
    }

    /// <summary>The GitHub repository, "owner/name".</summary>
    const string Repo = "Meldaria/Casualties-Prepared";

    /// <summary>Lists up to 30 releases.</summary>
    const string ReleasesUrl = "https://api.github.com/repos/" + Repo + "/releases?per_page=30";

    /// <summary>
    /// Shown to the player when the newest release has no usable zip asset.
    /// </summary>
    const string ReleasesPage = "https://github.com/" + Repo + "/releases";
    /// <summary>
    /// Sent with every request by Begin.
    /// </summary>
    const string UserAgent = "CasPrepared-Updater";

    /// <summary>The installer's own DLL, embedded as a resource.</summary>
    const string PatcherResource = "CasPrepared.Updater.dll";

    /// <summary>Release tags are "v" + the mod version, e.g. "v1.2.0".</summary>
    const string TagPrefix = "v";

    /// <summary>BepInEx package the files are installed under; also the plugins subfolder.</summary>
    const string Package = "CasPrepared";

    /// <summary>
    /// Only Set changes it.
    /// </summary>
    public static State Current { get; private set; } = State.Idle;
    /// <summary>
    /// Set only when a newer release is found and never cleared afterwards, so it outlasts later
    /// failures; DrawNotice hides failed checks while it is still null.
    /// </summary>
    public static string? LatestVersion { get; private set; }
    public static string? Message { get; private set; }

    /// <summary>Download progress in [0, 1]; 0 when not downloading.</summary>
    public static float Progress => _request != null && Current == State.Downloading
        ? _request.downloadProgress : 0f;

    /// <summary>Set when the player closed the notice, until the next check.</summary>
    public static bool Dismissed { get; set; }

    /// <summary>
    /// The one request in flight; Tick clears it as soon as the request is done, which also drops
    /// Progress back to 0.
    /// </summary>
    static UnityWebRequest? _request;
    /// <summary>
    /// Both come from the last check that found a newer release; the digest may be null, and then
    /// the download is not hashed.
    /// </summary>
    static string? _assetUrl;
    static string? _assetDigest;
    /// <summary>
    /// Lets a check started by Install carry straight on into the download.
    /// </summary>
    static bool _installAfterCheck;
    /// <summary>
    /// Negative means the automatic check is not yet scheduled; the first Tick sets it.
    /// </summary>
    static float _autoCheckAt = -1f;
    static bool _autoChecked;

    /// <summary>The version this copy was built as, which a check compares against.</summary>
    static Version InstalledVersion => Version.Parse(MyPluginInfo.PLUGIN_VERSION);

    /// <summary>Where BepInEx loaded this copy from, i.e. the CasPrepared plugin folder.</summary>
    static string PluginFolder =>
        Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;

    /// <summary>Where a downloaded update waits until the game next starts.</summary>
    static string StagingFolder =>
        Path.Combine(Path.Combine(BepInEx.Paths.CachePath, "CasPreparedUpdate"), Package);

    /// <summary>
    /// True when a mod manager put this copy in place. Its downloads live in a cache owned by
    /// the manager, which would be rebuilt from the manager's own cache on the next start, so
    /// the mod must point at the release page rather than replace itself.
    /// </summary>
    public static bool ManagedByModManager
    {
        // Backslashes become slashes so the slash-delimited folder name also matches Windows
        // paths; any case-insensitive substring hit on one of the known manager folder names
        // counts.
        get
        {
            string folder = (PluginFolder ?? string.Empty).Replace('\\', '/');
            return folder.IndexOf("r2modman", StringComparison.OrdinalIgnoreCase) >= 0
                || folder.IndexOf("Thunderstore Mod Manager", StringComparison.OrdinalIgnoreCase) >= 0
                || folder.IndexOf("/gale/", StringComparison.OrdinalIgnoreCase) >= 0
                || folder.IndexOf("-CasualtiesPrepared", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>Asks GitHub what is out there; does nothing if already busy.</summary>
    public static void Check(bool thenInstall = false)
    {
        // Busy guard: a second call during a request is dropped rather than queued.
        if (Current == State.Checking || Current == State.Downloading)
        {
            return;
        }
        _installAfterCheck = thenInstall;
        // A new check reopens a notice the player closed earlier.
        Dismissed = false;
        Begin(UnityWebRequest.Get(ReleasesUrl), State.Checking, Text.UpdateChecking);
    }

    /// <summary>Downloads and stages the found release, or checks first if none is known yet.</summary>
    public static void Install()
    {
        // Once an update is staged, Install does nothing.
        if (Current == State.Checking || Current == State.Downloading || Current == State.Ready)
        {
            return;
        }
        // This sets Failed, but DrawNotice shows it only if LatestVersion is already known; the
        // console still gets the message.
        if (ManagedByModManager)
        {
            // Say what to do instead.
            Set(State.Failed, Text.UpdateModManager);
            return;
        }
        // With no found release (Idle, UpToDate, Failed), this checks first and OnReleases calls
        // Install again when the check succeeds.
        if (Current != State.Available || string.IsNullOrEmpty(_assetUrl))
        {
            Check(thenInstall: true);
            return;
        }
        Begin(UnityWebRequest.Get(_assetUrl), State.Downloading, Text.F(Text.UpdateDownloading, LatestVersion));
    }

    /// <summary>Finishes a web request started by <see cref="Begin"/>; called every frame.</summary>
    public static void Tick()
    {
        if (!_autoChecked)
        {
            if (_autoCheckAt < 0f)
            {
                // Scheduled on the first frame, so the delay counts from then, not from process
                // start.
                _autoCheckAt = Time.realtimeSinceStartup + 5f; // let the console and world load first
            }
            if (Time.realtimeSinceStartup >= _autoCheckAt)
            {
                _autoChecked = true;
                // The setting is read only once, at the due time; enabling it later starts no
                // automatic check this session.
                if (ModConfig.CheckForUpdates.Value)
                {
                    Check();
                }
            }
        }
        // Polled each frame; there is no callback.
        if (_request == null || !_request.isDone)
        {
            return;
        }

        UnityWebRequest request = _request;
        // Cleared before handling because OnReleases may call Install, which stores a new request
        // in _request; finally then disposes only the finished one.
        _request = null;
        try
        {
            // Network errors and HTTP error statuses both end here as Failed.
            if (request.result != UnityWebRequest.Result.Success)
            {
                Set(State.Failed, Text.F(Text.UpdateNoGitHub, request.error));
                return;
            }
            // The state set by Begin says what the body is.
            if (Current == State.Checking)
            {
                OnReleases(request.downloadHandler.text);
            }
            else if (Current == State.Downloading)
            {
                OnDownloaded(request.downloadHandler.data);
            }
        }
        catch (Exception ex)
        {
            // Any parse, hash, extraction or file error ends the attempt as Failed with its
            // message.
            Plugin.Logger.LogError("Update failed: " + ex);
            Set(State.Failed, Text.F(Text.UpdateFailed, ex.Message));
        }
        finally
        {
            request.Dispose();
        }
    }

    static void Begin(UnityWebRequest request, State state, string message)
    {
        request.SetRequestHeader("User-Agent", UserAgent);
        request.SetRequestHeader("Accept", "application/vnd.github+json");
        // Seconds; a stalled request ends as a failed result rather than hanging Tick forever.
        request.timeout = 30;
        _request = request;
        Set(state, message);
        // _request and the state are set before sending so Tick and Progress see them at once.
        request.SendWebRequest();
    }

    static void OnReleases(string json)
    {
        // Find the newest release that is a real, published release.
        Version? best = null;
        JObject? bestRelease = null;
        foreach (JObject release in JArray.Parse(json).OfType<JObject>())
        {
            // Missing draft or prerelease fields count as false.
            if (release.Value<bool?>("draft") == true || release.Value<bool?>("prerelease") == true)
            {
                continue;
            }
            string tag = release.Value<string>("tag_name") ?? string.Empty;
            if (!tag.StartsWith(TagPrefix, StringComparison.Ordinal))
            {
                continue;
            }
            // "v1.4.0" gives 1.4.0; "1.4.0" or "v1.4-beta" are skipped.
            if (!Version.TryParse(tag.Substring(TagPrefix.Length), out Version version))
            {
                continue;
            }
            // The highest version wins regardless of list order.
            if (best == null || version > best)
            {
                best = version;
                bestRelease = release;
            }
        }

        // Version compares missing parts as lowest: with 1.3.1 installed, "v1.4" (1.4) is newer,
        // while "v1.3" (1.3) is not.
        if (best == null || best <= InstalledVersion)
        {
            Set(State.UpToDate, Text.F(Text.UpdateUpToDate, MyPluginInfo.PLUGIN_VERSION));
            return;
        }

        // Text comes from the parsed tag, so "v1.4" gives "1.4" and the fallback asset name
        // becomes "CasPrepared-1.4.zip".
        LatestVersion = best.ToString();
        // A release without an assets array gives an empty list and ends as UpdateMissing below.
        List<JObject> assets = (bestRelease!["assets"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        // Prefer the stable name; fall back to the versioned asset.
        JObject? asset = assets.FirstOrDefault(l => string.Equals(l.Value<string>("name"), Package + ".zip", StringComparison.OrdinalIgnoreCase))
            ?? assets.FirstOrDefault(l => string.Equals(l.Value<string>("name"), $"{Package}-{LatestVersion}.zip", StringComparison.OrdinalIgnoreCase));
        _assetUrl = asset?.Value<string>("browser_download_url");
        _assetDigest = asset?.Value<string>("digest"); // "sha256:...", from GitHub itself
        if (_assetUrl == null)
        {
            Set(State.Failed, Text.F(Text.UpdateMissing, LatestVersion, ReleasesPage));
            return;
        }

        Set(State.Available, ManagedByModManager
            ? Text.F(Text.UpdateOutModManager, LatestVersion)
            : Text.F(Text.UpdateOut, LatestVersion, MyPluginInfo.PLUGIN_VERSION));
        Plugin.Logger.LogInfo($"Update available: {LatestVersion} ({_assetUrl}).");

        // Managed copies stop at Available; Install would only report the manager message.
        if (_installAfterCheck && !ManagedByModManager)
        {
            Install();
        }
    }

    static void OnDownloaded(byte[] zip)
    {
        if (zip == null || zip.Length == 0)
        {
            throw new InvalidDataException("empty download");
        }
        // Checked only for a "sha256:<hex>" digest; the hash is written as lowercase hex and
        // compared ignoring case.
        if (!string.IsNullOrEmpty(_assetDigest) && _assetDigest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
        {
            string actual;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                actual = string.Concat(sha.ComputeHash(zip).Select(b => b.ToString("x2")));
            }
            if (!string.Equals(actual, _assetDigest.Substring("sha256:".Length), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("the download does not match its SHA-256, nothing was installed");
            }
        }

        string staging = StagingFolder;
        if (Directory.Exists(staging))
        {
            // Removes files from an earlier staged update so they cannot mix with this one.
            Directory.Delete(staging, recursive: true);
        }
        string files = Path.Combine(staging, "files");
        Directory.CreateDirectory(files);

        int written = 0;
        // Only files under the package folder are extracted.
        const string prefix = Package + "/";
        using (var archive = new System.IO.Compression.ZipArchive(new MemoryStream(zip), System.IO.Compression.ZipArchiveMode.Read))
        {
            foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                // Only entries under "CasPrepared/" are kept: "CasPrepared/lang/en.json" becomes
                // "lang/en.json", while "README.md" and directory entries are skipped.
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || name.EndsWith("/"))
                {
                    continue;
                }
                string relative = name.Substring(prefix.Length);
                // Any name containing "..", even inside a file name, is skipped so no entry lands
                // outside the files folder.
                if (relative.Length == 0 || relative.Contains(".."))
                {
                    continue;
                }
                string target = Path.Combine(files, relative.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using (Stream input = entry.Open())
                using (FileStream output = File.Create(target))
                {
                    input.CopyTo(output);
                }
                written++;
            }
        }
        // The files folder already exists by now; the exception leaves it empty and the state
        // Failed.
        if (written == 0)
        {
            throw new InvalidDataException("no CasPrepared files in the download");
        }

        // Records the version and the folder this copy was loaded from, beside the files folder.
        File.WriteAllLines(Path.Combine(staging, "update.txt"), new[]
        {
            "version=" + LatestVersion,
            "target=" + PluginFolder,
        });
        // Ready is set only after the files, update.txt and the patcher all exist.
        WritePatcher();
        Set(State.Ready, Text.F(Text.UpdateReady, LatestVersion));
        Plugin.Logger.LogInfo($"Update {LatestVersion} staged in {staging} ({written} file(s)); installed on the next start.");
    }

    /// <summary>Puts the installer where BepInEx's patchers are loaded from.</summary>
    static void WritePatcher()
    {
        // The embedded DLL is read fully before anything on disk is touched.
        byte[] bytes;
        using (Stream? stream = typeof(Updater).Assembly.GetManifestResourceStream(PatcherResource))
        {
            if (stream == null)
            {
                throw new InvalidDataException("the updater patcher is missing from the mod");
            }
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                bytes = buffer.ToArray();
            }
        }
        string folder = Path.Combine(BepInEx.Paths.PatcherPluginPath, Package);
        string path = Path.Combine(folder, PatcherResource);
        // An identical copy is left as it is, so a repeat install rewrites nothing.
        if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(bytes))
        {
            return;
        }
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// The console gets only settled states, not Checking or Downloading; with no console instance
    /// it is skipped.
    /// </summary>
    static void Set(State state, string message)
    {
        Current = state;
        Message = message;
        if (state != State.Checking && state != State.Downloading)
        {
            ConsoleScript? console = ConsoleScript.instance;
            console?.LogToConsole("[CasPrepared] " + message);
        }
    }

    /// <summary>
    /// The small window shown outside a world while an update is on offer, downloading,
    /// staged or failed. The install button is hidden when a mod manager put this copy in place.
    /// </summary>
    public static void DrawNotice()
    {
        // Shown only outside a world; a dismissed notice stays hidden until the next Check.
        if (Dismissed || WorldGeneration.world != null)
        {
            return;
        }
        if (Current != State.Available && Current != State.Downloading && Current != State.Ready && Current != State.Failed)
        {
            return; // nothing to say
        }
        if (Current == State.Failed && LatestVersion == null)
        {
            return; // a failed check without a known update is not worth a window
        }

        PixelSkin.Ensure();
        GUISkin previous = GUI.skin;
        // The previous skin is restored in finally even if drawing throws.
        GUI.skin = PixelSkin.Skin;
        try
        {
            float u = PixelSkin.Unit;
            // Anchored bottom-right with one unit of margin: with u = 20, width is min(506,
            // Screen.width − 40) and height is 112.
            float width = Mathf.Min(25.3f * u, Screen.width - 2f * u);
            float height = 5.6f * u;
            var frame = new Rect(Screen.width - width - u, Screen.height - height - u, width, height);
            GUI.Box(frame, GUIContent.none, PixelSkin.Window);
            GUILayout.BeginArea(new Rect(frame.x + u * 0.6f, frame.y + u * 0.4f, frame.width - u * 1.2f, frame.height - u * 0.8f));
            PixelSkin.FitLabel(Text.UpdateTitle, PixelSkin.Accent, GUILayout.ExpandWidth(true));
            // Progress is rounded to a whole percent, so 0.437 shows as 44.
            GUILayout.Label(Current == State.Downloading
                ? Text.F(Text.UpdateProgress, LatestVersion, Mathf.RoundToInt(Progress * 100f))
                : Message, RuleEditor.Wrap(Current == State.Failed ? PixelSkin.Danger : PixelSkin.Small), GUILayout.ExpandHeight(true));
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (Current == State.Available && !ManagedByModManager
                && PixelSkin.FitButton(Text.UpdateButton, PixelSkin.SmallButton, GUILayout.Width(u * 6f), GUILayout.Height(u * 1.5f)))
            {
                Install();
            }
            // No close button during a download, so the notice stays up until the result is known.
            if (Current != State.Downloading
                && PixelSkin.FitButton(Current == State.Available ? Text.UpdateLater : Text.UpdateOk, PixelSkin.SmallButton, GUILayout.Width(u * 5f), GUILayout.Height(u * 1.5f)))
            {
                Dismissed = true;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }
        finally
        {
            GUI.skin = previous;
        }
    }
}
