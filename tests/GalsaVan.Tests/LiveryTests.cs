/*
 * Tests the livery feed parser, the sync manager and the installer against a temporary Community
 * folder, with every HTTP request answered from an in-memory map of zip bytes. Each test gets its
 * own GUID-named root, created by the constructor and deleted on dispose. Serve builds a pack zip,
 * registers it under a versioned URL and returns a matching feed item. Manager wires a
 * LiveryManager to a feed callback, the shared handler, a state file, one sim location, and
 * sim-running and preference callbacks that the test controls. The tests call SyncAsync
 * repeatedly, changing those closures in between, and then check folders on disk, the recorded
 * state and the snapshot.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using GalsaVan.Core.Liveries;

namespace GalsaVan.Tests;

public class LiveryTests : IDisposable
{
    /// <summary>
    /// The GUID gives each test instance its own root, so tests running in parallel never share a
    /// Community folder or a state file.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-liveries-" + Guid.NewGuid().ToString("N"));
    private string Community => Path.Combine(_root, "Community");
    private string StatePath => Path.Combine(_root, "state", "liveries.json");
    /// <summary>
    /// Keyed by the full request URI, query included. ServeHandler answers 404 for any URL that was
    /// never registered, so downloading such a link fails.
    /// </summary>
    private readonly Dictionary<string, byte[]> _served = new();

    public LiveryTests() => Directory.CreateDirectory(Community);
    /// <summary>
    /// Cleanup is best effort: an IOException, which also covers a directory that is already gone,
    /// is swallowed so it never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

    [Fact]
    public void Parse_keeps_good_items_and_drops_unsafe_names_paths_and_folders()
    {
        // Only item 1 should survive. Item 2 has a ".." package name, item 3 has one package path
        // that climbs out with "../../Windows", and item 4 maps its folder to "../..". Item 1 also
        // gives its version as the string "3", which must still parse to the number 3.
        var feed = LiveryFeed.Parse(JsonDocument.Parse("""
            {"data":[
              {"id":1,"title":"GVN A320","fleet":"A320","sim":"both","version":"3","size":1000,"unpacked_size":4000,
               "sha256":"ABC","url":"http://x/a320.zip","image":"http://x/a320.png","folders":{"2024":"Community"},
               "packages":[{"name":"gvn-a320-livery","path":"pack/gvn-a320-livery/"}]},
              {"id":2,"title":"bad name","fleet":"A320","sim":"2020","version":1,"size":1,"unpacked_size":1,"sha256":"x","url":"http://x/b.zip",
               "packages":[{"name":"..","path":"b"}]},
              {"id":3,"title":"bad path","fleet":"A320","sim":"2020","version":1,"size":1,"unpacked_size":1,"sha256":"x","url":"http://x/c.zip",
               "packages":[{"name":"ok","path":"ok"},{"name":"ok2","path":"../../Windows"}]},
              {"id":4,"title":"bad folder","fleet":"A320","sim":"2024","version":1,"size":1,"unpacked_size":1,"sha256":"x","url":"http://x/d.zip",
               "folders":{"2024":"../.."},"packages":[{"name":"ok","path":"ok"}]}],
             "fleets":[{"key":"A320","name":"Airbus A320"}]}
            """).RootElement);

        var item = Assert.Single(feed.Items);
        // FleetName is "Airbus A320", the name looked up from the fleets list by key, not the
        // item's own fleet field. UnpackedSize is compared as a long.
        Assert.Equal((1, "Airbus A320", 3, 4000L, "ABC"), (item.Id, item.FleetName, item.Version, item.UnpackedSize, item.Sha256));
        Assert.Equal(("gvn-a320-livery", "pack/gvn-a320-livery/"), (item.Packages[0].Name, item.Packages[0].Path));
        // FolderFor("2024") returns the entry for that sim key from the item's folders map.
        Assert.Equal(("Community", "http://x/a320.png"), (item.FolderFor("2024"), item.Image));
        Assert.Equal("Airbus A320", Assert.Single(feed.Fleets).Name);
    }

    [Fact]
    public async Task Sync_installs_records_leaves_pilot_packs_and_removes_what_is_no_longer_wanted()
    {
        // This folder belongs to no feed package, so it must survive every sync, including the
        // final one that empties the feed.
        Directory.CreateDirectory(Path.Combine(Community, "pilot-pack"));
        File.WriteAllText(Path.Combine(Community, "pilot-pack", "manifest.json"), "{}");
        var a320 = Serve(1, "A320", "gvn-a320");
        var b738 = Serve(2, "B738", "gvn-b738");
        var feed = new LiveryFeed(new[] { a320, b738 }, new[] { new LiveryFleet("A320", "A320"), new LiveryFleet("B738", "737") });
        var off = new HashSet<string>();
        // The feed lambda reads the local variable feed, so reassigning it later changes what the
        // next SyncAsync sees. The off set is read live through the preferences callback in the
        // same way.
        var manager = Manager(() => feed, off);

        await manager.SyncAsync();
        Assert.True(File.Exists(Path.Combine(Community, "gvn-a320", "layout.json")));
        Assert.True(File.Exists(Path.Combine(Community, "gvn-b738", "manifest.json")));
        // LoadState reads the records saved at StatePath, one per installed package.
        Assert.Equal(new[] { "gvn-a320", "gvn-b738" }, manager.LoadState().Select(r => r.Package).OrderBy(p => p));
        Assert.All(manager.Snapshot().Items, i => Assert.Equal("installed", i.State));
        Assert.Equal("idle", manager.Snapshot().Phase);
        Assert.NotNull(manager.Snapshot().LastCheck);
        // This downloads the same item directly, to check the file name the installer picks when
        // it saves under _root.
        var zip = await new LiveryInstaller(new HttpClient(new ServeHandler(_served))).DownloadAsync(a320, _root, null, default);
        Assert.Equal("gvn-a320.zip", Path.GetFileName(zip));   // the link's query is no part of the file name

        off.Add("B738");                                        // the pilot switches the 737 fleet off
        await manager.SyncAsync();
        Assert.False(Directory.Exists(Path.Combine(Community, "gvn-b738")));
        Assert.True(Directory.Exists(Path.Combine(Community, "gvn-a320")));

        // The fleets stay the same and only the items become empty, so the remaining package is
        // removed because it left the feed, not because its fleet was switched off.
        feed = new LiveryFeed(new LiveryItem[0], feed.Fleets);  // the A320 livery leaves the feed
        await manager.SyncAsync();
        Assert.False(Directory.Exists(Path.Combine(Community, "gvn-a320")));
        Assert.Empty(manager.LoadState());
        Assert.True(File.Exists(Path.Combine(Community, "pilot-pack", "manifest.json")));
        // After the syncs, the staging directory must hold no leftover subdirectories.
        Assert.Empty(Directory.GetDirectories(LiveryInstaller.StagingDir(Community)));
    }

    [Fact]
    public async Task Sync_waits_while_the_sim_runs_then_replaces_a_foreign_folder_into_backup()
    {
        // A folder already has the package's name but has no record in state, and it holds a file
        // of the pilot's own.
        Directory.CreateDirectory(Path.Combine(Community, "gvn-a320"));
        File.WriteAllText(Path.Combine(Community, "gvn-a320", "mine.txt"), "pilot's");
        var feed = new LiveryFeed(new[] { Serve(1, "A320", "gvn-a320") }, new LiveryFleet[0]);
        var running = true;
        var manager = Manager(() => feed, new HashSet<string>(), () => running);

        // While the sim-running callback returns true, the item stays "waiting" and nothing on
        // disk is touched.
        await manager.SyncAsync();
        Assert.Equal("waiting", Assert.Single(manager.Snapshot().Items).State);
        Assert.True(File.Exists(Path.Combine(Community, "gvn-a320", "mine.txt")));

        running = false;
        await manager.SyncAsync();
        Assert.True(File.Exists(Path.Combine(Community, "gvn-a320", "manifest.json")));
        // Once the sim has stopped, the foreign folder is moved whole into a subdirectory of the
        // backup directory and the package is installed in its place.
        var backup = Assert.Single(Directory.GetDirectories(LiveryInstaller.BackupDir(Community)));
        Assert.True(File.Exists(Path.Combine(backup, "mine.txt")));
    }

    [Fact]
    public async Task Sync_never_writes_through_a_link_in_place_of_a_package()
    {
        if (Path.DirectorySeparatorChar != '/') return;       // the link is made with ln -s
        var elsewhere = Path.Combine(_root, "elsewhere");
        Directory.CreateDirectory(elsewhere);
        // The paths are quoted so that a temp path containing spaces still reaches ln as a single
        // argument.
        using (var ln = System.Diagnostics.Process.Start("ln", $"-s \"{elsewhere}\" \"{Path.Combine(Community, "gvn-a320")}\""))
            ln!.WaitForExit();
        Assert.Equal(FolderKind.Link, LiveryInstaller.KindAt(Path.Combine(Community, "gvn-a320")));
        var manager = Manager(() => new LiveryFeed(new[] { Serve(1, "A320", "gvn-a320") }, new LiveryFleet[0]), new HashSet<string>());

        // A symlink where the package folder should be makes the item "blocked": nothing is
        // written into the link's target and no state is recorded.
        await manager.SyncAsync();
        Assert.Equal("blocked", Assert.Single(manager.Snapshot().Items).State);
        Assert.Empty(Directory.GetFileSystemEntries(elsewhere));
        Assert.Empty(manager.LoadState());
    }

    [Fact]
    public void WorkRoot_of_a_linked_community_folder_sits_beside_the_real_one()
    {
        if (Path.DirectorySeparatorChar != '/') return;
        var real = Path.Combine(_root, "real", "Community");
        Directory.CreateDirectory(real);
        var link = Path.Combine(_root, "linked");
        using (var ln = System.Diagnostics.Process.Start("ln", $"-s \"{real}\" \"{link}\"")) ln!.WaitForExit();

        // WorkRoot follows the link to the real Community folder and places GALSAVAN beside it,
        // giving _root/real/GALSAVAN. A plain Community folder at _root/Community gives
        // _root/GALSAVAN.
        Assert.Equal(Path.Combine(_root, "real", "GALSAVAN"), LiveryInstaller.WorkRoot(link));
        Assert.Equal(Path.Combine(_root, "GALSAVAN"), LiveryInstaller.WorkRoot(Community));
    }

    /// <summary>
    /// The feed callback ignores its argument. Each manager gets its own HttpClient over the shared
    /// _served map. When no running callback is passed, the sim always counts as not running.
    /// </summary>
    private LiveryManager Manager(Func<LiveryFeed> feed, HashSet<string> off, Func<bool>? running = null) => new(
        _ => Task.FromResult(feed()),
        new LiveryInstaller(new HttpClient(new ServeHandler(_served))),
        StatePath,
        () => new[] { new SimLocation(Community, new[] { "2020" }) },
        _ => running?.Invoke() ?? false,
        () => new LiveryPrefs(true, off),
        _ => { });

    /// <summary>Builds a pack zip holding one package under "pack/", serves it, and returns its feed item.</summary>
    private LiveryItem Serve(int id, string fleet, string package)
    {
        using var ms = new MemoryStream();
        // The archive is opened with leaveOpen true so that ms can still be read after disposing
        // the archive, which is the step that writes the zip's central directory.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var file in new[] { "manifest.json", "layout.json", "texture/a.dds" })
                using (var w = new StreamWriter(zip.CreateEntry($"pack/{package}/{file}").Open())) w.Write(file);
        var bytes = ms.ToArray();
        // The query string makes the URL differ from the file name. The sync test relies on this
        // to check that the saved file is named "gvn-a320.zip".
        var url = $"http://liveries.test/{package}.zip?v=1";   // a versioned link
        _served[url] = bytes;
        using var sha = SHA256.Create();
        // The hash is uppercase hex with no separators; for example, the bytes 0xAB 0x01 become
        // "AB01".
        var hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        // Size is the real zip length, while unpacked size is a fixed 1000. The package path
        // "pack/"+package points at the entries written above.
        return new LiveryItem(id, fleet + " livery", fleet, fleet, "2020", 1, bytes.Length, 1000, hash, url,
            new[] { new LiveryPackage(package, "pack/" + package) });
    }

    private sealed class ServeHandler(Dictionary<string, byte[]> served) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(served.TryGetValue(request.RequestUri!.ToString(), out var b)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(b) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
