/*
 * Builds the list of differences between a source and a target PostgreSQL catalog, each carrying
 * phase-numbered SQL statements that would make the target match the source. Compare walks each
 * object kind in turn, pairing items by key through Pair and handing each match or one-sided item
 * to a local handler that records it through Add; tables go through AlterTable and enums through
 * AddEnumValues. The SQL text comes from the small builders at the end, which quote names through
 * Quote and literals through Literal. Most deletions of target-only objects are listed but marked
 * included only when DropObjectsNotInSource is set, and data-losing steps can be preceded by a
 * guard that raises an exception when the table has rows.
 */
using System.Text;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Compares two PostgreSQL catalogs and plans the statements that bring the target in line with the source.
/// </summary>
internal static partial class PostgreSqlSchemaCompare
{
    // The ordering of the plan: create schemas, extensions and types, drop what must be gone, create or alter what must exist
    // with foreign keys after the tables they reference, then drop sequences and types, and drop extensions and schemas last.
    const int CreateSchemas = 0, CreateExtensions = 1, CreateTypes = 2;
    /// <summary>
    /// The phase numbers, not the order of declaration, give the order: DropSequences (18) and
    /// DropTypes (19) sit after every create and alter phase (10 to 17), so columns that use them
    /// are changed or dropped first.
    /// </summary>
    const int DropTriggers = 3, DropViews = 4, DropRoutines = 5, DropIndexes = 6, DropForeignKeys = 7, DropConstraints = 8, DropTables = 9, DropSequences = 18, DropTypes = 19;
    const int Sequences = 10, Tables = 11, Constraints = 12, ForeignKeys = 13, Indexes = 14, Routines = 15, Views = 16, Triggers = 17;
    const int DropExtensions = 20, DropSchemas = 21;

    /// <summary>
    /// Returns every difference found, including ones not included; each carries its statements and
    /// the definition text of both sides, with null for the side that lacks the object.
    /// </summary>
    public static SchemaComparison Compare(DatabaseSchema source, DatabaseSchema target, PublishOptions options)
    {
        var differences = new List<SchemaDifference>();
        // Add keeps a Change only when it has statements to run or a note to show, so objects
        // whose text differs but needs no SQL drop out; Add and Delete entries are always kept.
        void Add(ChangeAction action, string type, string name, string? sourceDefinition, string? targetDefinition, List<PlannedStatement> statements, string? note = null, bool included = true)
        {
            if (action == ChangeAction.Change && statements.Count == 0 && note == null)
                return;
            differences.Add(new SchemaDifference(action, type, name, sourceDefinition, targetDefinition, statements) { Note = note, Included = included });
        }

        // Schemas come first because everything else is qualified within one.
        foreach (var s in source.Schemas.Except(target.Schemas))
            Add(ChangeAction.Add, "Schema", s, "CREATE SCHEMA " + Quote(s), null, [new PlannedStatement(CreateSchemas, "CREATE SCHEMA " + Quote(s))]);
        // A schema only in the target is dropped in the last phase, after everything inside it
        // that the plan drops.
        foreach (var s in target.Schemas.Except(source.Schemas))
            Add(ChangeAction.Delete, "Schema", s, null, "CREATE SCHEMA " + Quote(s), [new PlannedStatement(DropSchemas, "DROP SCHEMA " + Quote(s))], "In the database only: dropped with \"Drop objects not in the project\".", options.DropObjectsNotInSource);

        // Extensions are matched by name alone, and one present on both sides yields no difference
        // even if its schema differs.
        Pair(source.Extensions.ToList(), target.Extensions.ToList(), e => e.Name, Extension);
        Pair(source.Types.ToList(), target.Types.ToList(), t => (t.Schema, t.Name), Types);

        // ToDictionary throws if two tables share a schema and name; these maps also let the Index
        // and Trigger handlers tell whether a target object's table is kept.
        var sourceTables = source.Tables.ToDictionary(t => (t.Schema, t.Name));
        var targetTables = target.Tables.ToDictionary(t => (t.Schema, t.Name));

        // Foreign keys of a new table are left for a later phase so the tables they reference exist.
        foreach (var table in source.Tables)
            if (!targetTables.TryGetValue((table.Schema, table.Name), out var existing))
            {
                // The new table is created without foreign keys in the Tables phase and each key
                // is added in the ForeignKeys phase, after every table in the plan exists; the
                // source definition shown still includes them.
                var plan = new List<PlannedStatement> { new(Tables, CreateTable(table, withForeignKeys: false)) };
                plan.AddRange(table.Constraints.Where(c => c.Type == 'f').Select(c => new PlannedStatement(ForeignKeys, AddConstraint(table, c))));
                Add(ChangeAction.Add, "Table", Display(table.Schema, table.Name), CreateTable(table, true), null, plan);
            }
            else
            {
                // When the tables match, AlterTable returns no statements and no data loss, so Add
                // discards the Change because its note is null too.
                var (statements, dataLoss) = AlterTable(table, existing, options);
                Add(ChangeAction.Change, "Table", Display(table.Schema, table.Name), CreateTable(table, true), CreateTable(existing, true), statements, dataLoss ? "Possible data loss: a column is dropped or changes type." : null);
            }

        // The row guard is listed ahead of DROP TABLE in the same phase, so it runs against the
        // table before the table is dropped. Its foreign keys go first, so a table it references
        // can be dropped too.
        foreach (var t in target.Tables.Where(t => !sourceTables.ContainsKey((t.Schema, t.Name))))
            Add(ChangeAction.Delete, "Table", Display(t.Schema, t.Name), null, CreateTable(t, true),
                [.. t.Constraints.Where(c => c.Type == 'f').Select(c => new PlannedStatement(DropForeignKeys, "ALTER TABLE " + t.Sql + " DROP CONSTRAINT " + c.Sql)),
                 .. Guard(DropTables, t.Sql, options), new(DropTables, "DROP TABLE " + t.Sql)],
                "In the database only: dropped with \"Drop objects not in the project\". Possible data loss.", options.DropObjectsNotInSource);

        // Each handler below gets the pair from Pair, with null on the side lacking the object,
        // and chooses add, delete or change from which side is null.
        Pair(source.Sequences.ToList(), target.Sequences.ToList(), s => (s.Schema, s.Name), Sequence);
        Pair(source.Indexes.ToList(), target.Indexes.ToList(), i => (i.Schema, i.Name), Index);
        Pair(source.Routines.ToList(), target.Routines.ToList(), r => (r.Schema, r.Name), Routine);
        Pair(source.Views.ToList(), target.Views.ToList(), v => (v.Schema, v.Name), View);
        Pair(source.Triggers.ToList(), target.Triggers.ToList(), t => (t.Schema, t.Table, t.Name), Trigger);

        return new SchemaComparison(differences);

        void Extension(DbExtension? e, DbExtension? existing)
        {
            // Pair never passes two nulls, so the name comes from whichever side exists.
            var name = (e ?? existing)!.Name;
            if (existing == null)
                Add(ChangeAction.Add, "Extension", name, CreateExtension(e!), null, [new(CreateExtensions, CreateExtension(e!))]);
            else if (e == null)
                Add(ChangeAction.Delete, "Extension", name, null, CreateExtension(existing), [new(DropExtensions, "DROP EXTENSION " + Quote(name))], "In the database only: dropped with \"Drop objects not in the project\".", options.DropObjectsNotInSource);
        }

        // Type definitions are compared as text; only enums that keep their old values in order
        // can change, and any other change gets an empty plan with a note so it is still listed.
        void Types(DbType? t, DbType? existing)
        {
            var display = Display(t?.Schema ?? existing!.Schema, t?.Name ?? existing!.Name);
            if (existing == null)
                Add(ChangeAction.Add, "Type", display, t!.Definition, null, [new(CreateTypes, t!.Definition)]);
            else if (t == null)
                Add(ChangeAction.Delete, "Type", display, null, existing.Definition, [new(DropTypes, "DROP TYPE " + existing.Sql)], "In the database only: dropped with \"Drop objects not in the project\".", options.DropObjectsNotInSource);
            else if (t.Definition != existing.Definition)
            {
                // Values can be appended to an enum in place; anything else needs dropping where it is used.
                var additions = AddEnumValues(t, existing);
                // additions is an empty list when the text differs but no value is new, and Add
                // then drops the Change. Added values run in the CreateTypes phase, before any
                // table or column can use them.
                if (additions != null)
                    Add(ChangeAction.Change, "Type", display, t.Definition, existing.Definition, additions.Select(sql => new PlannedStatement(CreateTypes, sql)).ToList());
                else
                    Add(ChangeAction.Change, "Type", display, t.Definition, existing.Definition, [], "This type can't be changed in place: drop it and the columns that use it, or change it by hand.");
            }
        }

        // A changed sequence is altered in place from the source definition through AlterSequence,
        // not dropped and recreated.
        void Sequence(DbSequence? s, DbSequence? existing)
        {
            var display = Display(s?.Schema ?? existing!.Schema, s?.Name ?? existing!.Name);
            if (existing == null)
                Add(ChangeAction.Add, "Sequence", display, s!.Definition, null, [new(Sequences, s!.Definition)]);
            else if (s == null)
                Add(ChangeAction.Delete, "Sequence", display, null, existing.Definition, [new(DropSequences, "DROP SEQUENCE " + existing.Sql)], "In the database only: dropped with \"Drop objects not in the project\".", options.DropObjectsNotInSource);
            else if (s.Definition != existing.Definition)
                Add(ChangeAction.Change, "Sequence", display, s.Definition, existing.Definition, [new(Sequences, AlterSequence(s))]);
        }

        // A changed index is dropped in DropIndexes and created again in the Indexes phase, after
        // the table changes in between.
        void Index(DbIndex? i, DbIndex? existing)
        {
            var display = Display(i?.Schema ?? existing!.Schema, i?.Name ?? existing!.Name);
            if (existing == null)
                Add(ChangeAction.Add, "Index", display, i!.Definition, null, [new(Indexes, i.Definition)]);
            else if (i == null)
            {
                // An index only in the target is dropped here only when its table is kept; an
                // index of a table the source lacks is left to that table's deletion, since DROP
                // TABLE removes a table's indexes.
                if (sourceTables.ContainsKey((existing.Schema, existing.Table)))
                    Add(ChangeAction.Delete, "Index", display, null, existing.Definition, [new(DropIndexes, "DROP INDEX " + existing.Sql)]);
            }
            else if (i.Definition != existing.Definition)
                Add(ChangeAction.Change, "Index", display, i.Definition, existing.Definition, [new(DropIndexes, "DROP INDEX " + existing.Sql), new(Indexes, i.Definition)]);
        }

        // Procedures and functions share one key, so the kind comes from whichever side exists and
        // picks both the label and the DROP keyword; a changed routine gets only its source
        // definition, with no drop before it.
        void Routine(DbRoutine? r, DbRoutine? existing)
        {
            var kind = (r ?? existing)!.IsProcedure ? "Procedure" : "Function";
            var display = Display(r?.Schema ?? existing!.Schema, r?.Name ?? existing!.Name);
            if (existing == null)
                Add(ChangeAction.Add, kind, display, r!.Definition, null, [new(Routines, r.Definition)]);
            else if (r == null)
                Add(ChangeAction.Delete, kind, display, null, existing.Definition, [new(DropRoutines, "DROP " + kind.ToUpperInvariant() + " " + existing.Sql)], "In the database only: dropped with \"Drop objects not in the project\".", options.DropObjectsNotInSource);
            else if (r.Definition != existing.Definition)
                Add(ChangeAction.Change, kind, display, r.Definition, existing.Definition, [new(Routines, r.Definition)]);
        }

        // A changed view, or one switching between plain and materialized, is dropped with the
        // target's own kind and recreated from the source, because the DROP must name the kind the
        // target has.
        void View(DbView? v, DbView? existing)
        {
            var kind = (v ?? existing)!.Materialized ? "Materialized View" : "View";
            var display = Display(v?.Schema ?? existing!.Schema, v?.Name ?? existing!.Name);
            if (existing == null)
                Add(ChangeAction.Add, kind, display, CreateView(v!), null, [new(Views, CreateView(v!))]);
            else if (v == null)
                Add(ChangeAction.Delete, kind, display, null, CreateView(existing), [new(DropViews, DropView(existing))], "In the database only: dropped with \"Drop objects not in the project\".", options.DropObjectsNotInSource);
            else if (v.Definition != existing.Definition || v.Materialized != existing.Materialized)
                Add(ChangeAction.Change, kind, display, CreateView(v), CreateView(existing), [new(DropViews, DropView(existing)), new(Views, CreateView(v))]);
        }

        // Triggers are keyed by schema, table and name because PostgreSQL scopes trigger names to
        // their table; as with indexes, one on a table the source lacks is left to the table drop,
        // and a changed one is dropped and recreated.
        void Trigger(DbTrigger? t, DbTrigger? existing)
        {
            // Shown as name on schema.table, for example audit on public.orders.
            var display = (t ?? existing)!.Name + " on " + Display((t ?? existing)!.Schema, (t ?? existing)!.Table);
            if (existing == null)
                Add(ChangeAction.Add, "Trigger", display, t!.Definition, null, [new(Triggers, t.Definition)]);
            else if (t == null)
            {
                if (sourceTables.ContainsKey((existing.Schema, existing.Table)))
                    Add(ChangeAction.Delete, "Trigger", display, null, existing.Definition, [new(DropTriggers, "DROP TRIGGER " + existing.Sql + " ON " + existing.TableSql)]);
            }
            else if (t.Definition != existing.Definition)
                Add(ChangeAction.Change, "Trigger", display, t.Definition, existing.Definition, [new(DropTriggers, "DROP TRIGGER " + existing.Sql + " ON " + existing.TableSql), new(Triggers, t.Definition)]);
        }
    }

    /// <summary>
    /// The ALTER TYPE … ADD VALUE statements that turn <paramref name="existing"/>'s enum into <paramref name="type"/>'s,
    /// each new value placed after the one before it; null when the old values aren't all kept in their order.
    /// </summary>
    internal static IReadOnlyList<string>? AddEnumValues(DbType type, DbType existing)
    {
        // Both sides must be enums ('e') with value lists; any other kind or a missing list
        // returns null, which Compare reports as a type that can't change in place.
        if (type.Kind != 'e' || existing.Kind != 'e' || type.Values is not { } values || existing.Values is not { } old)
            return null;
        // Filtering the new list down to old values must give back the old list exactly. Old [a,
        // c] with new [a, b, c, d] gives [a, c] and passes; new [c, a] gives [c, a] and fails, as
        // does any removal.
        if (!values.Where(old.Contains).SequenceEqual(old))
            return null;
        var statements = new List<string>();
        // Statements follow the new list's order, so a value placed AFTER another new value comes
        // after the statement that adds that value.
        for (int i = 0; i < values.Count; i++)
        {
            if (old.Contains(values[i]))
                continue;
            // Each new value goes after its predecessor in the new list; only position 0 has none,
            // so it goes BEFORE the first old value, or takes no clause when the enum was empty.
            // Old [a, c], new [a, b, c, d]: b AFTER 'a', d AFTER 'c'; old [a], new [x, a]: x
            // BEFORE 'a'.
            string place = i > 0 ? " AFTER " + Literal(values[i - 1]) : old.Count > 0 ? " BEFORE " + Literal(old[0]) : "";
            statements.Add("ALTER TYPE " + type.Sql + " ADD VALUE " + Literal(values[i]) + place);
        }
        return statements;
    }

    /// <summary>
    /// Doubles each single quote, so it's becomes 'it''s'.
    /// </summary>
    static string Literal(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// IF NOT EXISTS makes the statement do nothing when the extension is already installed,
    /// whatever schema holds it.
    /// </summary>
    internal static string CreateExtension(DbExtension extension)
        => "CREATE EXTENSION IF NOT EXISTS " + Quote(extension.Name) + " SCHEMA " + Quote(extension.Schema);

    /// <summary>Matches two lists by key, calling <paramref name="each"/> for matches and for items on either side only.</summary>
    static void Pair<T, TKey>(IReadOnlyList<T> source, IReadOnlyList<T> target, Func<T, TKey> key, Action<T?, T?> each) where T : class
    {
        // ToDictionary throws on duplicate keys, so each side needs unique keys; both maps are
        // built before any callback runs.
        var targets = target.ToDictionary(key);
        var sources = source.ToDictionary(key);
        // Source items come first, in source order, each with its target match or null;
        // target-only items follow with a null source, so every callback gets at least one
        // non-null side.
        foreach (var s in source)
            each(s, targets.GetValueOrDefault(key(s)));
        foreach (var t in target.Where(t => !sources.ContainsKey(key(t))))
            each(null, t);
    }

    /// <summary>
    /// Returns the statements that reshape existing into table, tagged by phase, and whether any
    /// may lose data: a dropped column, a plain column rebuilt for a generation change, or a type
    /// change.
    /// </summary>
    static (List<PlannedStatement> Statements, bool DataLoss) AlterTable(DbTable table, DbTable existing, PublishOptions options)
    {
        var statements = new List<PlannedStatement>();
        var dataLoss = false;
        var sourceConstraints = table.Constraints.ToDictionary(c => c.Name);

        // Changed or removed constraints are dropped first, including the ones backing an index: a primary key or unique the source recreates from its definition.
        string Alter(string change) => "ALTER TABLE " + table.Sql + " " + change;
        // A constraint counts as changed when its name is gone from the source or its type or
        // definition text differs; a foreign key goes to DropForeignKeys, others to
        // DropConstraints, and changed ones are added back by the loop at the end.
        foreach (var c in existing.Constraints.Where(c => !sourceConstraints.TryGetValue(c.Name, out var s) || s.Definition != c.Definition || s.Type != c.Type))
            statements.Add(new(c.Type == 'f' ? DropForeignKeys : DropConstraints, Alter("DROP CONSTRAINT " + c.Sql)));

        var sourceColumns = table.Columns.ToDictionary(c => c.Name);
        var targetColumns = existing.Columns.ToDictionary(c => c.Name);

        // Each column only in the target is dropped in the Tables phase, after its own row guard
        // when guarding is on.
        foreach (var c in existing.Columns.Where(c => !sourceColumns.ContainsKey(c.Name)))
        {
            dataLoss = true;
            statements.AddRange(Guard(Tables, table.Sql, options));
            statements.Add(new(Tables, Alter("DROP COLUMN " + c.Sql)));
        }

        foreach (var column in table.Columns)
        {
            // A new column is added with its whole definition, identity, generation, default and
            // NOT NULL included, so none of the later checks apply to it.
            if (!targetColumns.TryGetValue(column.Name, out var existingColumn))
            {
                statements.Add(new(Tables, Alter("ADD COLUMN " + ColumnDefinition(column))));
                continue;
            }

            // A column cannot become generated, generated cannot become a plain column, and a generation expression cannot be changed.
            if (column.Generated != existingColumn.Generated || (column.Generated.Length > 0 && column.Default != existingColumn.Default))
            {
                // Dropping and re-adding a column places it last in the table's column order. Only a
                // plain column holds values of its own to lose; a generated one is computed again.
                if (existingColumn.Generated.Length == 0)
                {
                    dataLoss = true;
                    statements.AddRange(Guard(Tables, table.Sql, options));
                }
                // The drop and the add share the Tables phase and stay in this order, so the new
                // column can reuse the same name.
                statements.Add(new(Tables, Alter("DROP COLUMN " + existingColumn.Sql)));
                statements.Add(new(Tables, Alter("ADD COLUMN " + ColumnDefinition(column))));
                continue;
            }

            // The USING clause casts the old values, as in ALTER COLUMN qty TYPE bigint USING
            // qty::bigint; a value that won't cast makes the statement fail.
            if (column.Type != existingColumn.Type)
            {
                dataLoss = true;
                statements.AddRange(Guard(Tables, table.Sql, options));
                statements.Add(new(Tables, Alter($"ALTER COLUMN {column.Sql} TYPE {column.Type} USING {column.Sql}::{column.Type}")));
            }
            // A column becoming an identity must first lose its default and be NOT NULL.
            if (column.Identity.Length > 0 && existingColumn.Identity.Length == 0)
            {
                if (existingColumn.Default != null)
                    statements.Add(new(Tables, Alter("ALTER COLUMN " + column.Sql + " DROP DEFAULT")));
                if (!existingColumn.NotNull)
                    statements.Add(new(Tables, Alter($"ALTER COLUMN {column.Sql} SET NOT NULL")));
            }
            // No identity before gives ADD GENERATED …; none after gives DROP IDENTITY; a switch
            // between 'a' and another kind only issues SET GENERATED ALWAYS or BY DEFAULT.
            if (column.Identity != existingColumn.Identity)
                statements.Add(new(Tables, Alter(existingColumn.Identity == "" ? "ALTER COLUMN " + column.Sql + " ADD " + IdentityClause(column.Identity)
                    : column.Identity == "" ? "ALTER COLUMN " + column.Sql + " DROP IDENTITY"
                    : "ALTER COLUMN " + column.Sql + " SET GENERATED " + (column.Identity == "a" ? "ALWAYS" : "BY DEFAULT"))));
            // Defaults are compared as text and only for non-identity columns; a null source
            // default drops the target's.
            if (column.Identity.Length == 0 && column.Default != existingColumn.Default)
                statements.Add(new(Tables, Alter(column.Default == null ? "ALTER COLUMN " + column.Sql + " DROP DEFAULT" : "ALTER COLUMN " + column.Sql + " SET DEFAULT " + column.Default)));
            // Identity columns are always NOT NULL in PostgreSQL, so their nullability is not
            // touched here.
            if (column.NotNull != existingColumn.NotNull && column.Identity.Length == 0)
                statements.Add(new(Tables, Alter($"ALTER COLUMN {column.Sql} {(column.NotNull ? "SET" : "DROP")} NOT NULL")));
        }

        // Foreign keys go last so every referenced table and column exists by then.
        foreach (var constraint in table.Constraints.Where(c => !targetConstraints().TryGetValue(c.Name, out var t) || t.Definition != c.Definition || t.Type != c.Type))
            statements.Add(new(constraint.Type == 'f' ? ForeignKeys : Constraints, AddConstraint(table, constraint)));

        return (statements, dataLoss);

        // Built anew on each call, so the Where above builds one dictionary for each source
        // constraint it checks.
        Dictionary<string, DbConstraint> targetConstraints() => existing.Constraints.ToDictionary(c => c.Name);
    }

    /// <summary>
    /// Yields one DO block that raises an exception if the table has any row, or nothing when
    /// BlockOnPossibleDataLoss is off. As an iterator it does nothing until AddRange enumerates it.
    /// </summary>
    static IEnumerable<PlannedStatement> Guard(int phase, string table, PublishOptions options)
    {
        if (!options.BlockOnPossibleDataLoss)
            yield break;
        // The message sits inside a single-quoted SQL literal, so its quotes are doubled; a table
        // name holding a quote would otherwise end the literal early.
        var message = ("Rows were detected in " + table + ". The schema update is terminating because data loss might occur.").Replace("'", "''");
        // The $tordatia$ dollar quotes delimit the DO body, so the body's single quotes need no
        // further escaping.
        yield return new(phase, $"DO $tordatia$ BEGIN IF EXISTS (SELECT 1 FROM {table}) THEN RAISE EXCEPTION '{message}'; END IF; END $tordatia$");
    }

    /// <summary>The table's own definition, used to show both sides of a change and to create a new table.</summary>
    internal static string CreateTable(DbTable table, bool withForeignKeys)
    {
        // Each column and constraint becomes one indented line; joined with commas this gives, for
        // example, CREATE TABLE t (\n    id integer NOT NULL,\n    CONSTRAINT t_pk PRIMARY KEY
        // (id)\n).
        var parts = new List<string>(table.Columns.Select(c => "    " + ColumnDefinition(c)));
        foreach (var c in table.Constraints.Where(c => withForeignKeys || c.Type != 'f'))
            parts.Add("    CONSTRAINT " + c.Sql + " " + c.Definition);
        var create = new StringBuilder($"CREATE TABLE {table.Sql} (\n{string.Join(",\n", parts)}\n)");
        // A partitioned table gets its PARTITION BY clause after the closing parenthesis, using
        // the key text as stored.
        if (table.PartitionKey is { } partitioning)
            create.Append(" PARTITION BY ").Append(partitioning);
        return create.ToString();
    }

    /// <summary>
    /// Identity takes precedence over generation and default; for a generated column Default holds
    /// the expression, placed inside GENERATED ALWAYS AS (…) as VIRTUAL when Generated is "v" and
    /// STORED otherwise.
    /// </summary>
    static string ColumnDefinition(DbColumn column)
    {
        var definition = new StringBuilder(column.Sql + " " + column.Type);
        if (column.Identity.Length > 0)
            definition.Append(' ').Append(IdentityClause(column.Identity));
        else if (column.Generated.Length > 0)
            definition.Append($" GENERATED ALWAYS AS ({column.Default}) {(column.Generated == "v" ? "VIRTUAL" : "STORED")}");
        else if (column.Default != null)
            definition.Append(" DEFAULT ").Append(column.Default);
        if (column.NotNull)
            definition.Append(" NOT NULL");
        return definition.ToString();
    }

    /// <summary>
    /// Only "a" means ALWAYS; any other kind string yields BY DEFAULT.
    /// </summary>
    static string IdentityClause(string kind) => kind == "a" ? "GENERATED ALWAYS AS IDENTITY" : "GENERATED BY DEFAULT AS IDENTITY";

    static string AddConstraint(DbTable table, DbConstraint constraint)
        => $"ALTER TABLE {table.Sql} ADD CONSTRAINT {constraint.Sql} {constraint.Definition}";

    /// <summary>
    /// Turns the source's CREATE SEQUENCE text into ALTER SEQUENCE by cutting its first fifteen
    /// characters, so the definition must begin with exactly that keyword pair.
    /// </summary>
    static string AlterSequence(DbSequence sequence)
    {
        var options = sequence.Definition[("CREATE SEQUENCE".Length)..];
        var altered = "ALTER SEQUENCE" + options;
        // ALTER SEQUENCE leaves the cycle setting alone unless a clause names it, so NO CYCLE is
        // added unless the text ends in CYCLE; text ending in NO CYCLE also matches and stays as
        // is. CREATE SEQUENCE s INCREMENT BY 1 becomes ALTER SEQUENCE s INCREMENT BY 1 NO CYCLE.
        return altered.EndsWith(" CYCLE", StringComparison.Ordinal) ? altered : altered + " NO CYCLE";
    }

    /// <summary>
    /// Trailing semicolons are trimmed from the stored query so the statement ends where this
    /// string ends.
    /// </summary>
    internal static string CreateView(DbView view)
        => $"CREATE {(view.Materialized ? "MATERIALIZED VIEW" : "VIEW")} {view.Sql} AS\n{view.Definition.TrimEnd(';')}";

    /// <summary>
    /// The keyword must match the object's actual kind, which is why View passes the target's view
    /// when dropping.
    /// </summary>
    static string DropView(DbView view)
        => "DROP " + (view.Materialized ? "MATERIALIZED VIEW" : "VIEW") + " " + view.Sql;

    /// <summary>
    /// Display text only: the parts are joined unquoted, unlike the Sql forms used in statements.
    /// </summary>
    static string Display(string schema, string name) => schema + "." + name;

    /// <summary>A quoted identifier, except where it is already the lower case form Postgres would fold to.</summary>
    internal static string Quote(string name)
        => name.Length > 0 && (char.IsLower(name[0]) || name[0] == '_') && name.All(c => char.IsLower(c) || char.IsDigit(c) || c is '$' or '_')
            ? name
            : "\"" + name.Replace("\"", "\"\"") + "\"";
}
