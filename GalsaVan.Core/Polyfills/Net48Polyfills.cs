// What net48 lacks and the Polyfill package does not cover.
using System.Collections;

namespace System.Collections.Generic
{
    /// <summary>net48 has no IReadOnlySet&lt;T&gt;: a read-only view that a HashSet&lt;T&gt; converts to.</summary>
    public sealed class IReadOnlySet<T>(HashSet<T> set) : IReadOnlyCollection<T>
    {
        public int Count => set.Count;
        public bool Contains(T item) => set.Contains(item);
        public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
    }
}

namespace GalsaVan.Core
{
    public static class Net48Polyfills
    {
        extension(Task)
        {
            public static Task Delay(TimeSpan delay, TimeProvider time, CancellationToken ct) => time.Delay(delay, ct);
        }

        extension(DateTime)
        {
            public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }
    }
}

namespace System.IO
{
    /// <summary>net48 has no link APIs on FileSystemInfo. On Unix (Mono) a symbolic link is read with
    /// readlink; on Windows these answer null (reading reparse points is left out).</summary>
    internal static class FileSystemInfoLinks
    {
        extension(FileSystemInfo info)
        {
            /// <summary>The path the link points to as stored in it, or null when this is not a link.</summary>
            public string? LinkTarget => ReadLink(info.FullName);

            /// <summary>The link's target (followed to the end with <paramref name="returnFinalTarget"/>),
            /// or null when this is not a link. Throws IOException on a link loop.</summary>
            public FileSystemInfo? ResolveLinkTarget(bool returnFinalTarget)
            {
                var path = info.FullName.TrimEnd('/', '\\');
                if (ReadLink(path) is not { } target) return null;
                for (var hops = 0; ; hops++)
                {
                    // A relative target is relative to the folder holding the link.
                    path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path) ?? "/", target)).TrimEnd('/', '\\');
                    if (!returnFinalTarget || ReadLink(path) is not { } next) break;
                    if (hops == 40) throw new IOException("Too many levels of symbolic links: " + info.FullName);
                    target = next;
                }
                return info is DirectoryInfo ? new DirectoryInfo(path) : new FileInfo(path);
            }
        }

        private static string? ReadLink(string path)
        {
            if (Path.DirectorySeparatorChar != '/') return null;
            var buf = new byte[4096];
            // Trailing separators would make readlink follow the link instead of reading it.
            var n = (long)readlink(path.TrimEnd('/') is { Length: > 0 } p ? p : "/", buf, (IntPtr)buf.Length);
            return n > 0 ? Text.Encoding.UTF8.GetString(buf, 0, (int)n) : null;
        }

        [Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buf, IntPtr size);
    }
}
