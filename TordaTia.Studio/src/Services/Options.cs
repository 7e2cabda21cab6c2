using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>An options page as the Options dialog shows it: the page and where its values live.</summary>
public sealed record RegisteredOptionsPage(OptionsPage Page, IOptionValues Values);

/// <summary>
/// The pages of the Options dialog, in the order they were added: the shell's own, then the plugins'.
/// </summary>
public sealed class OptionsRegistry
{
    private readonly List<RegisteredOptionsPage> _pages = [];

    public IReadOnlyList<RegisteredOptionsPage> Pages => _pages;

    public void Add(OptionsPage page, IOptionValues values) => _pages.Add(new RegisteredOptionsPage(page, values));

    /// <summary>Takes a page out again (a plugin that is turned off).</summary>
    public void Remove(OptionsPage page) => _pages.RemoveAll(p => ReferenceEquals(p.Page, page));
}

/// <summary>
/// Option values read and written through a getter and a setter per key. A key with no binding reads
/// as its option's default and ignores writes.
/// </summary>
public sealed class DelegateOptionValues : IOptionValues
{
    private readonly Dictionary<string, (Func<object> Get, Action<object> Set)> _bindings = new(StringComparer.Ordinal);

    /// <summary>Binds a key; returns this, so bindings chain.</summary>
    public DelegateOptionValues Bind(string key, Func<object> get, Action<object> set)
    {
        _bindings[key] = (get, set);
        return this;
    }

    public object? GetValue(OptionDefinition option)
        => _bindings.TryGetValue(option.Key, out var binding) ? binding.Get() : option.DefaultValue;

    /// <summary>True when the value changed.</summary>
    public bool SetValue(OptionDefinition option, object? value)
    {
        if (value is null || !_bindings.TryGetValue(option.Key, out var binding) || Equals(binding.Get(), value))
            return false;
        binding.Set(value);
        return true;
    }
}

/// <summary>
/// One plugin's settings: the values of the options pages it registers, kept in the IDE's settings under
/// its id, and its values for the open folder.
/// </summary>
public sealed class PluginSettings : IPluginSettings
{
    private readonly string _id;
    private readonly SettingsStore _store;
    private readonly OptionsRegistry _options;
    private readonly Func<string?> _root;
    private readonly List<OptionsPage> _pages = [];

    public PluginSettings(string id, SettingsStore store, OptionsRegistry options, Func<string?> root)
    {
        _id = id;
        _store = store;
        _options = options;
        _root = root;
    }

    /// <summary>Raised with the key of a value that changed.</summary>
    public event EventHandler<string>? Changed;

    public void RegisterPage(OptionsPage page)
    {
        _options.Add(page, new Values(this));
        _pages.Add(page);
    }

    public bool GetBool(string key) => Read(key) is JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } value
        ? value.GetBoolean()
        : Default(key) as bool? ?? false;

    public double GetNumber(string key) => Read(key) is JsonElement { ValueKind: JsonValueKind.Number } value
        ? value.GetDouble()
        : Default(key) as double? ?? 0;

    public string GetString(string key) => Read(key) is JsonElement { ValueKind: JsonValueKind.String } value
        ? value.GetString()!
        : Default(key) as string ?? "";

    public string? GetWorkspaceValue(string key)
        => _root() is { } root
           && _store.Current.WorkspaceValues.TryGetValue(root, out var plugins)
           && plugins.TryGetValue(_id, out var values)
           && values.TryGetValue(key, out var value)
            ? value
            : null;

    public void SetWorkspaceValue(string key, string? value)
    {
        if (_root() is not { } root) return;
        var all = _store.Current.WorkspaceValues;
        if (!all.TryGetValue(root, out var plugins)) all[root] = plugins = [];
        if (!plugins.TryGetValue(_id, out var values)) plugins[_id] = values = [];
        if (value is null) values.Remove(key);
        else values[key] = value;
        _store.Save();
        Changed?.Invoke(this, key);
    }

    private JsonElement? Read(string key)
        => _store.Current.PluginValues.TryGetValue(_id, out var values) && values.TryGetValue(key, out var value) ? value : null;

    private object? Default(string key)
        => _pages.SelectMany(p => p.Options).FirstOrDefault(o => o.Key == key)?.DefaultValue;

    private object? Get(OptionDefinition option) => option switch
    {
        BoolOption => GetBool(option.Key),
        NumberOption => GetNumber(option.Key),
        _ => GetString(option.Key),
    };

    private bool Set(OptionDefinition option, object? value)
    {
        if (value is null || Equals(Get(option), value)) return false;
        var all = _store.Current.PluginValues;
        if (!all.TryGetValue(_id, out var values)) all[_id] = values = [];
        values[option.Key] = JsonSerializer.SerializeToElement(value, value.GetType());
        _store.Save();
        Changed?.Invoke(this, option.Key);
        return true;
    }

    /// <summary>The values of this plugin's pages as the Options dialog edits them.</summary>
    private sealed class Values(PluginSettings settings) : IOptionValues
    {
        public object? GetValue(OptionDefinition option) => settings.Get(option);

        public bool SetValue(OptionDefinition option, object? value) => settings.Set(option, value);
    }
}
