using System.Runtime.InteropServices;
using System.Text;

namespace TordaTia.Sdk;

using IntPtr = nint;

/// <summary>
/// Native Keychain calls, with no process to go through.
/// </summary>
internal static class MacKeychain
{
    /// <summary>
    /// Full framework paths, so the loader opens these binaries directly rather than searching for
    /// them.
    /// </summary>
    private const string Security =
        "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const int Success = 0;
    // Already there (Save updates it), and not there at all (Read returns without one).
    private const int DuplicateItem = -25299;
    private const int ItemNotFound = -25300;
    /// <summary>
    /// CoreFoundation's encoding id for UTF-8, passed when creating each string.
    /// </summary>
    private const uint Utf8 = 0x08000100;

    // Adds an item; -25299 if there's one there for the service and account already.
    [DllImport(Security)]
    private static extern int SecItemAdd(IntPtr attributes, IntPtr result);

    // Looks one up; 0 with its data in result, or -25300.
    [DllImport(Security)]
    private static extern int SecItemCopyMatching(IntPtr query, out IntPtr result);

    // Replaces an existing item's attributes; the query picks it out.
    [DllImport(Security)]
    private static extern int SecItemUpdate(IntPtr query, IntPtr attributes);
    [DllImport(Security)]
    private static extern int SecItemDelete(IntPtr query);
    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, IntPtr capacity,
        IntPtr keyCallBacks, IntPtr valueCallBacks);
    [DllImport(CoreFoundation)]
    private static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);
    [DllImport(CoreFoundation)]
    private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string text, uint encoding);
    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, IntPtr length);
    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDataGetLength(IntPtr data);
    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDataGetBytePtr(IntPtr data);
    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr value);

    private class Dictionary : IDisposable
    {
        /// <summary>
        /// The CFType callbacks make the dictionary retain every key and value set in it. Whoever
        /// created a value still releases its own reference.
        /// </summary>
        public IntPtr Handle { get; } = CFDictionaryCreateMutable(IntPtr.Zero, 0,
            NativeLibrary.GetExport(NativeLibrary.Load(CoreFoundation), "kCFTypeDictionaryKeyCallBacks"),
            NativeLibrary.GetExport(NativeLibrary.Load(CoreFoundation), "kCFTypeDictionaryValueCallBacks"));
        public void Set(IntPtr key, IntPtr value) => CFDictionarySetValue(Handle, key, value);
        /// <summary>
        /// Virtual, so that Query also releases the strings it created.
        /// </summary>
        public virtual void Dispose() => CFRelease(Handle);
    }

    /// <summary>
    /// The generic password item the attributes of every call here carry.
    /// </summary>
    private sealed class Query : Dictionary
    {
        private readonly IntPtr _service, _account, _comment;

        public Query(string service, string account, string? comment)
        {
            // Released in Dispose, or they leak.
            _service = CFStringCreateWithCString(IntPtr.Zero, service, Utf8);
            _account = CFStringCreateWithCString(IntPtr.Zero, account, Utf8);
            // Key returns the library's own constant. It isn't owned here and is never released.
            Set(Key("kSecClass"), Key("kSecClassGenericPassword"));
            Set(Key("kSecAttrService"), _service);
            Set(Key("kSecAttrAccount"), _account);
            if (comment != null)
            {
                _comment = CFStringCreateWithCString(IntPtr.Zero, comment, Utf8);
                Set(Key("kSecAttrComment"), _comment);
            }
        }

        public override void Dispose()
        {
            // The dictionary holds its own references, so the order of these releases doesn't
            // matter.
            base.Dispose();
            CFRelease(_service);
            CFRelease(_account);
            // _comment stays zero when no comment was given.
            if (_comment != IntPtr.Zero) CFRelease(_comment);
        }
    }

    /// <summary>
    /// Puts the secret in for the service account, on top of whatever is there.
    /// </summary>
    public static bool Save(string service, string account, string secret, string? comment = null)
    {
        // data carries a creation reference that the finally releases, whichever branch returns.
        using var query = new Query(service, account, comment);
        var data = Data(secret);
        try
        {
            query.Set(Key("kSecValueData"), data);
            var added = SecItemAdd(query.Handle, IntPtr.Zero);
            // Any status other than a duplicate is final: success gives true, every other error
            // false.
            if (added != DuplicateItem) return added == Success;
            // A fresh query, without kSecValueData, picks out the existing item. attributes
            // carries only the new data, so the item's other attributes stay as they were.
            using var update = new Query(service, account, comment);
            using var attributes = new Dictionary();
            attributes.Set(Key("kSecValueData"), data);
            return SecItemUpdate(update.Handle, attributes.Handle) == Success;
        }
        finally { CFRelease(data); }
    }

    /// <summary>
    /// The secret stored for the service account, or null where there isn't one.
    /// </summary>
    public static string? Read(string service, string account, string? comment = null)
        => Read(service, account, comment, out _);

    /// <summary>
    /// The secret for the service account, or null. notFound tells a key that was never there
    /// apart from one whose keychain couldn't be asked.
    /// </summary>
    public static string? Read(string service, string account, string? comment, out bool notFound)
    {
        using var query = new Query(service, account, comment);
        // The data in the result, and one picked out rather than all that are there.
        query.Set(Key("kSecReturnData"), Value("kCFBooleanTrue"));
        query.Set(Key("kSecMatchLimit"), Key("kSecMatchLimitOne"));
        var status = SecItemCopyMatching(query.Handle, out var data);
        // Set before the early return, so that any other failure leaves notFound false.
        notFound = status == ItemNotFound;
        if (status != Success || data == IntPtr.Zero) return null;
        try
        {
            // CFIndex is pointer-sized and signed. It's cast to int to size the managed array.
            var length = (int)CFDataGetLength(data);
            var bytes = new byte[length];
            Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, length);
            // UTF-8, the encoding Save wrote the secret in.
            return Encoding.UTF8.GetString(bytes);
        }
        finally { CFRelease(data); }
    }

    /// <summary>
    /// Gets rid of what's there for the service account. True where it's gone or was never
    /// there.
    /// </summary>
    public static bool Delete(string service, string account, string? comment = null)
    {
        using var query = new Query(service, account, comment);
        var status = SecItemDelete(query.Handle);
        // An item that was never there also counts as deleted.
        return status == Success || status == ItemNotFound;
    }

    /// <summary>
    /// The text as UTF-8 data.
    /// </summary>
    private static IntPtr Data(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return CFDataCreate(IntPtr.Zero, bytes, bytes.Length);
    }

    /// <summary>
    /// Keys and settings values come out of the library rather than being written here as
    /// any particular number.
    /// </summary>
    private static IntPtr Key(string name) => Value(name, Security);

    /// <summary>
    /// The export is the address of the library's constant, so the pointer stored there is read.
    /// NativeLibrary.Load is called on every lookup.
    /// </summary>
    private static IntPtr Value(string name, string library = CoreFoundation)
        => Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load(library), name));
}
