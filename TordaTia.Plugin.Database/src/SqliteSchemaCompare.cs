/*
 * Compares the project's tables, indexes, views and triggers with a SQLite database's and returns
 * a SchemaComparison whose differences each carry statements tagged with a stage number. Tables
 * are handled first: new ones are created, a table whose CREATE TABLE text parses to a different
 * shape gets ALTER TABLE ADD COLUMN when only addable columns were appended and is rebuilt
 * otherwise, and database-only tables get drop entries. A shared Mutation collects the differences
 * and the names of rebuilt tables. The index, view and trigger passes then read that set to skip,
 * drop or recreate objects that depend on a rebuilt table, so they must run after the table loop.
 */
namespace TordaTia.Plugin.Database;

/// <summary>
///   Compares the project's schema with a SQLite database and plans the statements that bring the
///   database in line. SQLite can't change a table's shape in place, so what has changed is
///   rebuilt: a new table is created, what was there is copied over, the old one is dropped and
///   the new one takes its name.
/// </summary>
internal static class SqliteSchemaCompare
{
    /// <summary>
    ///   The order in which the planned statements run: what is dropped first, then what is made.
    /// </summary>
    private const int DropTriggers = 0, DropViews = 1, DropIndexes = 2, DropTables = 3, Tables = 4,
        Indexes = 5, Views = 6, Triggers = 7;

    /// <summary>
    /// Note attached to view and table entries that exist only in the database.
    /// </summary>
    private const string Kept = "In the database only: dropped with \"Drop objects not in the project\".";

    /// <summary>
    /// The first string turns foreign keys off and opens a transaction, the second commits it, and
    /// the longer text explains this to whoever runs the script.
    /// </summary>
    public static readonly ScriptStyle Style = new("PRAGMA foreign_keys = OFF;\nBEGIN;", "COMMIT;", null, null,
        "It runs in one transaction: if any statement fails, nothing is changed. Foreign keys are turned off before it, while\n" +
        "tables are rebuilt; turn them on again (PRAGMA foreign_keys = ON) if your connection uses them.");

    /// <summary>
    /// State shared by one Compare call: the differences found so far, the project's tables by
    /// name, and the tables chosen for a rebuild. Options is assigned by Compare's initializer
    /// before any pass reads it.
    /// </summary>
    private sealed class Mutation
    {
        public List<SchemaDifference> Differences = [];
        public Dictionary<string, DbTable> SourceTables = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by the table loop in Compare; the Index, View and Trigger methods depend on it
        /// being complete when they run.
        /// </summary>
        public HashSet<string> Rebuilt = new(StringComparer.OrdinalIgnoreCase);
        public PublishOptions Options = null!;

        internal void Add(ChangeAction action, string type, string name, string? sourceDefinition,
            string? targetDefinition, List<PlannedStatement> statements, string? note = null, bool included = true)
            => Differences.Add(new SchemaDifference(action, type, name, sourceDefinition, targetDefinition,
                statements) { Note = note, Included = included });

        /// <summary>
        /// Used as a filter over the database's tables to find those the project no longer has;
        /// names match without regard to case.
        /// </summary>
        internal bool Missing(DbTable t) => !SourceTables.ContainsKey(t.Name);
        internal bool IsRebuilt(string table) => Rebuilt.Contains(table);

        /// <summary>
        /// Called by Pair with the project's index and the database's index of the same name, at
        /// least one of them not null.
        /// </summary>
        internal void Index(DbIndex? index, DbIndex? existing)
        {
            // Pair never passes two nulls, so whichever object is present supplies the name.
            string name = (index ?? existing)!.Name;

            // The table it's on is rebuilt, and so are its indexes: they're created again with it.
            if (index is not null && IsRebuilt(index.Table))
            {
                return;
            }

            if (existing is null)
            {
                // The index is created in the Indexes stage, which runs after every table
                // statement.
                Add(ChangeAction.Add, "Index", name, Statement(index!.Definition), null,
                    [new(Indexes, index.Definition)]);
            }
            else if (index is null)
            {
                // An index on a table the project no longer has goes away when that table is
                // dropped, and one on a rebuilt table goes when the old table is dropped, so
                // neither gets its own DROP INDEX.
                if (SourceTables.ContainsKey(existing.Table) && !IsRebuilt(existing.Table))
                {
                    Add(ChangeAction.Delete, "Index", name, null, Statement(existing.Definition),
                        [new(DropIndexes, $"DROP INDEX {existing.Sql}")]);
                }
            }
            else if (!SameText(index.Definition, existing.Definition))
            {
                // The drop runs in the DropIndexes stage before any table work and the new
                // definition in the Indexes stage after it.
                Add(ChangeAction.Change, "Index", name, Statement(index.Definition), Statement(existing.Definition),
                    [
                        new(DropIndexes, $"DROP INDEX {existing.Sql}"),
                        new(Indexes, index.Definition),
                    ]);
            }
        }

        /// <summary>A view that reads a table that's about to be rebuilt has to be made again.</summary>
        internal bool ReadsRebuilt(DbView view)
            => Rebuilt.Any(table => Mentions(view.Definition, table));

        /// <summary>
        /// Called by Pair with a project view and its namesake in the database, either of which may
        /// be null.
        /// </summary>
        internal void View(DbView? view, DbView? existing)
        {
            string name = (view ?? existing)!.Name;

            if (existing is null)
            {
                Add(ChangeAction.Add, "View", name, Statement(view!.Definition), null,
                    [new(Views, view.Definition)]);
            }
            else if (view is null)
            {
                // Planned but left out of the run unless dropping is allowed, except when the view
                // reads a rebuilt table, in which case it is always included.
                Add(ChangeAction.Delete, "View", name, null, Statement(existing.Definition),
                    [new(DropViews, $"DROP VIEW {existing.Sql}")], Kept,
                    included: Options.DropObjectsNotInSource || ReadsRebuilt(existing));
            }
            else if (!SameText(view.Definition, existing.Definition) || ReadsRebuilt(existing))
            {
                // Also reached when the text is unchanged but the view reads a rebuilt table; the
                // note then says why it is made again.
                Add(ChangeAction.Change, "View", name, Statement(view.Definition), Statement(existing.Definition),
                    [
                        new(DropViews, $"DROP VIEW {existing.Sql}"),
                        new(Views, view.Definition),
                    ],
                    note: SameText(view.Definition, existing.Definition) ? "Made again: it reads a table that's rebuilt." : null);
            }
        }

        /// <summary>
        /// Skips the trigger's own table, because a trigger on a rebuilt table is handled as
        /// onRebuilt in Trigger.
        /// </summary>
        internal bool ReadsRebuilt(DbTrigger trigger)
            => Rebuilt.Any(table => !trigger.Table.Equals(table, StringComparison.OrdinalIgnoreCase)
                                    && Mentions(trigger.Definition, table));

        internal void Trigger(DbTrigger? trigger, DbTrigger? existing)
        {
            // Trigger entries are named with their table, for example "audit on Orders".
            string name = (trigger ?? existing)!.Name + " on " + (trigger ?? existing)!.Table;
            bool onRebuilt = existing is not null && IsRebuilt(existing.Table);
            // A trigger is stale when its table is rebuilt or its body mentions another rebuilt
            // table; a stale trigger is recreated even if its text is unchanged.
            bool stale = onRebuilt || (existing is not null && ReadsRebuilt(existing));
            List<PlannedStatement> statements = [];

            // A trigger on a table that's about to be dropped doesn't need its own step.
            if (existing is not null && !onRebuilt
                && (trigger is null || stale || !SameText(trigger.Definition, existing.Definition)))
            {
                // No DROP TRIGGER when the trigger's own table is rebuilt, because dropping the
                // old table already removes it.
                statements.Add(new(DropTriggers, $"DROP TRIGGER {existing.Sql}"));
            }

            if (trigger is not null && (existing is null || stale || !SameText(trigger.Definition, existing.Definition)))
            {
                statements.Add(new(Triggers, trigger.Definition));
            }

            // With no statements, an entry is still made for a database-only trigger on a rebuilt
            // table: it disappears with the old table and the entry reports that.
            if (statements.Count == 0 && !(trigger is null && onRebuilt))
            {
                return;
            }

            ChangeAction action = existing is null ? ChangeAction.Add
                                : trigger is null ? ChangeAction.Delete : ChangeAction.Change;
            // A database-only trigger whose table isn't in the project gets no entry of its own.
            if (action == ChangeAction.Delete && !SourceTables.ContainsKey(existing!.Table))
            {
                return;
            }

            // Example: an unchanged trigger on a rebuilt table has only its create statement and
            // is reported as a Change noting it is made again with its table.
            string? note = action == ChangeAction.Change && SameText(trigger!.Definition, existing!.Definition)
                ? onRebuilt ? "Made again with its table, which is rebuilt." : "Made again: it uses a table that's rebuilt."
                : action == ChangeAction.Delete && onRebuilt ? "Dropped with its table, which is rebuilt." : null;
            Add(action, "Trigger", name, trigger is null ? null : Statement(trigger.Definition),
                existing is null ? null : Statement(existing.Definition), statements, note);
        }
    }

    /// <summary>
    /// source is the project's schema and target the database's; differences are returned in the
    /// order found: tables first, then target-only tables, indexes, views and triggers.
    /// </summary>
    public static SchemaComparison Compare(DatabaseSchema source, DatabaseSchema target, PublishOptions options)
    {
        Mutation mutation = new() { Options = options };
        mutation.SourceTables = source.Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        Dictionary<string, DbTable> existingTables = target.Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        foreach (DbTable table in source.Tables)
        {
            if (!existingTables.TryGetValue(table.Name, out DbTable? existing))
            {
                mutation.Add(ChangeAction.Add, "Table", table.Name, Create(table), null,
                    [new(Tables, Create(table))]);
                continue;
            }

            // Both sides go through Create and the same parser, so differences in case, spacing or
            // comments alone don't count as changes.
            TableShape wanted = TableShape.Read(Create(table));
            TableShape current = TableShape.Read(Create(existing));
            if (wanted.SameAs(current))
            {
                continue;
            }

            // The simple case first: columns added at the end are written with ALTER TABLE ADD.
            // Anything else and the table is rebuilt. The independent index, view and trigger
            // passes then remove and recreate objects that depend on it.
            List<string>? added = wanted.AddedColumns(current);
            // A null list means ADD COLUMN can't express the change, so the table falls through to
            // a rebuild.
            if (added is not null)
            {
                mutation.Add(ChangeAction.Change, "Table", table.Name, Create(table), Create(existing),
                    added.Select(column => new PlannedStatement(Tables,
                        $"ALTER TABLE {table.Sql} ADD COLUMN {column}")).ToList());
                continue;
            }

            // Recorded before the index, view and trigger passes run, which read this set.
            mutation.Rebuilt.Add(table.Name);
            var (statements, dataLoss) = Rebuild(table, existing, source, mutation.Options);
            mutation.Add(ChangeAction.Change, "Table", table.Name, Create(table), Create(existing), statements,
                "SQLite can't alter this in place: the table is rebuilt (its rows copied into a new one)." +
                (dataLoss ? " Possible data loss: a column is dropped or changes type." : ""));
        }

        foreach (DbTable table in target.Tables.Where(mutation.Missing))
        {
            // The optional row check runs before the drop; the entry is only included when
            // dropping objects not in the project is allowed.
            List<PlannedStatement> statements = [.. Guard(table, mutation.Options), new(DropTables, $"DROP TABLE {table.Sql}")];
            mutation.Add(ChangeAction.Delete, "Table", table.Name, null, Create(table), statements,
                Kept + " Possible data loss.", included: mutation.Options.DropObjectsNotInSource);
        }

        // These passes must follow the table loop, since Index, View and Trigger read
        // mutation.Rebuilt.
        Pair(source.Indexes, target.Indexes, static i => i.Name, mutation.Index);
        Pair(source.Views, target.Views, static v => v.Name, mutation.View);
        Pair(source.Triggers, target.Triggers, static t => t.Name, mutation.Trigger);

        return new SchemaComparison(mutation.Differences);
    }

    /// <summary>
    ///   The standard procedure: copy the rows that are in both tables into a new table, drop the
    ///   old one and rename the new one to its place.
    /// </summary>
    private static (List<PlannedStatement> Statements, bool DataLoss) Rebuild(DbTable table, DbTable existing,
        DatabaseSchema source, PublishOptions options)
    {
        // For a table named Orders the new table is Orders_tordatia_new, passed through the
        // driver's quoting.
        string temporary = SqliteDriver.Quote($"{table.Name}_tordatia_new");
        Dictionary<string, DbColumn> oldColumns = existing.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        // Only columns present on both sides and generated on neither are copied, because SQLite
        // doesn't accept values written into a generated column.
        List<DbColumn> shared = table.Columns
            .Where(c => c.Generated.Length == 0 && oldColumns.TryGetValue(c.Name, out DbColumn? o) && o.Generated.Length == 0)
            .ToList();
        // Data loss when a stored column of the old table is gone from the new one, or a shared
        // column's declared type changes, for example qty INTEGER becoming qty TEXT.
        bool dataLoss = existing.Columns.Any(c => c.Generated.Length == 0 && !table.Columns.Any(n => n.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
            || shared.Any(c => !c.Type.Equals(oldColumns[c.Name].Type, StringComparison.OrdinalIgnoreCase));
        List<PlannedStatement> statements = [];

        if (dataLoss)
        {
            // The optional row check comes before any rebuild statement, so it runs ahead of the
            // copy.
            statements.AddRange(Guard(existing, options));
        }

        string columns = string.Join(", ", shared.Select(c => c.Sql));
        // The new table is created from the project's definition under the temporary name.
        statements.Add(new(Tables, TableShape.Read(Create(table)).Renamed(temporary)));
        // With no shared columns there is nothing to copy, and an empty column list would not be
        // valid SQL.
        if (shared.Count > 0)
        {
            statements.Add(new(Tables, $"INSERT INTO {temporary} ({columns}) SELECT {columns} FROM {existing.Sql}"));
        }

        // Dropping the old table also removes its indexes and triggers, which is why the Index and
        // Trigger passes leave those on rebuilt tables alone.
        statements.Add(new(Tables, $"DROP TABLE {existing.Sql}"));
        statements.Add(new(Tables, $"ALTER TABLE {temporary} RENAME TO {table.Sql}"));

        // The indexes under a table that is dropped are dropped with it: after the rebuild they're
        // the source's indexes again, not the target's ones.
        statements.AddRange((source.Indexes.Where(i => i.Table.Equals(table.Name, StringComparison.OrdinalIgnoreCase))
            .Select(i => new PlannedStatement(Indexes, i.Definition))));

        return (statements, dataLoss);
    }

    /// <summary>Says no when a table has rows, for the ones about to lose them.</summary>
    private static IEnumerable<PlannedStatement> Guard(DbTable table, PublishOptions options)
    {
        // Yields nothing when the option is off, so callers can spread the result without
        // checking.
        if (options.BlockOnPossibleDataLoss)
        {
            yield return new(Tables, $"SELECT 1 FROM {table.Sql} LIMIT 1",
                $"Rows were detected in {table.Name}. The schema update is terminating because data loss might occur.");
        }
    }

    /// <summary>
    /// A table's Options text, when present, is used as the whole statement; otherwise one is built
    /// from its columns, with TrimEnd removing the trailing space when a column has no type.
    /// </summary>
    internal static string Create(DbTable table)
        => table.Options ?? $"CREATE TABLE {table.Sql} (\n{string.Join(",\n", table.Columns.Select(c => $"    {c.Sql} {c.Type}".TrimEnd()))}\n)";

    /// <summary>SQLite keeps whatever the object's text says, so it's ended with ';' to read well.</summary>
    private static string Statement(string sql)
        => sql.TrimEnd().TrimEnd(';').TrimEnd() + ";";

    /// <summary>
    /// Compares token by token after Normalize, so keyword case, spacing, comments and semicolons
    /// are ignored while string literals must match exactly.
    /// </summary>
    internal static bool SameText(string a, string b)
        => TableShape.Normalize(a) == TableShape.Normalize(b);

    /// <summary>Whether a definition names the table (as an identifier, not inside a string).</summary>
    private static bool Mentions(string sql, string table)
        => SqlLexer.Tokenize(sql, DatabasePlatform.Sqlite)
            .Any(t => t.IsName && t.Value.Equals(table, StringComparison.OrdinalIgnoreCase));

    /// <summary>Calls <paramref name="each"/> for every object of either schema, with its namesake in the other one.</summary>
    private static void Pair<T>(IReadOnlyList<T> source, IReadOnlyList<T> target, Func<T, string> key, Action<T?, T?> each)
        where T : class
    {
        // ToDictionary throws on duplicate keys, and with the case-insensitive comparer two names
        // differing only in case count as duplicates.
        Dictionary<string, T> targets = target.ToDictionary(key, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, T> sources = source.ToDictionary(key, StringComparer.OrdinalIgnoreCase);
        foreach (T item in source)
        {
            each(item, targets.GetValueOrDefault(key(item)));
        }

        // Objects only in the database are paired with null, after all of the project's objects.
        foreach (T item in target.Where(t => !sources.ContainsKey(key(t))))
        {
            each(null, item);
        }
    }

    /// <summary>A <c>CREATE TABLE</c> statement split into its parts and what comes after them.</summary>
    internal sealed class TableShape
    {
        /// <summary><c>CONSTRAINT</c>, <c>PRIMARY KEY</c>, <c>UNIQUE</c>, <c>CHECK</c>, <c>FOREIGN KEY</c>.</summary>
        private static readonly HashSet<string> ConstraintStarts = new(StringComparer.OrdinalIgnoreCase)
            { "CONSTRAINT", "PRIMARY", "UNIQUE", "CHECK", "FOREIGN" };

        /// <summary>
        /// Each part keeps its original text, its normalized text, whether it is a column rather
        /// than a table constraint, and, for columns, the first token's value as the name.
        /// </summary>
        private readonly List<(string Text, string Normalized, bool Column, string? Name)> _parts = [];
        private readonly string _text;
        /// <summary>
        /// Offset of the first '(' in the text, or the text's length when there is none.
        /// </summary>
        private readonly int _open;
        /// <summary>
        /// Normalized text after the closing parenthesis, such as table options, without
        /// semicolons.
        /// </summary>
        private string _after = "";

        private TableShape(string text, int open) { _text = text; _open = open; }

        public IReadOnlyList<(string Text, string Normalized, bool Column, string? Name)> Parts => _parts;

        /// <summary>
        /// Example: "CREATE TABLE t (a INT, b DECIMAL(10,2), PRIMARY KEY (a)) STRICT;" gives the
        /// parts "a INT", "b DECIMAL(10,2)" and "PRIMARY KEY (a)" and the trailing text STRICT.
        /// </summary>
        public static TableShape Read(string sql)
        {
            List<SqlToken> tokens = SqlLexer.Tokenize(sql, DatabasePlatform.Sqlite).Where(t => t.Kind != SqlTokenKind.Comment).ToList();
            int open = tokens.FindIndex(t => t.IsSymbol("("));
            TableShape shape = new(sql, open < 0 ? sql.Length : tokens[open].Offset);
            // Without a parenthesis the shape has no parts and no trailing text.
            if (open < 0)
            {
                return shape;
            }

            int depth = 0;
            int start = open + 1;
            // The loop starts at the '(' itself so depth becomes 1; commas at deeper levels, as in
            // DECIMAL(10,2), stay inside their part.
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i].IsSymbol("("))
                {
                    depth++;
                    continue;
                }

                // The parenthesis that brings depth back to zero closes the column list and ends
                // the last part.
                if (tokens[i].IsSymbol(")") && --depth == 0)
                {
                    shape.AddPart(tokens, start, i);
                    shape._after = Normalize(tokens.Skip(i + 1).Where(t => !t.IsSymbol(";")));
                    break;
                }

                if (depth == 1 && tokens[i].IsSymbol(",") )
                {
                    shape.AddPart(tokens, start, i);
                    start = i + 1;
                }
            }

            return shape;
        }

        private void AddPart(List<SqlToken> tokens, int start, int end)
        {
            // An empty part, as from "()" or a trailing comma, is skipped.
            if (end <= start)
            {
                return;
            }

            List<SqlToken> part = tokens.GetRange(start, end - start);
            // Only an unquoted word from ConstraintStarts marks a constraint, so a quoted name
            // such as "check" still counts as a column.
            bool column = part[0].Kind != SqlTokenKind.Word || !ConstraintStarts.Contains(part[0].Text);
            // The original text is sliced out so ADD COLUMN repeats the column as written,
            // comments included.
            _parts.Add((_text[part[0].Offset..part[^1].End], Normalize(part), column, column ? part[0].Value : null));
        }

        /// <summary>
        /// Words are uppercased and quoted names rewritten through SqliteDriver.Quote and
        /// uppercased, so quoting and case differences match; other tokens are kept as written.
        /// </summary>
        public static string Normalize(IEnumerable<SqlToken> tokens)
            => string.Join(" ", tokens.Select(t => t.Kind switch
            {
                SqlTokenKind.Word => t.Text.ToUpperInvariant(),
                SqlTokenKind.QuotedName => SqliteDriver.Quote(t.Value).ToUpperInvariant(),
                _ => t.Text,
            }));

        public static string Normalize(string sql)
            => Normalize(SqlLexer.Tokenize(sql, DatabasePlatform.Sqlite).Where(t => t.Kind != SqlTokenKind.Comment && !t.IsSymbol(";")));

        /// <summary>
        /// Part order counts, so moving a column makes two shapes differ.
        /// </summary>
        public bool SameAs(TableShape other)
            => _after == other._after && _parts.Select(p => p.Normalized).SequenceEqual(other._parts.Select(p => p.Normalized));

        /// <summary>
        ///   Whether the project's table only adds columns at the end, and what each says. Only
        ///   columns SQLite can add that way count; otherwise the table needs to be rebuilt.
        /// </summary>
        public List<string>? AddedColumns(TableShape existing)
        {
            // Any change after the column list, in the constraints, or to an existing column or
            // its position returns null, as does having no new columns.
            if (_after != existing._after)
            {
                return null;
            }

            List<(string Text, string Normalized, bool Column, string? Name)> wanted = _parts.Where(p => p.Column).ToList();
            List<(string Text, string Normalized, bool Column, string? Name)> current = existing._parts.Where(p => p.Column).ToList();
            if (wanted.Count <= current.Count || !_parts.Where(p => !p.Column).Select(p => p.Normalized)
                .SequenceEqual(existing._parts.Where(p => !p.Column).Select(p => p.Normalized))
                || !wanted.Take(current.Count).Select(p => p.Normalized).SequenceEqual(current.Select(p => p.Normalized)))
            {
                return null;
            }

            // Example: current columns a and b, wanted a, b and c INTEGER: the result is ["c
            // INTEGER"] if CanAdd accepts it.
            List<(string Text, string Normalized, bool Column, string? Name)> added = wanted.Skip(current.Count).ToList();
            return added.All(c => CanAdd(c.Normalized)) ? added.Select(c => c.Text).ToList() : null;
        }

        /// <summary><c>ALTER TABLE ... ADD COLUMN</c> only accepts this subset of column definitions.</summary>
        private static bool CanAdd(string column)
        {
            // Works on normalized text, which is uppercased and joined with single spaces; padding
            // both ends makes each match cover whole tokens.
            string normalized = $" {column} ";
            if (normalized.Contains(" PRIMARY KEY ", StringComparison.Ordinal) || normalized.Contains(" UNIQUE ", StringComparison.Ordinal)
                || normalized.Contains(" STORED ", StringComparison.Ordinal))
            {
                return false;
            }

            int defaultIndex = normalized.IndexOf(" DEFAULT ", StringComparison.Ordinal);
            if (defaultIndex >= 0)
            {
                // Nine is the length of " DEFAULT "; for "QTY INTEGER DEFAULT (1)" the value
                // starts with '(' and the column is refused.
                string value = normalized[(defaultIndex + 9)..].TrimStart();
                if (value.StartsWith('(') || value.StartsWith("CURRENT_", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            // NOT NULL is accepted only with a DEFAULT, so "QTY INTEGER NOT NULL DEFAULT 0" can be
            // added but "QTY INTEGER NOT NULL" cannot.
            return !normalized.Contains(" NOT NULL ", StringComparison.Ordinal) || defaultIndex >= 0;
        }

        /// <summary>The same table, with another name.</summary>
        public string Renamed(string name) => $"CREATE TABLE {name} {_text[_open..].TrimEnd().TrimEnd(';')}";
    }
}
