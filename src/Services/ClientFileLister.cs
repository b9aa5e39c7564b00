using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using DDO_Launcher.Models;

namespace DDO_Launcher.Services;

/// <summary>
/// Builds the client file list. Prefers the server's pre-generated
/// <c>filelist.json</c> manifest (a single request); falls back to walking the JSON
/// directory listing only when the manifest is missing, unreachable, or stale.
///
/// Every skip and fallback is logged (<see cref="LauncherLog"/>) and recorded on
/// the lister (<see cref="UsedDirectoryListing"/>, <see cref="SkippedDirectories"/>,
/// <see cref="LastListingError"/>) so a partial file list is never silent.
///
/// <c>filelist.json</c> itself and the other launcher-metadata names
/// (<see cref="IgnoredFileNames"/>) are excluded, so they never become files the
/// patcher downloads or treats as game files.
/// </summary>
public sealed class ClientFileLister(HttpClient http)
{
    /// <summary>
    /// How fresh the manifest must be before it is trusted over a live walk.
    /// </summary>
    private static readonly TimeSpan ManifestMaxAge = TimeSpan.FromHours(1);

    // Launcher/patcher metadata; never part of the game client.
    private const string ManifestName = "filelist.json";
    /// <summary>
    /// Matched case-insensitively on the file name alone, in both the manifest filter and the walk,
    /// so a match in any folder is dropped.
    /// </summary>
    private static readonly string[] IgnoredFileNames = [ManifestName, "patch-files.jsonc"];

    // Bounds the fan-out below.
    private const int DirectoryConcurrency = 32;

    /// <summary>
    /// Concurrent folder reads in WalkAsync add to this list, always under a lock on the list
    /// itself.
    /// </summary>
    private readonly List<string> _skippedDirectories = new();

    /// <summary>True when the list came from a live directory walk rather than the server's manifest.</summary>
    public bool UsedDirectoryListing { get; private set; }

    /// <summary>Why the manifest was not used, when it was not used. Set by the last <see cref="ListAsync"/> call.</summary>
    public string? LastListingError { get; private set; }

    /// <summary>Folders a directory walk could not read and left out of the list. Empty when the manifest was used.</summary>
    public IReadOnlyList<string> SkippedDirectories => _skippedDirectories;

    /// <summary>When the manifest was generated at, set only when it was used.</summary>
    public DateTime? ManifestGeneratedAt { get; private set; }

    /// <summary>Lists the full client, manifest-first.</summary>
    /// <param name="status">Progress for the UI, if wanted.</param>
    /// <param name="cancel">Cancels the walk.</param>
    /// <remarks>
    /// Throws <see cref="DirectoryListingUnavailableException"/> when the server can
    /// supply neither the manifest nor a directory listing.
    /// </remarks>
    public async Task<FileManifest> ListAsync(IProgress<string>? status = null, CancellationToken cancel = default)
    {
        // Reset on every call so state from an earlier listing never carries into this result or
        // its log lines.
        LastListingError = null;
        ManifestGeneratedAt = null;
        _skippedDirectories.Clear();
        // Times the whole listing, manifest fetch included.
        var walkWatch = Stopwatch.StartNew();

        var fetched = await FetchManifestAsync(status, cancel);
        var manifest = fetched.Manifest;
        // A manifest that comes with a RejectReason is not returned here, but it stays in scope as
        // the fallback if the walk fails.
        if (manifest is not null && fetched.RejectReason is null)
        {
            UsedDirectoryListing = false;
            ManifestGeneratedAt = manifest.GeneratedAt;
            LauncherLog.Info($"file list: manifest ({manifest.Files.Count} files, " +
                             $"generated {manifest.GeneratedAt:yyyy-MM-dd HH:mm:ss}Z) " +
                             $"in {walkWatch.Elapsed.TotalMilliseconds:F0} ms");
            return manifest;
        }

        // Set before the walk, so the reason stays recorded even when the walk succeeds.
        LastListingError = fetched.RejectReason;
        LauncherLog.Warn("file list: not using manifest — " + fetched.RejectReason);

        try
        {
            status?.Report("Scanning server…");
            // Subfolders that cannot be listed are recorded in _skippedDirectories instead of
            // thrown; only a root failure reaches the catches below.
            var files = await WalkAsync(status, cancel);
            UsedDirectoryListing = true;
            LauncherLog.Info($"file list: directory walk ({files.Count} files, " +
                             $"{_skippedDirectories.Count} folders skipped) " +
                             $"in {walkWatch.Elapsed.TotalMilliseconds:F0} ms");
            return new FileManifest
            {
                SourceUrl = ServerConfig.ClientFilesUrl,
                Files = files,
            };
        }
        catch (DirectoryListingUnavailableException walkFailure) when (manifest is not null)
        {
            // A stale manifest is still a complete list; prefer it to failing the check outright.
            UsedDirectoryListing = false;
            ManifestGeneratedAt = manifest.GeneratedAt;
            LastListingError = $"{fetched.RejectReason ?? walkFailure.Message}; used the manifest anyway ({walkFailure.Message})";
            LauncherLog.Warn("file list: stale manifest used as fallback — " + LastListingError);
            return manifest;
        }
        catch (DirectoryListingUnavailableException walkFailure)
        {
            UsedDirectoryListing = false;
            LastListingError = $"{fetched.RejectReason}; {walkFailure.Message}";
            LauncherLog.Warn("file list: no source available — " + LastListingError);
            // Rethrow keeps the original stack; the manifest's reason is still readable in
            // LastListingError.
            throw;
        }
    }

    /// <summary>
    /// Fetches and sanity-checks the manifest.
    /// </summary>
    /// <returns>
    /// <c>Manifest</c> set and <c>RejectReason</c> null when usable; otherwise
    /// <c>RejectReason</c> says why. <c>Manifest</c> stays set when the manifest was
    /// readable but has no or an outdated generation time.
    /// </returns>
    private async Task<ManifestFetch> FetchManifestAsync(IProgress<string>? status, CancellationToken cancel)
    {
        status?.Report("Checking server…");

        string body;
        try
        {
            using var response = await http.GetAsync(ServerConfig.ClientFilesUrl + ManifestName, cancel);
            if (!response.IsSuccessStatusCode)
                return new ManifestFetch(null, $"manifest returned HTTP {(int)response.StatusCode}");
            body = await response.Content.ReadAsStringAsync(cancel);
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested)
        {
            // The caller's cancellation is excluded from the catch, so it propagates instead of
            // turning into a fallback to the walk; a timed-out request falls back like any failure.
            return new ManifestFetch(null, "manifest unreachable: " + e.Message);
        }

        FileManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<FileManifest>(body);
        }
        catch (JsonException e)
        {
            return new ManifestFetch(null, "manifest unreadable: " + e.Message);
        }

        // A JSON null body, a missing Files array and an empty list all reject with no manifest to
        // fall back on.
        if (manifest?.Files is not { Count: > 0 })
            return new ManifestFetch(null, "manifest contained no files");

        // Launcher/patcher metadata is never a game file. Drop it here, in one place,
        // so nothing downstream has to special-case these names.
        manifest.Files.RemoveAll(file => IgnoredFileNames.Contains(Path.GetFileName(file.Path), StringComparer.OrdinalIgnoreCase));
        // Checked again because a manifest holding only metadata names is empty after filtering.
        if (manifest.Files.Count == 0)
            return new ManifestFetch(null, "manifest contained no files");

        // A missing or old timestamp still returns the manifest, so ListAsync can use it if the
        // walk fails.
        if (manifest.GeneratedAt is not { } generatedAt)
            return new ManifestFetch(manifest, "manifest has no generatedAt");
        // Example: generated 90 minutes ago gives an age of 90 minutes, over the 60-minute limit,
        // so the reason is "manifest is 90 minutes old".
        var age = DateTime.UtcNow - generatedAt.ToUniversalTime();
        if (age > ManifestMaxAge)
            return new ManifestFetch(manifest, $"manifest is {age.TotalMinutes:F0} minutes old");

        return new ManifestFetch(manifest, null);
    }

    /// <summary>Breadth-first over the listing, up to <see cref="DirectoryConcurrency"/> folders at a time.</summary>
    private async Task<List<FileEntry>> WalkAsync(IProgress<string>? status, CancellationToken cancel)
    {
        const string baseUrl = ServerConfig.ClientFilesUrl;
        var allFiles = new List<FileEntry>();
        // The root is marked visited from the start. Folders differing only in case count as one,
        // and each is queued at most once.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "" };
        var queue = new List<string> { "" };
        using var gate = new SemaphoreSlim(DirectoryConcurrency);

        while (queue.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            // Each pass reads one whole level; the next level goes into a fresh queue after every
            // read in this pass has finished.
            var directories = queue;
            var fetched = await Task.WhenAll(directories.Select(async dir =>
            {
                // Every folder's task starts at once; the semaphore keeps at most
                // DirectoryConcurrency requests in flight.
                await gate.WaitAsync(cancel);
                try
                {
                    return await ReadDirectoryAsync(baseUrl, dir, cancel);
                }
                catch (DirectoryListingUnavailableException) when (dir.Length > 0)
                {
                    // A folder the server cannot list is skipped rather than failing
                    // the check: a partial install is recoverable, a dead check is not.
                    // The root is left to fail, so a wholly unusable server surfaces.
                    lock (_skippedDirectories)
                        _skippedDirectories.Add(dir);
                    // An empty result lets a skipped folder pass through the merge below with no
                    // effect.
                    return ([], new List<string>());
                }
                finally
                {
                    gate.Release();
                }
            }));

            // Merging runs after WhenAll on one thread, so allFiles and visited need no lock.
            queue = [];
            foreach (var (files, folders) in fetched)
            {
                allFiles.AddRange(files);
                foreach (var folder in folders)
                    if (visited.Add(folder))
                        queue.Add(folder);
            }

            status?.Report($"Scanning server… {allFiles.Count} files in {visited.Count} folders");
        }

        return allFiles;
    }

    /// <returns>The files and child-folder paths for one directory.</returns>
    /// <exception cref="DirectoryListingUnavailableException">The request failed or timed out, or the server returned something other than a JSON listing.</exception>
    private async Task<(List<FileEntry> Files, List<string> Folders)> ReadDirectoryAsync(
            string baseUrl, string directory, CancellationToken cancel)
    {
        // Folder paths end in "/", so "sub/" becomes ".../client/sub/".
        var url = baseUrl + directory;
        string body;
        try
        {
            using (var response = await http.GetAsync(url, cancel))
            {
                if (!response.IsSuccessStatusCode)
                    throw new DirectoryListingUnavailableException($"{url} returned HTTP {(int)response.StatusCode}");
                body = await response.Content.ReadAsStringAsync(cancel);
            }
        }
        catch (Exception e) when (e is HttpRequestException || (e is OperationCanceledException && !cancel.IsCancellationRequested))
        {
            throw new DirectoryListingUnavailableException($"{url} unreachable: {e.Message}");
        }

        JsonDocument json;
        try
        {
            json = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            throw new DirectoryListingUnavailableException(url + " did not return a JSON listing");
        }

        using (json)
        {
            if (json.RootElement.ValueKind != JsonValueKind.Array)
                throw new DirectoryListingUnavailableException(url + " did not return a JSON listing");

            var files = new List<FileEntry>();
            var folders = new List<string>();
            foreach (var item in json.RootElement.EnumerateArray())
            {
                if (!item.TryGetProperty("name", out var nameElement))
                    continue;
                var name = nameElement.GetString();
                // "." and ".." would point back at the same folder or its parent.
                if (string.IsNullOrEmpty(name) || name is "." or "..")
                    continue;

                // An entry with no type, or any type other than "directory", is treated as a file.
                if (string.Equals(item.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null,
                    "directory", StringComparison.OrdinalIgnoreCase))
                {
                    folders.Add(directory + name + "/");
                    continue;
                }

                // Only files are filtered; a folder with an ignored name is still walked.
                if (IgnoredFileNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                    continue;

                // A missing or non-integer size becomes 0.
                files.Add(new FileEntry
                {
                    Path = directory + name,
                    Size = item.TryGetProperty("size", out var sizeElement) && sizeElement.TryGetInt64(out var size) ? size : 0L,
                    Mtime = ReadMtime(item),
                });
            }

            return (files, folders);
        }
    }

    /// <summary>
    /// The listing's <c>mtime</c> — an HTTP date, UTC. Returns null rather than
    /// failing the file when a listing ever omits or garbles it.
    /// </summary>
    private static DateTime? ReadMtime(JsonElement item)
    {
        if (!item.TryGetProperty("mtime", out var element) || element.GetString() is not { Length: > 0 } text)
            return null;
        // The exact HTTP-date form is tried first, then any invariant-culture date; both are read
        // as UTC when no zone is given.
        return DateTime.TryParseExact(text, "ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
            ? date
            : DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)
                ? date
                : null;
    }

    /// <summary>The outcome of trying the manifest.</summary>
    /// <param name="Manifest">The manifest, null when none could be read.</param>
    /// <param name="RejectReason">Why it was not usable; set even when a manifest object was recovered.</param>
    private readonly record struct ManifestFetch(FileManifest? Manifest, string? RejectReason);
}
