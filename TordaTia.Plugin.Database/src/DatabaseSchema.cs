using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TordaTia.Plugin.Database;

/// <summary>An installed extension, as the database reports it.</summary>
internal sealed record DbExtension(string Name, string Schema);



/// <summary>The slice of a database's schema the build checks a project against.</summary>
internal sealed class DatabaseSchema
{
    /// <summary>The schemas that exist.</summary>
    public List<string> Schemas { get; } = new();

    /// <summary>The extensions installed in the database.</summary>
    public List<DbExtension> Extensions { get; } = new();

    /// <summary>Custom types.</summary>
    public List<DbType> Types { get; } = new();

    /// <summary>Tables, with their schema.</summary>
    public List<DbTable> Tables { get; } = new();

    /// <summary>Named indexes.</summary>
    public List<DbIndex> Indexes { get; } = new();

    /// <summary>Views.</summary>
    public List<DbView> Views { get; } = new();

    /// <summary>Functions and procedures.</summary>
    public List<DbRoutine> Routines { get; } = new();

    /// <summary>Sequences.</summary>
    public List<DbSequence> Sequences { get; } = new();

    /// <summary>Triggers.</summary>
    public List<DbTrigger> Triggers { get; } = new();

    /// <summary>The text a definition is stored and compared in: one form exactly.</summary>
    public static string Normalize(string definition) =>
        definition.ReplaceLineEndings("\n").Trim();
}
