/*
 * Keeps macOS security-scoped bookmarks for user-opened files as base64 strings in a JSON map
 * keyed by full path, and hands back the files' current paths on restore. Restore has to run
 * first: it sets the bookmarks.json location under the given data directory and loads the map.
 * Until then Save writes nothing, so a Remember call only changes memory, and the next Restore
 * replaces that map with what is on disk. One lock guards the shared map and file path. The nested
 * SecurityScope class converts between paths and bookmark bytes by sending Objective-C messages
 * into Foundation.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TordaTia.Sdk;

/// Keeps access to user-opened files across launches in the sandbox, where a plain path in a
/// settings file outlives both its security scope and often the file itself. macOS only:
/// elsewhere, the settings file is a complete answer, and this is inert.
public static class FileBookmarks
{
    /// <summary>
    /// Serializes Restore and Remember, since both read and replace the shared map and file path.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Maps the full path a file was remembered under to its bookmark data in base64; Restore
    /// reassigns it wholesale.
    /// </summary>
    private static Dictionary<string, string> _bookmarks = new();
    /// <summary>
    /// Stays null until Restore runs; Save treats null as having nowhere to write.
    /// </summary>
    private static string? _file;

    public static bool IsActive => AppSandbox.IsActive;

    /// Returns the current paths of remembered files. A bookmark that no longer resolves, or whose
    /// file has gone, drops out: that behavior is the point of keeping paths here instead of in settings.
    public static IReadOnlyList<string> Restore(string dataDirectory)
    {
        if (!IsActive) return [];
        lock (Gate)
        {
            _file = Path.Combine(dataDirectory, "bookmarks.json");
            try
            {
                // A missing, unreadable or malformed file, or a JSON null, all give an empty map,
                // so a bad file means nothing is restored rather than a failure.
                _bookmarks = File.Exists(_file)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file)) ?? []
                    : [];
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                _bookmarks = [];
            }

            var paths = new List<string>();
            // Loops over a copy because entries are removed or replaced inside the loop.
            foreach (var (path, encoded) in _bookmarks.ToList())
            {
                var resolved = SecurityScope.Resolve(Convert.FromBase64String(encoded), out var stale);
                // Null covers both a bookmark that no longer resolves and one whose access grant
                // was refused; either way the entry is dropped.
                if (resolved is null)
                {
                    _bookmarks.Remove(path);
                    continue;
                }

                paths.Add(resolved);
                // A stale bookmark still resolves, so it is re-created from the resolved path and
                // stored under the original key; if re-creation fails, the old data is kept.
                if (stale && SecurityScope.Create(resolved) is { } renewed)
                    _bookmarks[path] = Convert.ToBase64String(renewed);
            }

            // Writes the map back so that dropped and renewed entries persist even when nothing
            // new is remembered.
            Save();
            return paths;
        }
    }

    public static void Remember(string path)
    {
        if (!IsActive || string.IsNullOrEmpty(path)) return;
        var full = Path.GetFullPath(path);
        lock (Gate)
        {
            // An already-remembered path is never bookmarked again, and a path the system will not
            // bookmark is silently skipped.
            if (_bookmarks.ContainsKey(full) || SecurityScope.Create(full) is not { } bookmark) return;
            _bookmarks[full] = Convert.ToBase64String(bookmark);
            Save();
        }
    }

    private static void Save()
    {
        if (_file is null) return;
        try
        {
            // Any write failure is swallowed, which leaves the in-memory map ahead of the file.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_bookmarks, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// The scope of file access the operating system issues: security-scoped bookmarks under the
    /// sandbox, and the interfaces that create and resolve them, which nothing but this reaches.
    private static class SecurityScope
    {
        private const string ObjC = "/usr/lib/libobjc.A.dylib";
        /// <summary>
        /// These option flags select security scope on the create and resolve calls below.
        /// </summary>
        private const ulong CreationWithSecurityScope = 1 << 11;
        private const ulong ResolutionWithSecurityScope = 1 << 10;

        static SecurityScope()
        {
            // Bookmarks are NSURL services, and nothing in this process links Foundation.
            NativeLibrary.Load("/System/Library/Frameworks/Foundation.framework/Foundation");
        }

        /// <summary>
        /// Builds a file URL and asks it for bookmark data. Any null along the way gives null, the
        /// error out-parameter is ignored, and the bytes are copied into a managed array.
        /// </summary>
        public static byte[]? Create(string path)
        {
            var url = FileUrl(path);
            if (url == IntPtr.Zero) return null;
            var data = SendBookmark(url, Selector("bookmarkDataWithOptions:includingResourceValuesForKeys:relativeToURL:error:"),
                CreationWithSecurityScope, IntPtr.Zero, IntPtr.Zero, out _);
            return data == IntPtr.Zero ? null : Bytes(data);
        }

        /// <summary>
        /// Wraps the bytes in NSData, resolves them to an NSURL, reports staleness only on success,
        /// and starts scoped access before reading the path.
        /// </summary>
        public static string? Resolve(byte[] bookmark, out bool stale)
        {
            stale = false;
            var data = SendData(Class("NSData"), Selector("dataWithBytes:length:"), bookmark, (nuint)bookmark.Length);
            var url = SendResolve(Class("NSURL"), Selector("URLByResolvingBookmarkData:options:relativeToURL:bookmarkDataIsStale:error:"),
                data, ResolutionWithSecurityScope, IntPtr.Zero, out var isStale, out _);
            if (url == IntPtr.Zero) return null;
            stale = isStale;
            // The grant opens before the file is read; without it the open fails and the file is gone.
            if (!SendBool(url, Selector("startAccessingSecurityScopedResource"))) return null;
            return Text(Send(url, Selector("path")));
        }

        private static IntPtr FileUrl(string path)
        {
            var text = SendString(Class("NSString"), Selector("stringWithUTF8String:"), path);
            // Whether the path is a directory is checked at call time, so a path that does not
            // exist is passed as a file.
            return text == IntPtr.Zero ? IntPtr.Zero : SendUrl(Class("NSURL"), Selector("fileURLWithPath:isDirectory:"), text, Directory.Exists(path));
        }

        private static byte[] Bytes(IntPtr data)
        {
            // The NSData length is cast to int and exactly that many bytes are copied from its
            // buffer.
            var length = (int)SendLength(data, Selector("length"));
            var buffer = new byte[length];
            Marshal.Copy(Send(data, Selector("bytes")), buffer, 0, length);
            return buffer;
        }

        private static string? Text(IntPtr text) =>
            text == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(Send(text, Selector("UTF8String")));

        private static IntPtr Class(string name) => objc_getClass(name);
        private static IntPtr Selector(string name) => sel_registerName(name);

        [DllImport(ObjC, EntryPoint = "objc_getClass")]
        private static extern IntPtr objc_getClass(string name);
        [DllImport(ObjC, EntryPoint = "sel_registerName")]
        private static extern IntPtr sel_registerName(string name);
        /// <summary>
        /// Each of these binds the same objc_msgSend entry with its own signature, one per message
        /// shape, and its parameters must match the Objective-C method it is used with.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr Send(IntPtr target, IntPtr selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SendBool(IntPtr target, IntPtr selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern nuint SendLength(IntPtr target, IntPtr selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendString(IntPtr target, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendUrl(IntPtr target, IntPtr selector, IntPtr path, [MarshalAs(UnmanagedType.I1)] bool isDirectory);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendData(IntPtr target, IntPtr selector, byte[] bytes, nuint length);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendBookmark(IntPtr target, IntPtr selector, ulong options, IntPtr keys, IntPtr relativeTo, out IntPtr error);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendResolve(IntPtr target, IntPtr selector, IntPtr data, ulong options, IntPtr relativeTo, [MarshalAs(UnmanagedType.I1)] out bool stale, out IntPtr error);
    }
}
