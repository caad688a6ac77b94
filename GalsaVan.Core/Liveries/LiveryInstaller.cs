using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GalsaVan.Core.Liveries;

/// <summary>Downloads a feed package ZIP (with a resume-with-backoff loop), verifies its sha256,
/// unpacks its package directories, and moves them into the user's MSFS Packages folder under
/// identical names, backing up or setting aside anything it displaces. Its own work folder sits
/// next to the Packages folder, never inside it.</summary>
public sealed class LiveryInstaller
{
    private readonly HttpClient http;
    private readonly Action<string>? log;

    /// <param name="http">A client whose timeouts are set for big files; each download attempt
    /// is bounded by <see cref="StallTimeout"/>.</param>
    /// <param name="log">Optional diagnostics sink (connects, resumes, close reasons).</param>
    public LiveryInstaller(HttpClient http, Action<string>? log = null) { this.http = http; this.log = log; }

    /// <summary>How long a download may sit without progress before it's treated as hung and
    /// resumed on a fresh connection (default 60 s).</summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>The feature's own work folder, beside the community package folder. A community
    /// folder may be a link to the real one, so the path resolves through the link first and the
    /// folder goes beside the real target.</summary>
    public static string WorkRoot(string community)
    {
        var path = Path.GetFullPath(community);
        try
        {
            // When the community folder is a link, the target's parent is used, so the work folder
            // sits beside the real folder rather than the link.
            if (new DirectoryInfo(path).ResolveLinkTarget(returnFinalTarget: true) is { } real)
                path = real.FullName;
        }
        catch (IOException) { } // a broken link — stage beside the literal
        // Trimming the trailing separator makes GetDirectoryName return the real parent. Without
        // it, "C:\X\Community\" would yield "C:\X\Community" and the work folder would land inside
        // the Packages folder.
        return Path.Combine(Path.GetDirectoryName(path.TrimEnd('\\', '/'))!, "GALSAVAN");
    }
    public static string StagingDir(string community) => Path.Combine(WorkRoot(community), "staging");
    public static string BackupDir(string community) => Path.Combine(WorkRoot(community), "backup");

    /// <summary>What sits at `path`: nothing, a real folder, or a link, file or anything that
    /// can't be read — which counts as a link and is never moved or deleted.</summary>
    public static FolderKind KindAt(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            if (info.Exists)
                return info.Attributes.HasFlag(FileAttributes.ReparsePoint) ? FolderKind.Link : FolderKind.Folder;
            // A missing directory with a LinkTarget is a dangling link. It counts as Link so
            // nothing is created over it or deleted through it.
            return File.Exists(path) || info.LinkTarget is not null ? FolderKind.Link : FolderKind.Missing;
        }
        catch (IOException) { return FolderKind.Link; }
        catch (UnauthorizedAccessException) { return FolderKind.Link; }
    }

    /// <summary>Downloads `item` into `dir`, resuming a partial file on a fresh connection when
    /// the transfer stalls or drops. Reports (received, total) for a progress bar. Returns the
    /// saved path; its sha256 is verified after the download.</summary>
    public async Task<string> DownloadAsync(LiveryItem item, string dir,
        Action<long /* received */, long /* total */>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        // The file name is whatever follows the last '/' of the URL's path; a query string or
        // fragment (signed or versioned links) is no part of it.
        var urlPath = item.Url.Split('?', '#')[0];
        var filePath = Path.Combine(dir, urlPath[(urlPath.LastIndexOf('/') + 1)..]);
        // Verify what's already there first — an earlier run can leave a complete ZIP behind.
        // A file that hashes clean is done; one that doesn't is refetched.
        if (File.Exists(filePath) && new FileInfo(filePath).Length is var have && have > 0)
        {
            // A leftover file of the wrong size is deleted without hashing. Only an exact-size
            // file costs a full read.
            if (have == item.Size && await Sha256Async(filePath, ct) == item.Sha256.ToLowerInvariant())
            {
                progress?.Invoke(have, have);
                log?.Invoke("download: " + item.Url + " already here, size and sha256 check out, nothing to fetch");
                return filePath;
            }
            File.Delete(filePath);
        }
        // After the 15th attempt an HttpRequestException or IOException is no longer caught and
        // propagates as it is.
        const int attempts = 15;
        for (var attempt = 1; ; attempt++)
        {
            // The resume offset is always taken from the file on disk, not from the last loop's
            // counter. A partial write therefore never skews the Range.
            long received = File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
            log?.Invoke("download: " + item.Url + " attempt " + attempt + " from " + received);
            // Each attempt gets its own token: it fires when no bytes arrive for StallTimeout (the
            // read loop pushes it back after every chunk) or when the caller cancels.
            using var attemptCt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // CancelAfter arms a stall timer, not a total limit. It is re-armed after each chunk,
            // so a slow but steady download never times out.
            attemptCt.CancelAfter(StallTimeout);
            var stalled = false;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, item.Url);
                if (received > 0) req.Headers.Range = new(received, null);
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, attemptCt.Token);
                if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    log?.Invoke("download: the leftover file is " + received + " bytes and the server refused its range — starting it over");
                    TryDelete(filePath);
                    // Continue skips the backoff delay and the attempt check below. Each 416 still
                    // uses up an attempt number, though.
                    continue;
                }
                resp.EnsureSuccessStatusCode();
                log?.Invoke("download: " + (int)resp.StatusCode + " " + resp.Content.Headers.ContentRange
                    + " type=" + resp.Content.Headers.ContentType);
                // A 200 to a Range request is the whole file again — overwrite instead of appending.
                if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent) received = 0;
                using var body = await resp.Content.ReadAsStreamAsync(attemptCt.Token);
                var mode = received > 0 ? FileMode.Append : FileMode.Create;
                using var fs = new FileStream(filePath, mode, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                var buf = new byte[64 * 1024];
                int n;
                while ((n = await body.ReadAsync(buf, attemptCt.Token)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n), attemptCt.Token);
                    received += n;
                    attemptCt.CancelAfter(StallTimeout);
                    // The total is never reported below received. Extra bytes past the feed's Size
                    // cannot push the bar past 100%.
                    progress?.Invoke(received, Math.Max(received, item.Size));
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                stalled = true;
            }
            catch (Exception ex) when ((ex is HttpRequestException or IOException) && attempt < attempts)
            {
                log?.Invoke("download: " + ex.GetType().Name + " — retrying on a fresh connection");
            }

            long onDisk = File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
            // A completed download is judged by bytes on disk, not by how the attempt ended. A
            // stream that dropped right after its last chunk still finishes here.
            if (onDisk >= item.Size)
            {
                var sha = await Sha256Async(filePath, ct);
                log?.Invoke("download: finished " + onDisk + " of " + item.Size + ", sha256 " + (sha == item.Sha256.ToLowerInvariant() ? "ok" : "BAD"));
                if (sha != item.Sha256.ToLowerInvariant())
                {
                    TryDelete(filePath);
                    throw new InvalidDataException("The download arrived corrupted (sha256 mismatch). Install again.");
                }
                return filePath;
            }
            var reason = stalled ? "stalled for " + StallTimeout.TotalSeconds + "s" : "cut off";
            log?.Invoke("download: " + reason + " at " + onDisk + " of " + item.Size + " — resuming its Range");
            if (attempt >= attempts) throw new IOException("The download stopped (" + reason + ").");
            // The backoff grows 1.5 s per attempt from 3.5 s and caps at 20 s. Attempt 4 waits 8
            // s, and from attempt 12 on it waits 20 s.
            await Task.Delay(Math.Min(20000, 2000 + 1500 * attempt), ct);
        }
    }

    /// <summary>Extracts one package's directory from the downloaded ZIP into a fresh folder inside
    /// `stagingRoot`. Returns that folder's path (the package name under the extract root).</summary>
    public static string Extract(string zipPath, LiveryPackage pkg, string stagingRoot)
    {
        // The random unpack folder keeps two packages, or a retry, from mixing files. The package
        // name is the last segment, so Swap can move it under the same name.
        var dest = Path.GetFullPath(Path.Combine(stagingRoot, "unpack-" + Guid.NewGuid().ToString("N")[..8], pkg.Name));
        // The trailing separator stops a sibling such as "Name2" from passing the prefix check for
        // "Name".
        var root = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(dest);
        var prefix = pkg.Path.TrimEnd('/') + "/";
        var n = 0;
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            foreach (var e in zip.Entries)
            {
                var rel = e.FullName.Replace('\\', '/');
                // The match is ordinal and case-sensitive, so an entry whose path differs only in
                // case from pkg.Path is not extracted.
                if (!rel.StartsWith(prefix, StringComparison.Ordinal)) continue; // not in this package
                var sub = rel[prefix.Length..];
                if (sub.Length == 0 || sub.EndsWith('/')) continue;  // the folder entry itself
                var target = Path.GetFullPath(Path.Combine(dest, sub.Replace('/', Path.DirectorySeparatorChar)));
                // An entry with ".." or a rooted path resolves outside dest and aborts the whole
                // extract. It is not skipped.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unsafe path in livery zip: " + e.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                e.ExtractToFile(target, overwrite: true);
                n++;
            }
        }
        // Both MSFS files must be at the package root. An empty or mismatched Path would otherwise
        // install a folder the simulator ignores.
        if (n == 0 || !File.Exists(Path.Combine(dest, "manifest.json")) || !File.Exists(Path.Combine(dest, "layout.json")))
            throw new InvalidDataException($"Package \"{pkg.Name}\" is missing from the zip or has no manifest.json/layout.json.");
        return dest;
    }

    /// <summary>Moves the staged directory to `target`. A link at `target` is refused. An existing
    /// folder is set aside in the work folder's staging and deleted after the move — or, with
    /// `foreign`, moved to <see cref="BackupDir"/> and its new path returned. If the move fails,
    /// the old folder is put back.</summary>
    public string? Swap(string staged, string target, bool foreign)
    {
        var parent = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(parent);
        string? setAside = null, backup = null;
        if (Directory.Exists(target))
        {
            if (KindAt(target) == FolderKind.Link) throw new IOException(target + " is a link; not touching it.");
            if (foreign)
            {
                // A foreign target goes to the backup folder, so the user keeps a way back.
                Directory.CreateDirectory(BackupDir(parent));
                // The timestamp to the second keeps repeat backups of the same package apart. Two
                // in the same second would collide and the Move would throw.
                backup = Path.Combine(BackupDir(parent), $"{Path.GetFileName(target)} {DateTime.Now:yyyyMMdd-HHmmss}");
                Directory.Move(target, backup);
            }
            else
            {
                // The old folder goes to the work folder's staging first, so the target name is free.
                setAside = Path.Combine(StagingDir(parent), "old-" + Guid.NewGuid().ToString("N")[..8]);
                // StagingDir(parent) resolves the same work folder as the community folder,
                // because parent is that folder.
                Directory.CreateDirectory(StagingDir(parent));
                Directory.Move(target, setAside);
            }
        }
        try
        {
            // The target name must be free here. Directory.Move throws if it exists, which is why
            // the old folder is moved away first.
            Directory.Move(staged, target);
        }
        catch
        {
            // Put the old folder back so a failed move never leaves the plane without one.
            if (setAside is not null) Directory.Move(setAside, target);
            else if (backup is not null) Directory.Move(backup, target);
            throw;
        }
        // The old folder is deleted only after the new one is in place. Until then it is the
        // restore source.
        if (setAside is not null) TryDeleteDir(setAside);
        // The unpack folder's parent just emptied (Extract put it there); drop that too.
        TryDeleteDir(Path.GetDirectoryName(staged));
        if (backup is not null) log?.Invoke("liveries: moved the existing " + Path.GetFileName(target) + " to " + backup);
        return backup;
    }

    /// <summary>Removes a real folder at `target` by moving it into the work folder's staging and
    /// deleting it there. No-op when nothing's there or it's a link.</summary>
    public static void Remove(string target)
    {
        if (KindAt(target) != FolderKind.Folder) return;
        var parent = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(StagingDir(parent));
        // Moving the folder out first makes the removal atomic from the simulator's side. If the
        // delete fails, leftovers sit in staging, where CleanStaging clears them.
        var setAside = Path.Combine(StagingDir(parent), "old-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.Move(target, setAside);
        TryDeleteDir(setAside);
    }

    /// <summary>Deletes everything in the work folder's staging (set-aside folders, interrupted
    /// unpacks). The backup folder is never touched — it's the user's way back.</summary>
    public static void CleanStaging(string community)
    {
        var stage = StagingDir(community);
        if (!Directory.Exists(stage)) return;
        foreach (var root in Directory.EnumerateDirectories(stage))
            TryDeleteDir(root);
    }

    /// <summary>Computes a file's sha256 as lower-case hex.</summary>
    public static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        var h = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    private static void TryDelete(string f) { try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// A failed delete is ignored on purpose. The leftover stays in staging for the next
    /// CleanStaging.
    /// </summary>
    private static void TryDeleteDir(string d) { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
