using DDO_Launcher.Models;
using DDO_Launcher.Mods;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DDO_Launcher.Services;

public class ClientDownloadService
{
    private readonly HttpClient _http;
    private const int LargeFileConcurrency = 8;
    private const int SmallFileConcurrency = 16;
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes. Files at or above this size use the large-file pool.
    /// </summary>
    private const long LargeFileThresholdBytes = 2 * 1024 * 1024;
    private const string PatchFilesName = "patch-files.jsonc";
    private const string LocalManifestName = ".launcher_manifest.json";

    private readonly ClientFileLister _lister;

    public ClientDownloadService(HttpClient http)
    {
        _http = http;
        _lister = new ClientFileLister(http);
    }

    /// <summary>When the current manifest was generated, as reported by the file lister.</summary>
    public DateTime? ManifestGeneratedAt => _lister.ManifestGeneratedAt;

    /// <summary>The last listing error reported by the file lister, if any.</summary>
    public string? LastListingError => _lister.LastListingError;

    private async Task<FileManifest> GetListingAsync(
        IProgress<string>? status,
        bool allowCache,
        CancellationToken cancel)
    {
        // The listing is reused for at most 60 seconds. A forced verify and
        // DownloadSpecificFilesAsync always refetch it.
        if (allowCache && _cachedListing != null && DateTime.UtcNow - _cachedListingAtUtc < ListingCacheLifetime)
        {
            return _cachedListing;
        }

        var listing = await _lister.ListAsync(status, cancel);
        _cachedListing = listing;
        _cachedListingAtUtc = DateTime.UtcNow;
        return listing;
    }

    /// <summary>
    /// Strips the <c>{installDir}/</c> prefix from a file path.
    /// Launcher-managed paths include the prefix (e.g. "win32/Data/DDO.pak");
    /// the listing URL and index files expect the relative path without it.
    /// </summary>
    private static string StripInstallPrefix(string filePath)
    {
        var slash = filePath.IndexOf('/');
        // "win32/Data/DDO.pak" becomes "Data/DDO.pak". A path without a slash is returned
        // unchanged.
        return slash < 0 ? filePath : filePath[(slash + 1)..];
    }

    /// <summary>
    /// Combines <paramref name="relativePath"/> with the install directory and
    /// returns false when the result would lie outside that directory.
    /// </summary>
    private static bool TryResolveLocalPath(string installDir, string relativePath, out string localPath)
    {
        localPath = "";
        try
        {
            // An empty installDir resolves against the current working directory.
            var root = Path.GetFullPath(string.IsNullOrEmpty(installDir) ? "." : installDir);
            var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, relativePath));
            // This rejects any listing path that resolves outside the install directory, such as
            // one containing "..". The separator is appended so that a sibling like "Game2" does
            // not pass as a child of "Game".
            if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        catch (Exception)
        {
            return false;
        }

        // The returned path is built from the unnormalised installDir, while the check above ran
        // on its full path.
        localPath = Path.Combine(installDir, relativePath);
        return true;
    }

    /// <summary>
    /// Loads the local manifest from <c>.launcher_manifest.json</c> in the
    /// install directory. Returns an empty dictionary if the file is missing
    /// or cannot be parsed.
    /// <para>
    /// Falls back to the legacy <c>.ddon-manifest.json</c> format (bare
    /// path→size map). Entries from the legacy format have no server mtime
    /// and no hash.
    /// </para>
    /// </summary>
    private static Dictionary<string, LocalFileEntry> LoadLocalManifest(string installDir)
    {
        var result = new Dictionary<string, LocalFileEntry>(StringComparer.OrdinalIgnoreCase);
        var manifestPath = Path.Combine(installDir, LocalManifestName);
        var legacyPath = Path.Combine(installDir, ".ddon-manifest.json");

        if (File.Exists(manifestPath))
        {
            try
            {
                var manifest = JsonSerializer.Deserialize<LocalManifest>(File.ReadAllText(manifestPath));
                if (manifest?.Files != null)
                {
                    foreach (var entry in manifest.Files)
                    {
                        if (!string.IsNullOrEmpty(entry.Path))
                        {
                            result[entry.Path] = entry;
                        }
                    }
                }
            }
            catch
            {
                // Corrupt manifest — treat as empty
            }

            return result;
        }

        // Fall back to legacy .ddon-manifest.json (bare path→size map, no hashes).
        if (File.Exists(legacyPath))
        {
            try
            {
                var json = File.ReadAllText(legacyPath);
                var sizes = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                if (sizes != null)
                {
                    foreach (var kv in sizes)
                    {
                        // Keys starting with "_" hold metadata, not file paths.
                        if (kv.Key.StartsWith("_")) continue; // skip "_manifest_generated" metadata
                        if (kv.Value.ValueKind == JsonValueKind.Number && kv.Value.TryGetInt64(out var size))
                        {
                            result[kv.Key] = new LocalFileEntry { Path = kv.Key, Size = size };
                        }
                    }
                }
            }
            catch
            {
                // Corrupt legacy manifest — ignore, start fresh
            }
        }

        return result;
    }

    /// <summary>
    /// Adds the <paramref name="entry"/> only if the manifest has no record
    /// for its path yet.
    /// </summary>
    private static void RecordIfAbsent(Dictionary<string, LocalFileEntry> manifest,
        LocalFileEntry entry)
    {
        if (!manifest.ContainsKey(entry.Path))
            manifest[entry.Path] = entry;
    }

    /// <summary>
    /// Persists the local manifest to <c>.launcher_manifest.json</c>
    /// with the full per-file metadata.
    /// </summary>
    private static void SaveLocalManifest(string installDir, Dictionary<string, LocalFileEntry> files)
    {
        var manifestPath = Path.Combine(installDir, LocalManifestName);
        var manifest = new LocalManifest
        {
            SourceUrl = ServerConfig.ClientFilesUrl,
            InstallDir = "",
            Files = files.Values.ToList(),
        };
        // Every save rewrites the whole file, so the in-memory dictionary is the single source of
        // entries.
        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(manifestPath, json);
    }

    /// <summary>
    /// Verifies local files against the server listing and downloads missing or
    /// changed files, skipping files that are already up to date.
    /// <para>
    /// Files in <c>patch-files.jsonc</c> are downloaded unless the result of a
    /// previous <see cref="CheckForUpdatesAsync"/> call shows they are not newer.
    /// </para>
    /// <para>
    /// The local manifest (<c>.launcher_manifest.json</c>) is used to skip files
    /// whose server mtime has not changed. Pass <paramref name="force"/> = <c>true</c>
    /// to download every file in the listing.
    /// </para>
    /// </summary>
    /// <param name="lastSyncUtc">
    /// Time of the last completed sync. When set, any file whose server mtime is
    /// &lt;= this value is treated as up to date.
    /// </param>
    public async Task<List<string>> VerifyAndDownloadAsync(
        string installDir,
        IProgress<DownloadProgressReport> progress,
        CancellationToken cancel = default,
        bool force = false,
        DateTime? lastSyncUtc = null)
    {
        cancel.ThrowIfCancellationRequested();

        var manifest = await GetListingAsync(new StatusOnlyProgress(progress), allowCache: !force, cancel);

        // Fetch list of patch files
        HashSet<string> patchFiles;
        try
        {
            var patchJsonc = await _http.GetStringAsync(ServerConfig.ClientFilesUrl + PatchFilesName, cancel);
            patchFiles = ParsePatchFilesJsonc(patchJsonc);
        }
        catch
        {
            // If patch file list is unavailable, continue without it
            patchFiles = new HashSet<string>();
        }

        // Use cached update check result from a previous call to CheckForUpdatesAsync
        var cachedUpdateResult = _cachedUpdateResult;

        // Load local manifest for fast-path verification
        var localManifest = LoadLocalManifest(installDir);

        // Files that belong to installed mods — kept when the server has a newer version.
        var modFilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var mod in ModStore.Enumerate(installDir))
                foreach (var p in mod.Footprint)
                    modFilePaths.Add(p);
        }
        catch { /* Mod store unreadable — proceed without protection. */ }

        // Build download result
        var downloadList = new List<FileEntry>();
        var total = 0;
        long alreadyOkBytes = 0;

        // ---- Single pass: resolve fast-path & build download list ----
        foreach (var file in manifest.Files)
        {
            cancel.ThrowIfCancellationRequested();
            var relativePath = StripInstallPrefix(file.Path);
            // An unresolvable path is still queued so that DownloadSingleFileAsync throws on it,
            // and it ends up in the failure list shown to the user.
            if (!TryResolveLocalPath(installDir, relativePath, out var localPath))
            {
                // Reported as a failed file by the download step.
                downloadList.Add(file);
                continue;
            }

            // The directory is created even for files that will be skipped.
            var localDir = Path.GetDirectoryName(localPath);
            if (localDir != null && !Directory.Exists(localDir))
                Directory.CreateDirectory(localDir);

            // Forced download — include every file in the list regardless of local state
            if (force)
            {
                downloadList.Add(file);
                continue;
            }

            // ------------------------------------------------------------------
            // Fast path: local manifest has an entry for this file
            // ------------------------------------------------------------------
            localManifest.TryGetValue(file.Path, out var cachedEntry);

            // Files installed by a mod are never overwritten with the server version.
            var isModFile = modFilePaths.Contains(ModStore.NormalizePath(file.Path));

            // Patch files bypass the manifest and mtime checks entirely. Their fate depends only
            // on the last CheckForUpdatesAsync result, and no cached result means "download".
            if (patchFiles.Contains(file.Path))
            {
                // Patch file: download unless the cached update check says it is
                // not newer and the file is already present.
                if (cachedUpdateResult == null || cachedUpdateResult.NewerPatchPaths.Contains(file.Path))
                {
                    downloadList.Add(file);
                }
                else if (File.Exists(localPath))
                {
                    // Recorded with the listed size but no server mtime or hash, so this entry
                    // never qualifies for the primary fast path.
                    RecordIfAbsent(localManifest, new LocalFileEntry { Path = file.Path, Size = file.Size });
                    total += 1;
                    alreadyOkBytes += file.Size;
                }
                else
                {
                    // File missing even though server has an older version — download it.
                    downloadList.Add(file);
                }
            }
            else if (!File.Exists(localPath))
            {
                // File absent entirely → must download
                downloadList.Add(file);
            }
            else if (cachedEntry?.ServerMtime is { } cachedMtime && file.Mtime is { } serverMtime)
            {
                // Exact equality is used, not ordering, so any server-side change in mtime,
                // forwards or back, counts as a new version.
                if (serverMtime == cachedMtime)
                {
                    // ------------------------------------------------------------------
                    // Primary fast path: server mtime equals our cached entry.
                    // The file hasn't changed on the server side. Trust it without
                    // touching the disk at all.
                    // ------------------------------------------------------------------
                    total += 1;
                    // The recorded size is counted, not the current length on disk, because the
                    // disk is never touched on this path.
                    alreadyOkBytes += cachedEntry!.Size;
                }
                else
                {
                    // ------------------------------------------------------------------
                    // Server has a newer version. Mod-installed files and files the
                    // user edited since we downloaded them are kept; everything else
                    // is re-downloaded.
                    // ------------------------------------------------------------------
                    if (isModFile || LooksLocallyModified(localPath, cachedEntry!))
                    {
                        total += 1;
                        alreadyOkBytes += cachedEntry!.Size;
                    }
                    else
                    {
                        downloadList.Add(file);
                    }
                }
            }
            else
            {
                // ------------------------------------------------------------------
                // Secondary fast path: no cached server mtime. When a last-sync time
                // and a server mtime are both known, use them as the gate.
                // ------------------------------------------------------------------
                var localFileInfo = new FileInfo(localPath);

                // Without a cached mtime, the last completed sync time acts as the gate. A file
                // whose server mtime is not after that sync is taken as current.
                if (lastSyncUtc is { } lastSync && file.Mtime is { } serverMt)
                {
                    if (serverMt <= lastSync)
                    {
                        // Server mtime is unchanged since the last sync — trust the
                        // local file and record it for future runs.
                        RecordIfAbsent(localManifest, new LocalFileEntry
                        {
                            Path = file.Path,
                            Size = localFileInfo.Length,
                            ServerMtime = serverMt,
                        });
                        total += 1;
                        alreadyOkBytes += localFileInfo.Length;
                    }
                    else if (!isModFile && (cachedEntry == null
                        || localFileInfo.Length == cachedEntry.Size))
                    {
                        // Server changed since last sync and the local file still
                        // matches our record, or has none — download the new version.
                        downloadList.Add(file);
                    }
                    else
                    {
                        // Server changed, but the local file differs from our record
                        // (or belongs to a mod) — keep it and record it.
                        localManifest[file.Path] = new LocalFileEntry
                        {
                            Path = file.Path,
                            Size = localFileInfo.Length,
                            ServerMtime = serverMt,
                        };
                        total += 1;
                        alreadyOkBytes += localFileInfo.Length;
                    }
                }
                else if (localFileInfo.Length >= file.Size)
                {
                    // No gate available — size is the fallback check.
                    // Record a fresh entry for future runs.
                    RecordIfAbsent(localManifest, new LocalFileEntry
                    {
                        Path = file.Path,
                        Size = localFileInfo.Length,
                    });
                    total += 1;
                    alreadyOkBytes += file.Size;
                }
                else
                {
                    // File truncated → re-download.
                    downloadList.Add(file);
                }
            }
        }

        // ------------------------------------------------------------------
        // Patch files not covered by the listing walk above.
        // ------------------------------------------------------------------
        var coveredPaths = new HashSet<string>(
            manifest.Files.Select(f => f.Path),
            StringComparer.OrdinalIgnoreCase);

        // These patch files exist on the server but are absent from the listing. They are queued
        // with Size 0, so their byte totals are unknown.
        var remainingPatch = patchFiles.Where(p => !coveredPaths.Contains(p)).ToList();

        if (!force)
        {
            foreach (var patchPath in remainingPatch)
            {
                cancel.ThrowIfCancellationRequested();

                var patchRelativePath = StripInstallPrefix(patchPath);
                if (!TryResolveLocalPath(installDir, patchRelativePath, out var patchLocalPath))
                {
                    // Reported as a failed file by the download step.
                    downloadList.Add(new FileEntry { Path = patchPath, Size = 0 });
                    continue;
                }

                // Skip if the cached update result confirms the server version is not newer.
                if (cachedUpdateResult != null && !cachedUpdateResult.NewerPatchPaths.Contains(patchPath))
                {
                    if (File.Exists(patchLocalPath))
                    {
                        // File exists and is not newer → already up to date, record and skip
                        RecordIfAbsent(localManifest, new LocalFileEntry
                        {
                            Path = patchPath,
                        });
                        total += 1;
                        continue;
                    }
                }

                // Prepare directory for this patch file
                var patchDir = Path.GetDirectoryName(patchLocalPath);
                if (patchDir != null && !Directory.Exists(patchDir))
                    Directory.CreateDirectory(patchDir);

                downloadList.Add(new FileEntry { Path = patchPath, Size = 0 });
            }
        }

        // ---- Report initial figures ----
        var totalFiles = manifest.Files.Count + remainingPatch.Count;
        // Size-0 entries add nothing here, so totalBytes can be lower than the real transfer when
        // unlisted patch files are queued.
        var totalBytes = alreadyOkBytes + downloadList.Where(f => f.Size > 0).Sum(f => f.Size);

        progress.Report(new DownloadProgressReport
        {
            StatusText = total == totalFiles ? "Client up to date" : $"Comparing… {total}/{totalFiles} up to date",
            Current = total,
            Total = totalFiles,
            BytesCurrent = alreadyOkBytes,
            BytesTotal = totalBytes,
            BytesText = total == totalFiles ? "" : $"{downloadList.Count} files to download",
        });

        // With nothing to download, the manifest still has to be saved to persist entries recorded
        // during the walk, and the completion marker is refreshed.
        if (downloadList.Count == 0)
        {
            // Save the manifest and write the install-complete marker
            SaveLocalManifest(installDir, localManifest);
            // The "O" format is the round-trip form that ParseSyncTimestamp reads back.
            File.WriteAllText(Path.Combine(installDir, ".install_complete"), DateTime.UtcNow.ToString("O"));
            return new List<string>();
        }

        // Thread-safe counters and collections
        var counters = new DownloadCounters { Completed = total, DownloadedBytes = alreadyOkBytes };
        var manifestLock = new object();
        var failedFiles = new ConcurrentBag<string>();
        var downloadedFiles = new ConcurrentBag<string>();

        // Download files with a semaphore to limit concurrency
        // Large files (>= 2 MB) get a lower concurrency limit since they're slow
        using var largeSemaphore = new SemaphoreSlim(LargeFileConcurrency);
        using var smallSemaphore = new SemaphoreSlim(SmallFileConcurrency);

        await Task.WhenAll(downloadList.Select(async file =>
        {
            // Files of 2 MB or more share the 8-slot pool and smaller ones share the 16-slot pool.
            // Size-0 patch entries always use the small pool.
            var semaphore = file.Size >= LargeFileThresholdBytes ? largeSemaphore : smallSemaphore;
            await semaphore.WaitAsync(cancel);
            try
            {
                await DownloadSingleFileAsync(
                    file, installDir, localManifest, manifestLock, progress,
                    counters, totalFiles, totalBytes, patchFiles.Contains(file.Path), cancel);
                downloadedFiles.Add(file.Path);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { failedFiles.Add(file.Path); }
            finally { semaphore.Release(); }
        }));

        // Save updated local manifest
        SaveLocalManifest(installDir, localManifest);

        // Report any failures
        if (!failedFiles.IsEmpty)
        {
            var failedList = string.Join("\n", failedFiles.Select(f => $"  • {f}"));
            // Throwing here leaves the ".install_complete" marker unwritten whenever any file
            // failed.
            throw new IOException(
                $"{failedFiles.Count} file(s) failed to download.\n\n" +
                $"Failed files:\n{failedList}\n\n" +
                $"The remaining files were downloaded successfully. " +
                $"Click Update again to retry the failed files.");
        }

        // Write the install-complete marker
        File.WriteAllText(Path.Combine(installDir, ".install_complete"), DateTime.UtcNow.ToString("O"));

        progress.Report(new DownloadProgressReport
        {
            StatusText = "Client up to date",
            Current = totalFiles,
            Total = totalFiles,
            BytesText = "",
        });

        return downloadedFiles.ToList();
    }

    /// <summary>
    /// Forces a complete redownload of the client — clears the local manifest
    /// and the install_complete marker, then runs verification + download.
    /// </summary>
    public async Task ForceDownloadAllAsync(
        string installDir,
        IProgress<DownloadProgressReport> progress,
        CancellationToken cancel = default)
    {
        // Delete the local manifest so the fast path is bypassed entirely
        var manifestPath = Path.Combine(installDir, LocalManifestName);
        // With the manifest gone, no fast-path entries remain. The forced run below re-records
        // every file it downloads.
        if (File.Exists(manifestPath))
            File.Delete(manifestPath);

        // Delete the install_complete marker
        var completePath = Path.Combine(installDir, ".install_complete");
        if (File.Exists(completePath))
            File.Delete(completePath);

        await VerifyAndDownloadAsync(installDir, progress, cancel, force: true);
    }

    /// <summary>
    /// Downloads a specific list of files by their relative paths (for example
    /// <c>JpnStartup_x64.dll</c>) into the install directory, bypassing patch/
    /// manifest verification. A path not found as given is matched by file name.
    /// </summary>
    public async Task DownloadSpecificFilesAsync(
        string installDir,
        List<string> relativePaths,
        IProgress<DownloadProgressReport> progress,
        CancellationToken cancel = default)
    {
        var manifest = await GetListingAsync(null, allowCache: false, cancel);

        var patchFiles = new HashSet<string>();
        try
        {
            var patchJsonc = await _http.GetStringAsync(ServerConfig.ClientFilesUrl + PatchFilesName, cancel);
            patchFiles = ParsePatchFilesJsonc(patchJsonc);
        }
        catch { }

        // Build a lookup: relative path (install prefix stripped) → FileEntry
        var fileLookup = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Files)
        {
            fileLookup[StripInstallPrefix(entry.Path)] = entry;
        }

        var localManifest = LoadLocalManifest(installDir);
        var initialDownloads = new List<(string relPath, FileEntry entry)>();
        var notFound = new List<string>();

        foreach (var relPath in relativePaths)
        {
            cancel.ThrowIfCancellationRequested();
            var normalized = relPath.Replace('\\', '/');

            if (fileLookup.TryGetValue(normalized, out var entry))
            {
                initialDownloads.Add((normalized, entry));
                continue;
            }

            var fileName = normalized.Contains('/')
                ? normalized[(normalized.LastIndexOf('/') + 1)..]
                : normalized;
            // FirstOrDefault on a dictionary returns a default pair with a null Key when nothing
            // matches, hence the IsNullOrEmpty test below. When several paths end in the same
            // name, the first one enumerated wins.
            var match = fileLookup.FirstOrDefault(kv =>
                kv.Key.EndsWith("/" + fileName, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrEmpty(match.Key))
            {
                initialDownloads.Add((match.Key, match.Value));
            }
            else
            {
                notFound.Add(normalized);
            }
        }

        if (initialDownloads.Count == 0)
            throw new Exception("None of the requested files were found in the remote manifest.");

        var total = initialDownloads.Count;
        progress.Report(new DownloadProgressReport
        {
            StatusText = $"Downloading {total} file(s)...",
            Current = 0,
            Total = total,
            BytesText = notFound.Count > 0 ? $"{notFound.Count} file(s) not found remotely" : "",
        });

        var counters = new DownloadCounters();
        var manifestLock = new object();
        var failedFiles = new ConcurrentBag<string>();

        using var largeSemaphore = new SemaphoreSlim(LargeFileConcurrency);
        using var smallSemaphore = new SemaphoreSlim(SmallFileConcurrency);

        await Task.WhenAll(initialDownloads.Select(async item =>
        {
            var semaphore = item.entry.Size >= LargeFileThresholdBytes ? largeSemaphore : smallSemaphore;
            await semaphore.WaitAsync(cancel);
            try
            {
                await DownloadSingleFileAsync(
                    item.entry, installDir, localManifest, manifestLock,
                    progress, counters, total, 0, patchFiles.Contains(item.entry.Path), cancel);
            }
            catch (OperationCanceledException) { throw; }
            catch { failedFiles.Add(item.entry.Path); }
            finally { semaphore.Release(); }
        }));

        SaveLocalManifest(installDir, localManifest);

        if (!failedFiles.IsEmpty)
        {
            var failedList = string.Join("\n", failedFiles.Select(f => $"  • {f}"));
            throw new IOException(
                $"{failedFiles.Count} file(s) failed to download.\n\n" +
                $"Failed files:\n{failedList}\n\n" +
                $"The remaining files were downloaded successfully.");
        }

        progress.Report(new DownloadProgressReport
        {
            StatusText = "Download complete",
            Current = total,
            Total = total,
            BytesText = "",
        });
    }

    private async Task DownloadSingleFileAsync(
        FileEntry file,
        string installDir,
        Dictionary<string, LocalFileEntry> localManifest,
        object manifestLock,
        IProgress<DownloadProgressReport> progress,
        DownloadCounters counters,
        int total,
        long totalBytes,
        bool isPatchFile,
        CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();

        var relativePath = StripInstallPrefix(file.Path);

        progress.Report(new DownloadProgressReport
        {
            IsFileStart = true,
            StatusText = relativePath,
            Current = Volatile.Read(ref counters.Completed),
            Total = total,
            BytesCurrent = Interlocked.Read(ref counters.DownloadedBytes),
            BytesTotal = totalBytes,
            BytesText = totalBytes > 0
                ? $"{Volatile.Read(ref counters.Completed)}/{total} files  {FormatBytes(Interlocked.Read(ref counters.DownloadedBytes))} / {FormatBytes(totalBytes)}"
                : $"{Volatile.Read(ref counters.Completed)}/{total} files",
        });

        // A path outside the install directory fails here, before any network request is made.
        if (!TryResolveLocalPath(installDir, relativePath, out var localPath))
            throw new IOException($"Invalid file path: {relativePath}");
        var localDir = Path.GetDirectoryName(localPath);

        if (localDir != null && !Directory.Exists(localDir))
            Directory.CreateDirectory(localDir);

        // The download goes to a sibling ".tmp" file first, so a failed or cancelled transfer
        // leaves the previous local file in place.
        var tmpPath = localPath + ".tmp";
        var fileUrl = ServerConfig.ClientFilesUrl + file.Path.Replace('\\', '/');
        long reportedBytes = Interlocked.Read(ref counters.DownloadedBytes);
        var throttle = Stopwatch.StartNew();
        var hash = await DownloadToFileAsync(fileUrl, tmpPath, cancel, onBytesReceived: delta =>
        {
            var bytesNow = Interlocked.Add(ref counters.DownloadedBytes, delta);
            // Progress is reported once 4 MB have arrived since the last report or 100 ms have
            // passed, whichever comes first. For example, 1 MB chunks arriving every 10 ms report
            // roughly every fourth chunk.
            if (bytesNow - reportedBytes < 4 * 1024 * 1024 && throttle.ElapsedMilliseconds < 100)
                return;
            reportedBytes = bytesNow;
            throttle.Restart();
            progress.Report(new DownloadProgressReport
            {
                StatusText = relativePath,
                Current = Volatile.Read(ref counters.Completed),
                Total = total,
                BytesCurrent = bytesNow,
                BytesTotal = totalBytes,
            });
        });

        var downloadedSize = new FileInfo(tmpPath).Length;
        // Patch files skip the size check because unlisted patch entries carry Size 0, and a
        // listed patch file may legitimately differ from its listed size.
        if (!isPatchFile && file.Size > 0 && downloadedSize != file.Size)
        {
            try { File.Delete(tmpPath); } catch { }
            throw new IOException(
                $"Size mismatch for {relativePath}: expected {file.Size} bytes, got {downloadedSize} bytes.");
        }

        // File.Move without an overwrite flag throws when the target exists, so an existing file
        // is deleted only here, after the new copy has fully arrived and passed the size check.
        if (File.Exists(localPath))
            File.Delete(localPath);

        File.Move(tmpPath, localPath);

        var completed = Interlocked.Increment(ref counters.Completed);
        var currentBytes = Interlocked.Read(ref counters.DownloadedBytes);

        // The counter is taken outside the lock, so every 100th completed file, counted across all
        // tasks, triggers an intermediate save.
        var saveCount = Interlocked.Increment(ref counters.SaveCounter);
        lock (manifestLock)
        {
            localManifest[file.Path] = new LocalFileEntry
            {
                Path = file.Path,
                Size = downloadedSize,
                Sha256 = hash,
                ServerMtime = file.Mtime,
                LocalMtime = File.GetLastWriteTimeUtc(localPath),
            };
            // Infrequently save to avoid excessive disk writes during download; a full
            // write still runs after the final batch of downloads completes.
            if (saveCount % 100 == 0)
                SaveLocalManifest(installDir, localManifest);
        }

        progress.Report(new DownloadProgressReport
        {
            StatusText = relativePath,
            Current = completed,
            Total = total,
            BytesCurrent = currentBytes,
            BytesTotal = totalBytes,
            BytesText = totalBytes > 0
                ? $"{completed}/{total} files  {FormatBytes(currentBytes)} / {FormatBytes(totalBytes)}"
                : $"{completed}/{total} files",
        });
    }

    /// <summary>
    /// Downloads a single file to a local path, returning its SHA-256 hex string.
    /// The download is aborted after 60 seconds without any data arriving.
    /// </summary>
    private async Task<string> DownloadToFileAsync(string url, string destPath,
        CancellationToken cancel, Action<long>? onBytesReceived = null)
    {
        cancel.ThrowIfCancellationRequested();

        // Track inactivity between chunks — a hung connection (no data arriving)
        // would otherwise stall the download forever. The timeout token is
        // linked into the read so fast downloads are never penalised.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancel, timeoutCts.Token);
        var effectiveCancel = linkedCts.Token;

        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, effectiveCancel);
            response.EnsureSuccessStatusCode();

            await using var remoteStream = await response.Content.ReadAsStreamAsync(effectiveCancel);
            await using var localStream = new FileStream(destPath, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 1024 * 1024, useAsync: true);

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // One 1 MB buffer is reused for every read, so memory use per download stays fixed
            // regardless of file size.
            var buffer = new byte[1024 * 1024]; // 1 MB buffer — fewer syscalls, cleaner progress
            int read;
            long expected = response.Content.Headers.ContentLength ?? -1;
            long received = 0;
            while ((read = await remoteStream.ReadAsync(buffer, effectiveCancel)) > 0)
            {
                await localStream.WriteAsync(buffer.AsMemory(0, read), effectiveCancel);
                sha.AppendData(buffer, 0, read);
                received += read;
                onBytesReceived?.Invoke(read);
                // Each chunk pushes the 60-second deadline forward, so the limit applies to
                // silence between reads rather than to total transfer time. The same timer also
                // covers the wait for response headers.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(60));
            }

            // A missing Content-Length yields -1, and a zero length also skips this check. Only a
            // known, positive length is compared with the bytes actually received.
            if (expected > 0 && received != expected)
            {
                throw new IOException(
                    $"Incomplete download: received {received}/{expected} bytes from {url}");
            }

            return ToHex(sha.GetHashAndReset());
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancel.IsCancellationRequested)
        {
            // Inactivity timeout — surface a clear IO-flavoured exception so the
            // caller can report it.
            TryDelete(destPath);
            throw new IOException("Download timed out after 60 seconds of inactivity: " + url);
        }
        catch
        {
            TryDelete(destPath);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>Converts SHA-256 bytes to a lowercase hex string.</summary>
    private static string ToHex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

    /// <summary>
    /// Returns true if the local file no longer matches the record we wrote when we
    /// last downloaded it — the user has edited it, so keep their version.
    /// <para>
    /// Size is checked first as a cheap fast-fail; if it's the same, we do a real
    /// SHA-256 hash to detect edits that left the size unchanged (e.g. a user
    /// changing i5Config=3 to i5Config=5 leaves the length identical).
    /// </para>
    /// <para>When <see cref="LocalFileEntry.Sha256"/> is null (legacy manifest)
    /// only the size is compared.</para>
    /// </summary>
    private static bool LooksLocallyModified(string localPath, LocalFileEntry record)
    {
        var info = new FileInfo(localPath);
        // A missing file is reported as unmodified. Callers reach this only after checking that
        // the file exists.
        if (!info.Exists) return false;
        // Legacy entries carry no hash, so only a size difference can mark them as edited.
        if (record.Sha256 is null)
            return info.Length != record.Size;

        // Cheap stat-only check first: if the OS mtime matches the LocalMtime we
        // stored after writing the file, nothing changed since. Skip the hash then.
        if (info.Length != record.Size)
            return true;
        // The stored LocalMtime must match to the tick. Any other value, including one changed by
        // a copy tool, falls through to a full hash.
        if (record.LocalMtime is { } lm && info.LastWriteTimeUtc == lm)
            return false;

        // mtime differs (or no record of it) — fall back to a real hash to detect
        // edits that kept the same size.
        return !string.Equals(HashFile(localPath), record.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Computes the SHA-256 of an existing file on disk (lowercase hex).</summary>
    private static string HashFile(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        return ToHex(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Parses a stored sync timestamp (round-trip format). Returns null when it
    /// is missing or cannot be parsed.
    /// </summary>
    public static DateTime? ParseSyncTimestamp(string lastSyncTimestamp)
    {
        if (string.IsNullOrEmpty(lastSyncTimestamp))
            return null;

        // RoundtripKind keeps the UTC kind of timestamps written with the "O" format, so they
        // compare correctly with server mtimes.
        if (!DateTime.TryParse(lastSyncTimestamp, null, DateTimeStyles.RoundtripKind, out var parsed))
            return null;

        return parsed;
    }

    /// <summary>
    /// Checks whether the remote patch files are newer than the last sync timestamp.
    /// Uses the file listing's mtimes when available, otherwise parallel
    /// HTTP HEAD requests.
    /// </summary>
    public async Task<CheckForUpdatesResult> CheckForUpdatesAsync(
        string lastSyncTimestamp, CancellationToken cancel = default)
    {
        // Parse patch paths first
        List<string> patchPaths;
        try
        {
            var jsonc = await _http.GetStringAsync(ServerConfig.ClientFilesUrl + PatchFilesName, cancel);
            patchPaths = ParsePatchFilesJsonc(jsonc).ToList();
        }
        catch
        {
            // Can't load patch-files.jsonc — treat as update available, and cache no result so
            // the update downloads every patch file
            _cachedUpdateResult = null;
            // No result is cached here, so VerifyAndDownloadAsync sees null and downloads every
            // patch file.
            return new CheckForUpdatesResult { NeedsUpdate = true, NewerPatchPaths = new HashSet<string>() };
        }

        if (patchPaths.Count == 0)
            return _cachedUpdateResult = new CheckForUpdatesResult { NeedsUpdate = false, NewerPatchPaths = new HashSet<string>() };

        var lastSync = ParseSyncTimestamp(lastSyncTimestamp);
        // A missing or unparsable timestamp makes every patch file count as newer, through
        // neverSynced.
        var lastSyncValue = lastSync ?? DateTime.MinValue;
        var neverSynced = lastSync is null;

        var listing = await GetListingAsync(null, allowCache: true, cancel);
        // The listing's mtimes are used only when it contains at least one ".jsonc" entry.
        // Otherwise each patch file gets its own HEAD request.
        if (listing.Files.Any(f => f.Path.EndsWith(".jsonc", StringComparison.OrdinalIgnoreCase)))
        {
            return _cachedUpdateResult = CheckPatchFilesFromListing(listing, patchPaths, lastSyncValue, neverSynced);
        }

        return _cachedUpdateResult = await CheckPatchFilesByHeadAsync(patchPaths, lastSyncValue, neverSynced, cancel);
    }

    private static CheckForUpdatesResult CheckPatchFilesFromListing(
        FileManifest listing,
        List<string> patchPaths,
        DateTime lastSync,
        bool neverSynced)
    {
        var lookup = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in listing.Files)
        {
            lookup[file.Path] = file;
        }

        var newerPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long maxLastModifiedTicks = 0;
        foreach (var path in patchPaths)
        {
            // A patch path missing from the listing, or listed without an mtime, is treated as
            // newer.
            if (!lookup.TryGetValue(path, out var entry) || entry.Mtime is not { } mtime)
            {
                newerPaths.Add(path);
                continue;
            }

            if (mtime.Ticks > maxLastModifiedTicks)
                maxLastModifiedTicks = mtime.Ticks;

            if (neverSynced || mtime > lastSync)
                newerPaths.Add(path);
        }

        return new CheckForUpdatesResult
        {
            NeedsUpdate = newerPaths.Count > 0,
            MaxLastModified = maxLastModifiedTicks <= 0 ? null : new DateTime(maxLastModifiedTicks, DateTimeKind.Utc),
            NewerPatchPaths = newerPaths,
        };
    }

    private async Task<CheckForUpdatesResult> CheckPatchFilesByHeadAsync(
        List<string> patchPaths,
        DateTime lastSync,
        bool neverSynced,
        CancellationToken cancel)
    {
        // At most 10 HEAD requests are in flight at once.
        using var semaphore = new SemaphoreSlim(10);
        var newerPaths = new ConcurrentBag<string>();
        long maxLastModifiedTicks = 0;

        await Task.WhenAll(patchPaths.Select(async path =>
        {
            await semaphore.WaitAsync(cancel);
            try
            {
                var fileUrl = ServerConfig.ClientFilesUrl + path.Replace('\\', '/');
                using var headReq = new HttpRequestMessage(HttpMethod.Head, fileUrl);
                using var headResp = await _http.SendAsync(headReq, cancel);
                if (headResp.IsSuccessStatusCode && headResp.Content.Headers.LastModified is { } lastModified)
                {
                    var utcLastModified = lastModified.UtcDateTime;
                    var fileTicks = utcLastModified.Ticks;
                    // This compare-and-swap loop keeps the largest Last-Modified value across
                    // concurrent tasks without a lock. It retries only when another task wrote in
                    // between.
                    var spin = new SpinWait();
                    while (true)
                    {
                        var current = Interlocked.Read(ref maxLastModifiedTicks);
                        if (fileTicks <= current || Interlocked.CompareExchange(ref maxLastModifiedTicks, fileTicks, current) == current)
                            break;
                        spin.SpinOnce();
                    }

                    if (neverSynced || utcLastModified > lastSync)
                        newerPaths.Add(path);
                }
                else
                {
                    // No usable date: treated as newer, as an unreachable file is below.
                    newerPaths.Add(path);
                }
            }
            catch
            {
                // Any failure, including a cancelled request, marks the path as newer, so an
                // unreachable server leads to a download rather than a skip. Cancellation while
                // waiting on the semaphore is not caught here and still propagates.
                newerPaths.Add(path);
            }
            finally
            {
                semaphore.Release();
            }
        }));

        return new CheckForUpdatesResult
        {
            NeedsUpdate = !newerPaths.IsEmpty,
            MaxLastModified = maxLastModifiedTicks <= 0 ? null : new DateTime(maxLastModifiedTicks, DateTimeKind.Utc),
            NewerPatchPaths = new HashSet<string>(newerPaths),
        };
    }

    /// <summary>
    /// Parses the <c><![CDATA[patch-files.jsonc]]></c> JSONC file — strips <c><![CDATA[//]]></c> comments
    /// before deserializing.
    /// </summary>
    private static HashSet<string> ParsePatchFilesJsonc(string jsonc)
    {
        // Remove single-line comments (lines that start with //)
        var cleaned = jsonc
            .Split('\n')
            .Where(l => !l.TrimStart().StartsWith("//"))
            .Select(l => l.TrimEnd());
        var json = string.Join("\n", cleaned);
        var paths = JsonSerializer.Deserialize<List<string>>(json);
        // This set uses the default case-sensitive comparer, so a patch path must match the
        // listing path's case exactly to be recognised.
        return paths is null ? new HashSet<string>() : new HashSet<string>(paths);
    }

    /// <summary>
    /// Cached file listing, reused for <see cref="ListingCacheLifetime"/>
    /// unless the caller disallows the cache.
    /// </summary>
    private FileManifest? _cachedListing;
    private DateTime _cachedListingAtUtc;
    private static readonly TimeSpan ListingCacheLifetime = TimeSpan.FromSeconds(60);

    /// <summary>Cached result from the most recent <see cref="CheckForUpdatesAsync"/> call.</summary>
    private CheckForUpdatesResult? _cachedUpdateResult;

    /// <summary>
    /// Converts bytes to a human-readable string (e.g. "1.5 GB", "340.0 KB").
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int i = 0;
        // Division stops at GB. For example, 1536 gives "1.5 KB" and 5 TB shows as "5120.0 GB".
        while (len >= 1024 && i < sizes.Length - 1)
        {
            i++;
            len /= 1024;
        }
        return $"{len:0.0} {sizes[i]}";
    }

    /// <summary>
    /// Result of an update check for patch files.
    /// </summary>
    public sealed class CheckForUpdatesResult
    {
        /// <summary>Whether any patch file has a server-side mtime newer than the last sync.</summary>
        public bool NeedsUpdate { get; init; }
        /// <summary>Latest mtime found among all patch files (UTC).</summary>
        public DateTime? MaxLastModified { get; init; }
        /// <summary>Paths that have a newer mtime on the server and need to be re-downloaded.</summary>
        public HashSet<string> NewerPatchPaths { get; init; } = new();
    }

    /// <summary>
    /// Checks whether the launcher itself has a newer version on the remote server,
    /// comparing the server's Last-Modified header with the running exe's write time.
    /// </summary>
    public async Task<bool> CheckForLauncherUpdateAsync(CancellationToken cancel = default)
    {
        var currentExe = Environment.ProcessPath;
        if (currentExe == null) return false;

        // Get our file modification time
        var ourLastWrite = File.GetLastWriteTimeUtc(currentExe);

        // HEAD request for the launcher exe
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, ServerConfig.LauncherDownloadUrl);
            using var resp = await _http.SendAsync(req, cancel);

            if (resp.Content.Headers.LastModified is { } lastMod)
            {
                // A response without a Last-Modified header, or with one not later than the exe's
                // write time, reports no update.
                if (lastMod.UtcDateTime > ourLastWrite)
                    return true;
            }
        }
        catch
        {
            // Offline or server unreachable — don't block the user
        }

        return false;
    }

    /// <summary>
    /// Downloads a newer version of the launcher exe to the given path.
    /// The caller is responsible for replacing the running exe.
    /// </summary>
    public async Task DownloadNewLauncherAsync(string destPath, IProgress<int>? progress = null, CancellationToken cancel = default)
    {
        cancel.ThrowIfCancellationRequested();

        // The 120-second limit is an inactivity window. Each chunk at 1136 restarts it.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancel, timeoutCts.Token);
        var effectiveCancel = linkedCts.Token;

        using var response = await _http.GetAsync(ServerConfig.LauncherDownloadUrl, HttpCompletionOption.ResponseHeadersRead, effectiveCancel);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength ?? -1;
        await using var remoteStream = await response.Content.ReadAsStreamAsync(effectiveCancel);
        await using var localStream = new FileStream(destPath, FileMode.Create, FileAccess.Write,
            FileShare.None, bufferSize: 1048576, useAsync: true);

        var buffer = new byte[1048576];
        long received = 0;
        int read;
        while ((read = await remoteStream.ReadAsync(buffer, effectiveCancel)) > 0)
        {
            await localStream.WriteAsync(buffer.AsMemory(0, read), effectiveCancel);
            received += read;
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(120));
            if (totalBytes > 0)
                progress?.Report((int)(received * 100 / totalBytes));
        }
    }

    public DateTime? CachedMaxLastModified => _cachedUpdateResult?.MaxLastModified;

    /// <summary>
    /// Forwards listing status strings as <see cref="DownloadProgressReport"/>s
    /// with Current/Total set to 0/1.
    /// </summary>
    private sealed class StatusOnlyProgress : IProgress<string>
    {
        private readonly IProgress<DownloadProgressReport> _inner;
        public StatusOnlyProgress(IProgress<DownloadProgressReport> inner) => _inner = inner;
        /// <summary>
        /// Current 0 of Total 1 keeps the progress bar empty while the text shows the listing
        /// status.
        /// </summary>
        public void Report(string value) => _inner.Report(new DownloadProgressReport { StatusText = value, BytesText = value, Current = 0, Total = 1 });
    }

    /// <summary>
    /// Counters shared across concurrent download tasks, updated with
    /// <see cref="Interlocked"/>.
    /// </summary>
    private sealed class DownloadCounters
    {
        /// <summary>
        /// These are fields rather than properties so they can be passed by ref to Interlocked and
        /// Volatile.
        /// </summary>
        public int Completed;
        public long DownloadedBytes;
        public int SaveCounter;
    }
}
