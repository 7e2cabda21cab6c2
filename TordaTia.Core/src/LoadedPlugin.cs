using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Metadata;
using System.Runtime.Loader;
using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>
/// One entry in the host's plugin list – installed, failed, or already unloaded.
/// </summary>
public sealed class LoadedPlugin(PluginManifest manifest, string directory, PluginState state)
{
    public PluginManifest Manifest { get; } = manifest;

    /// <summary>The plugin's folder.</summary>
    public string Directory { get; } = directory;

    public PluginState State { get; private set; } = state;

    public string? Error { get; private set; }

    public IPlugin? Instance { get; private set; }

    /// <summary>The context the plugin's assemblies live in; null once it's unloaded.</summary>
    public AssemblyLoadContext? LoadContext { get; private set; }

    public bool CodeStillLoaded { get; set; }

    public void MarkFailed(string error)
    {
        State = PluginState.Failed;
        Error = error;
    }

    internal void MarkLoaded(IPlugin instance, AssemblyLoadContext context)
    {
        Instance = instance;
        LoadContext = context;
        State = PluginState.Loaded;
        Error = null;
    }

    /// <summary>
    /// Drops the instance and the context so the CLR can let go of the plugin's code. Returns a weak reference to the
    /// context that's dead once the code actually has been released.
    /// </summary>
    public WeakReference Unload()
    {
        // Instance and context are cleared first so this entry holds no strong reference to the
        // plugin's code.
        AssemblyLoadContext? context = LoadContext;
        Instance = null;
        LoadContext = null;
        State = PluginState.Disabled;

        // Only a collectible context can be unloaded.
        if (context is not null && context.IsCollectible)
        {
            // The context can only be released once the host's caches no longer reference its types, so they're
            // cleared as part of unloading.
            ClearHostCaches(context);

            context.Unload();
        }
        // The weak reference lets the caller watch for collection without keeping the context
        // alive.
        return new WeakReference(context);
    }

    /// <summary>
    /// Clears the host's caches once more for a context that's still being unloaded, in case its types were cached
    /// again after the first pass.
    /// </summary>
    public static void ClearHostCachesAgain(WeakReference unloading)
    {
        // Once the context has been collected, the target is null and there is nothing left to
        // clear.
        if (unloading.Target is AssemblyLoadContext context)
        {
            ClearHostCaches(context);
        }
    }

    static void ClearHostCaches(AssemblyLoadContext context)
    {
        Type[] types;
        try
        {
            // A plugin's types live on in places the host also uses – a CommunityToolkit messenger still holds
            // their channels, Avalonia's type converters still cache them. The context can only be released
            // once those references are gone, so they're cleared as part of unloading.
            types = context.Assemblies
                .SelectMany(a =>
                {
                    // A partly loadable assembly still has its loadable types cleared. OfType
                    // drops the null slots of types that failed to load.
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>().ToArray(); }
                })
                .ToArray();
        }
        catch (InvalidOperationException)
        {
            // A context whose assemblies can't be listed has nothing to clear.
            return;
        }

        // Handlers' ClearCache methods can be non-public, so both visibilities are searched.
        const BindingFlags FlagsBindingFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // Calling the runtime's ClearCache handler is what Hot Reload does when a type changes – it's the
        // only way back into its caches.
        foreach (var attr in AssemblyLoadContext.Default.Assemblies
                                              .SelectMany(a => a.GetCustomAttributes<MetadataUpdateHandlerAttribute>()))
        {
            // Each handler gets its own try, so one failing cache doesn't stop the rest from being
            // cleared.
            try
            {
                attr.HandlerType.GetMethod("ClearCache", FlagsBindingFlags, [typeof(Type[])])
                    ?.Invoke(null, [types]);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Clearing {attr.HandlerType} for an unloaded plugin failed: {ex}");
            }
        }

        // TypeDescriptor is handled separately with its own lock after the handlers have run.
        ForgetTypeDescriptions(context);
    }

    /// <summary>
    /// TypeDescriptor's caches hold on to every type it has described, so a plugin's first data binding would keep its
    /// context alive for good. Removes the context's types from them.
    /// </summary>
    static void ForgetTypeDescriptions(AssemblyLoadContext context)
    {
        Type type = typeof(System.ComponentModel.TypeDescriptor);

        // TypeDescriptor's caches are read and written by any thread describing any type. Locking only this one around
        // the removal isn't enough: removing from a dictionary while another thread is writing to it – TypeDescriptor
        // does, every time it caches a description – corrupts the dictionary itself, and the corruption shows up far
        // from here, in whatever happens to be splitting a string at the time. Taking the same lock the library takes
        // for its own caches makes the removal just another one of its caches' writers.
        object? sync = type.GetField("s_commonSyncObject", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
        // Without the library's lock, nothing is removed, because removing unlocked risks the
        // corruption described above.
        if (sync is null)
        {
            return;
        }

        lock (sync)
        {
            foreach (Type? owner in new[] { type, type.Assembly.GetType("System.ComponentModel.ReflectTypeDescriptionProvider") })
            {
                // Every static field is tried. RemoveTypesOf ignores the fields that aren't
                // dictionaries.
                foreach (FieldInfo field in owner?.GetFields(BindingFlags.Static | BindingFlags.NonPublic) ?? [])
                {
                    RemoveTypesOf(context, field.GetValue(null));
                }
            }

            if (type.GetField("s_providerTable", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) is not IDictionary table)
            {
                return;
            }

            foreach (DictionaryEntry providerEntry in table)
            {
                // Each provider-table value is a linked list of nodes chained through Next.
                for (object? node = providerEntry.Value; node is not null; node = Field(node, "Next"))
                {
                    RemoveTypesOf(context, Field(Field(node, "Provider"), "_typeData"));
                }
            }
        }
    }

    /// <summary>
    /// Removes from a dictionary everything keyed by a type that belongs to the context.
    /// </summary>
    static void RemoveTypesOf(AssemblyLoadContext context, object? table)
    {
        if (table is not IDictionary dictionary)
        {
            return;
        }

        // The keys are copied to a list first because a dictionary can't be changed while its keys
        // are being enumerated.
        foreach (Type key in dictionary.Keys.OfType<Type>().Where(t => BelongsTo(t, context)).ToList())
        {
            dictionary.Remove(key);
        }
    }

    /// <summary>
    /// A non-collectible type can't come from a plugin's context. Arrays, pointers and generic
    /// instantiations over a plugin type, such as List of a plugin type, are cache keys of their
    /// own, so they count too.
    /// </summary>
    static bool BelongsTo(Type type, AssemblyLoadContext context)
        => type.IsCollectible
           && (ReferenceEquals(AssemblyLoadContext.GetLoadContext(type.Assembly), context)
               || (type.HasElementType && BelongsTo(type.GetElementType()!, context))
               || (type.IsConstructedGenericType && type.GetGenericArguments().Any(a => BelongsTo(a, context))));

    /// <summary>
    /// An entry for a plugin that couldn't be loaded.
    /// </summary>
    internal static LoadedPlugin Failed(PluginManifest manifest, string directory, string error)
    {
        // MarkFailed is still called because the constructor sets the state but not Error.
        LoadedPlugin plugin = new(manifest, directory, PluginState.Failed);
        plugin.MarkFailed(error);
        return plugin;
    }

    /// <summary>
    /// Returns null for a null instance or a missing field, so a chain of Field calls ends quietly
    /// instead of throwing.
    /// </summary>
    static object? Field(object? instance, string name)
        => instance?.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(instance);
}
