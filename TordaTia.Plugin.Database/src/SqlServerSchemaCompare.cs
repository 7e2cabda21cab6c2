/*
 * Compares a wanted schema (source, the project) with an existing database (target) and records
 * each difference as a SchemaDifference that holds SQL statements, each tagged with a phase
 * number. Compare pairs each kind of object by identity through Pair. It classifies every pair as
 * an add, a delete or a change, and Add keeps only the changes that have something to say. Tables
 * on both sides go through AlterTable, which uses Guard to place row checks before steps that can
 * lose data. CreateTable, ColumnDefinition, ConstraintDefinition and Quote build both the
 * definitions shown to the user and the statements that run. Objects found only in the database
 * are marked Included according to DropObjectsNotInSource.
 */
using System.Text;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Planning of the schema updates for Microsoft SQL Server, comparing two
/// <see cref="DatabaseSchema">DatabaseSchemas</see>. Every statement goes to the phase
/// that SQL Server's own dependencies require, and tables can't be dropped while they are
/// the target of a foreign key.
/// </summary>
internal static class SqlServerSchemaCompare
{
    /// <summary>
    /// The values order the phases. Dependents are dropped (3–8) before the tables they rest on
    /// (9), and tables and columns (13) before the sequences and types they may use (20, 21).
    /// Schemas are dropped last (22). Creation runs the other way: schemas (0) and types (2) first, then sequences and
    /// tables, keys (14) and foreign keys (15) after every table, and routines, views and triggers
    /// last.
    /// </summary>
    private const int CreateSchemas = 0;
    private const int CreateTypes = 2;
    private const int DropTriggers = 3;
    private const int DropViews = 4;
    private const int DropRoutines = 5;
    private const int DropIndexes = 6;
    private const int DropForeignKeys = 7;
    private const int DropConstraints = 8;
    private const int DropTables = 9;
    private const int DropSequences = 20;
    private const int DropTypes = 21;
    /// <summary>
    /// Sequences are created at 12, before tables at 13, so a new column whose default uses a new
    /// sequence can be added after it.
    /// </summary>
    private const int Sequences = 12;
    private const int Tables = 13;
    private const int Constraints = 14;
    private const int ForeignKeys = 15;
    private const int Indexes = 16;
    private const int Routines = 17;
    private const int Views = 18;
    private const int Triggers = 19;
    private const int DropSchemas = 22;

    /// <summary>
    /// Walks schemas, types, tables, sequences, indexes, routines, views and triggers in that
    /// order. Each kind adds its differences to one shared list. The list's order only affects how
    /// the results are shown, because execution order comes from the phase numbers.
    /// </summary>
    public static SchemaComparison Compare(
        DatabaseSchema source,
        DatabaseSchema target,
        PublishOptions options)
    {
        List<SchemaDifference> differences = [];

        // A Change with no statements and no note means the two sides matched once compared in
        // detail, so nothing is recorded. A Change that has only a note, such as a changed type,
        // is still kept so the user sees it.
        void Add(
            ChangeAction action,
            string type,
            string name,
            string? sourceDefinition,
            string? targetDefinition,
            List<PlannedStatement> statements,
            string? note = null,
            bool included = true)
        {
            if (action == ChangeAction.Change && statements.Count == 0 && note is null)
            {
                return;
            }

            differences.Add(
                new SchemaDifference(action, type, name, sourceDefinition, targetDefinition, statements)
                {
                    Note = note,
                    Included = included
                });
        }

        // Except uses the default string equality, so schema names that differ only in letter case
        // count as different schemas.
        foreach (string schema in source.Schemas.Except(target.Schemas))
        {
            Add(
                ChangeAction.Add,
                "Schema",
                schema,
                "CREATE SCHEMA " + Quote(schema),
                null,
                [new(CreateSchemas, "CREATE SCHEMA " + Quote(schema))]);
        }

        // The definition is filled in on the database side only, and the drop runs in the last
        // phase, after everything the schema could contain.
        foreach (string schema in target.Schemas.Except(source.Schemas))
        {
            Add(
                ChangeAction.Delete,
                "Schema",
                schema,
                null,
                "CREATE SCHEMA " + Quote(schema),
                [new(DropSchemas, "DROP SCHEMA " + Quote(schema))],
                "In the database only: dropped with \"Drop objects not in the project\".",
                options.DropObjectsNotInSource);
        }

        // Pair calls back with (source, database). One of the two is null for an add or a delete,
        // so the display name is taken from whichever one is present.
        Pair(source.Types, target.Types, type => (type.Schema, type.Name), (type, existing) =>
        {
            string display = Display(type?.Schema ?? existing!.Schema, type?.Name ?? existing!.Name);

            if (existing is null)
            {
                Add(
                    ChangeAction.Add,
                    "Type",
                    display,
                    type!.Definition,
                    null,
                    [new(CreateTypes, type.Definition)]);
            }
            else if (type is null)
            {
                Add(
                    ChangeAction.Delete,
                    "Type",
                    display,
                    null,
                    existing.Definition,
                    [new(DropTypes, "DROP TYPE " + existing.Sql)],
                    "In the database only: dropped with \"Drop objects not in the project\".",
                    options.DropObjectsNotInSource);
            }
            else if (type.Definition != existing.Definition)
            {
                // No statement is planned here. The note alone keeps this difference in the list.
                Add(
                    ChangeAction.Change,
                    "Type",
                    display,
                    type.Definition,
                    existing.Definition,
                    [],
                    "A type can't be changed in place: drop it and what uses it, or change it by hand.");
            }
        });

        // ToDictionary throws if two tables share a schema and name, so each side must hold unique
        // table identities.
        Dictionary<(string Schema, string Name), DbTable> sourceTables =
            source.Tables.ToDictionary(t => (t.Schema, t.Name));
        Dictionary<(string Schema, string Name), DbTable> targetTables =
            target.Tables.ToDictionary(t => (t.Schema, t.Name));

        foreach (DbTable table in source.Tables)
        {
            if (!targetTables.TryGetValue((table.Schema, table.Name), out DbTable? existing))
            {
                // A new table is created without its foreign keys in phase 13. They are added in
                // phase 15, once every new table exists, so a key may point to a table that is
                // created later in the same plan.
                List<PlannedStatement> plan =
                    [new(Tables, CreateTable(table, false))];

                plan.AddRange(
                    from c in table.Constraints
                    where c.Type == 'f'
                    select new PlannedStatement(ForeignKeys, AddConstraint(table, c)));

                // The definition shown includes the foreign keys, while the plan creates them
                // separately.
                Add(ChangeAction.Add, "Table", Display(table.Schema, table.Name), CreateTable(table, true), null, plan);

                continue;
            }

            (List<PlannedStatement> statements, List<string> notes) =
                AlterTable(table, existing, options);

            // When AlterTable finds nothing and writes no note, Add drops this entry.
            Add(
                ChangeAction.Change,
                "Table",
                Display(table.Schema, table.Name),
                CreateTable(table, true),
                CreateTable(existing, true),
                statements,
                notes.Count == 0 ? null : string.Join(" ", notes));
        }

        // These are tables found only in the database, with no table of the same identity in the
        // project.
        foreach (DbTable table in target.Tables.Where(t => !sourceTables.ContainsKey((t.Schema, t.Name))))
        {
            List<PlannedStatement> plan = [];

            // Its foreign keys go first, so another table it references can be dropped too.
            plan.AddRange(
                from c in table.Constraints
                where c.Type == 'f'
                select new PlannedStatement(
                    DropForeignKeys,
                    "ALTER TABLE " + table.Sql + " DROP CONSTRAINT " + c.Sql));

            // The row check is added before the DROP in the same phase 9, so it sits ahead of the
            // drop in this plan.
            plan.AddRange(Guard(DropTables, table.Sql, options));
            plan.Add(new(DropTables, "DROP TABLE " + table.Sql));

            Add(
                ChangeAction.Delete,
                "Table",
                Display(table.Schema, table.Name),
                null,
                CreateTable(table, true),
                plan,
                "In the database only: dropped with \"Drop objects not in the project\". Possible data loss.",
                options.DropObjectsNotInSource);
        }

        // Sequences are compared by their whole definition text, so any difference at all counts
        // as a change.
        Pair(source.Sequences, target.Sequences, s => (s.Schema, s.Name), (sequence, existing) =>
        {
            if (existing is null)
            {
                Add(
                    ChangeAction.Add,
                    "Sequence",
                    Display(sequence!.Schema, sequence.Name),
                    sequence.Definition,
                    null,
                    [new(Sequences, sequence.Definition)]);
            }
            else if (sequence is null)
            {
                Add(
                    ChangeAction.Delete,
                    "Sequence",
                    Display(existing.Schema, existing.Name),
                    null,
                    existing.Definition,
                    [new(DropSequences, "DROP SEQUENCE " + existing.Sql)],
                    "In the database only: dropped with \"Drop objects not in the project\".",
                    options.DropObjectsNotInSource);
            }
            else if (sequence.Definition != existing.Definition)
            {
                // A changed sequence is altered, not dropped, through the options that
                // AlterSequence cuts out of its definition.
                Add(
                    ChangeAction.Change,
                    "Sequence",
                    Display(sequence.Schema, sequence.Name),
                    sequence.Definition,
                    existing.Definition,
                    [new(Sequences, AlterSequence(sequence))]);
            }
        });

        // An index is identified by its schema, table and name together, so indexes with the same
        // name on different tables stay apart.
        Pair(source.Indexes, target.Indexes, i => (i.Schema, i.Table, i.Name), (index, existing) =>
        {
            string display = (index ?? existing)!.Name + " on " +
                Display((index ?? existing)!.Schema, (index ?? existing)!.Table);

            if (existing is null)
            {
                Add(
                    ChangeAction.Add,
                    "Index",
                    display,
                    index!.Definition,
                    null,
                    [new(Indexes, index.Definition)]);
            }
            else if (index is null)
            {
                // An index found only in the database is dropped here only if its table stays in
                // the project, because DROP TABLE removes it otherwise. Unlike most database-only
                // objects, this drop is included whatever DropObjectsNotInSource says.
                if (sourceTables.ContainsKey((existing.Schema, existing.Table)))
                {
                    Add(
                        ChangeAction.Delete,
                        "Index",
                        display,
                        null,
                        existing.Definition,
                        [new(DropIndexes, DropIndex(existing))]);
                }
            }
            else if (index.Definition != existing.Definition)
            {
                // An index can't be altered here, so the old one is dropped in phase 6 and the new
                // one created in phase 16, after the table changes.
                Add(
                    ChangeAction.Change,
                    "Index",
                    display,
                    index.Definition,
                    existing.Definition,
                    [new(DropIndexes, DropIndex(existing)), new(Indexes, index.Definition)]);
            }
        });

        Pair(source.Routines, target.Routines, r => (r.Schema, r.Name), (routine, existing) =>
        {
            // The kind also builds the drop statement, becoming DROP PROCEDURE or DROP FUNCTION
            // once upper-cased.
            string kind = (routine ?? existing)!.IsProcedure ? "Procedure" : "Function";
            string display = Display(
                routine?.Schema ?? existing!.Schema,
                routine?.Name ?? existing!.Name);

            if (existing is null)
            {
                Add(
                    ChangeAction.Add,
                    kind,
                    display,
                    routine!.Definition,
                    null,
                    [new(Routines, routine.Definition)]);
            }
            else if (routine is null)
            {
                Add(
                    ChangeAction.Delete,
                    kind,
                    display,
                    null,
                    existing.Definition,
                    [new(DropRoutines, "DROP " + kind.ToUpperInvariant() + " " + existing.Sql)],
                    "In the database only: dropped with \"Drop objects not in the project\".",
                    options.DropObjectsNotInSource);
            }
            else if (routine.Definition != existing.Definition)
            {
                // A changed routine is rewritten in place with CREATE OR ALTER instead of being
                // dropped and created again.
                Add(
                    ChangeAction.Change,
                    kind,
                    display,
                    routine.Definition,
                    existing.Definition,
                    [new(Routines, OrAlter(routine.Definition))]);
            }
        });

        Pair(source.Views, target.Views, v => (v.Schema, v.Name), (view, existing) =>
        {
            string display = Display(view?.Schema ?? existing!.Schema, view?.Name ?? existing!.Name);

            if (existing is null)
            {
                Add(
                    ChangeAction.Add,
                    "View",
                    display,
                    view!.Definition,
                    null,
                    [new(Views, view.Definition)]);
            }
            else if (view is null)
            {
                Add(
                    ChangeAction.Delete,
                    "View",
                    display,
                    null,
                    existing.Definition,
                    [new(DropViews, "DROP VIEW " + existing.Sql)],
                    "In the database only: dropped with \"Drop objects not in the project\".",
                    options.DropObjectsNotInSource);
            }
            else if (view.Definition != existing.Definition)
            {
                // Views, like routines, are rewritten in place when their text differs.
                Add(
                    ChangeAction.Change,
                    "View",
                    display,
                    view.Definition,
                    existing.Definition,
                    [new(Views, OrAlter(view.Definition))]);
            }
        });

        // Triggers, like indexes, are identified by schema, table and name.
        Pair(source.Triggers, target.Triggers, t => (t.Schema, t.Table, t.Name), (trigger, existing) =>
        {
            string display = (trigger ?? existing)!.Name + " on " +
                Display((trigger ?? existing)!.Schema, (trigger ?? existing)!.Table);

            if (existing is null)
            {
                Add(
                    ChangeAction.Add,
                    "Trigger",
                    display,
                    trigger!.Definition,
                    null,
                    [new(Triggers, trigger.Definition)]);
            }
            else if (trigger is null)
            {
                // This is the same rule as for indexes: the trigger of a table being dropped goes
                // with the table and gets no entry of its own.
                if (sourceTables.ContainsKey((existing.Schema, existing.Table)))
                {
                    Add(
                        ChangeAction.Delete,
                        "Trigger",
                        display,
                        null,
                        existing.Definition,
                        [new(DropTriggers, "DROP TRIGGER " + existing.Sql)]);
                }
            }
            else if (trigger.Definition != existing.Definition)
            {
                Add(
                    ChangeAction.Change,
                    "Trigger",
                    display,
                    trigger.Definition,
                    existing.Definition,
                    [new(Triggers, OrAlter(trigger.Definition))]);
            }
        });

        // The differences come in the order they were found, grouped by kind.
        return new SchemaComparison(differences);
    }

    /// <summary>
    /// Pairs two objects by its identity.
    /// </summary>
    private static void Pair<T, TKey>(
        IReadOnlyList<T> source,
        IReadOnlyList<T> target,
        Func<T, TKey> key,
        Action<T?, T?> each)
        where T : class
        where TKey : notnull
    {
        // Both dictionaries throw on duplicate keys, so each list must hold unique identities.
        var targets = target.ToDictionary(key);
        var sources = source.ToDictionary(key);

        // Source items are visited in their own order, each with its database match or null, and
        // database-only items come after. For example, source {A, B} and database {B, C} give the
        // calls (A, null), (B, B) and (null, C).
        foreach (T s in source)
        {
            each(s, targets.GetValueOrDefault(key(s)));
        }

        foreach (T t in target.Where(t => !sources.ContainsKey(key(t))))
        {
            each(null, t);
        }
    }

    /// <summary>
    /// What identifies a constraint: its name, or its type and definition for the system
    /// named ones, whose names change with every new database.
    /// </summary>
    private static string ConstraintKey(DbConstraint constraint)
        => constraint.SystemNamed ? constraint.Type + ":" + constraint.Definition : "name:" + constraint.Name;

    /// <summary>
    /// Plans the changes of a table that exists in both schemas. SQL Server has no way to
    /// change most of a table's pieces in place, so what is drawn is: constraints and
    /// indexes going down before the columns, the columns, and then constraints and
    /// indexes coming up once every piece by which a key or predicate can stand exists.
    /// </summary>
    private static (List<PlannedStatement> Statements, List<string> Notes) AlterTable(
        DbTable table,
        DbTable existing,
        PublishOptions options)
    {
        // These are the statements for this table only. Their phases let Compare's other plans
        // interleave with them.
        List<PlannedStatement> statements = [];
        List<string> notes = [];
        // This is set by any dropped column, any column that becomes computed, or any column whose
        // type changes, and it only adds the note at the end.
        bool loseData = false;

        // The source table's quoted name is used, which is the same schema and name as the
        // database's table.
        void Alter(int phase, string change)
            => statements.Add(new(phase, "ALTER TABLE " + table.Sql + " " + change));

        // Constraints are keyed with ConstraintKey, so system-named ones match by type and
        // definition instead of by their generated names.
        Dictionary<string, DbConstraint> sourceConstraints = ByKey(table.Constraints);
        Dictionary<string, DbConstraint> targetConstraints = ByKey(existing.Constraints);

        // Constraints that went, or changed, go down first: one can depend on a column or
        // on another constraint that must be dropped, altered or reference a table that is
        // going.
        foreach (DbConstraint constraint in existing.Constraints
            .Where(c => Differs(c, sourceConstraints)))
        {
            // Foreign keys go in phase 7 and other constraints in phase 8, both before column
            // changes in phase 13.
            statements.Add(
                new(
                    constraint.Type == 'f' ? DropForeignKeys : DropConstraints,
                    "ALTER TABLE " + table.Sql + " DROP CONSTRAINT " + constraint.Sql));
        }

        // Columns pair by name only, so a renamed column shows up as one column dropped and
        // another added. ToDictionary throws on duplicate column names.
        Dictionary<string, DbColumn> targetColumns = existing.Columns.ToDictionary(c => c.Name);
        Dictionary<string, DbColumn> sourceColumns = table.Columns.ToDictionary(c => c.Name);

        foreach (DbColumn column in
            existing.Columns.Where(c => !sourceColumns.ContainsKey(c.Name)))
        {
            loseData = true;

            // A row check is added for each dropped column, so dropping two columns gives two
            // checks.
            statements.AddRange(Guard(Tables, table.Sql, options));

            // Only an ordinary column with a named default has one to drop. For a computed column,
            // Default holds its expression instead.
            if (column.DefaultName is { } removedName && column.Generated.Length == 0)
            {
                // A column's default is a constraint of its own, which must go before
                // the column can.
                Alter(Tables, "DROP CONSTRAINT " + Quote(removedName));
            }

            Alter(Tables, "DROP COLUMN " + column.Sql);
        }

        // Columns are visited in the project's order, so added columns are appended in that order.
        foreach (DbColumn column in table.Columns)
        {
            if (!targetColumns.TryGetValue(column.Name, out DbColumn? was))
            {
                Alter(Tables, "ADD " + ColumnDefinition(column, true));

                continue;
            }

            // This branch runs when a column stops or starts being computed, or changes between
            // persisted and not. It also runs when both sides are computed but the expression or
            // type differs. For example, an ordinary column that becomes a persisted computed one
            // is dropped and added again.
            if (column.Generated != was.Generated ||
                (column.Generated.Length > 0 && (column.Default != was.Default || column.Type != was.Type)))
            {
                // A computed column's expression, a stored one, or what one made from it is:
                // SQL Server can't change any of those in place.
                if (was.Generated.Length == 0)
                {
                    // Only a column that held stored values loses data. One that was computed can
                    // be rebuilt from its expression.
                    loseData = true;

                    statements.AddRange(Guard(Tables, table.Sql, options));

                    if (was.DefaultName is { } wasDefault)
                    {
                        Alter(Tables, "DROP CONSTRAINT " + Quote(wasDefault));
                    }
                }

                // The drop and the add both go in phase 13, with the drop first.
                Alter(Tables, "DROP COLUMN " + was.Sql);
                Alter(Tables, "ADD " + ColumnDefinition(column, true));

                continue;
            }

            // Both sides are computed with the same expression and type here, so nothing is left
            // to compare.
            if (column.Generated.Length > 0)
            {
                continue;
            }

            // Only a note is written: no statement is planned for an identity change.
            if (column.Identity != was.Identity)
            {
                notes.Add(column.Name + "'s identity can't be changed in place: the table must be made again.");
            }

            bool typeChanged = column.Type != was.Type;

            // A default counts as changed if its text differs, or if the project gives it an
            // explicit name that differs from the database's. For example, an explicit DF_A
            // against DF_B is a change even with the same expression. Names that are
            // system-generated are ignored.
            bool defaultChanged = column.Default != was.Default ||
                (!column.DefaultSystemNamed && column.DefaultName != null && column.DefaultName != was.DefaultName);

            // The old default is dropped for a type change too, even when its text stays the same,
            // which is why the default is added again further down.
            if (was.DefaultName is { } oldName && (defaultChanged || typeChanged))
            {
                // A default's type must be the column's, so the old one must go before the
                // type does too.
                Alter(Tables, "DROP CONSTRAINT " + Quote(oldName));
            }

            if (typeChanged)
            {
                loseData = true;

                statements.AddRange(Guard(Tables, table.Sql, options));
            }

            // ALTER COLUMN restates the type and nullability in full, so it is issued when either
            // one changes.
            if (typeChanged || column.NotNull != was.NotNull)
            {
                Alter(
                    Tables,
                    $"ALTER COLUMN {column.Sql} {column.Type} {(column.NotNull ? "NOT NULL" : "NULL")}");
            }

            string? defaultSql = column.Default;

            // The && binds tighter than the ||, so this reads as defaultChanged or (typeChanged
            // and there was a named default). It brings back a default dropped only because of the
            // type change. If the column has no default, nothing is added.
            if (defaultSql is not null && (defaultChanged || typeChanged && was.DefaultName is not null))
            {
                // A system-named default is added without CONSTRAINT, so SQL Server gives it a
                // name again.
                Alter(
                    Tables,
                    $"ADD {(column.DefaultSystemNamed || column.DefaultName is null ? "" : "CONSTRAINT " + Quote(column.DefaultName) + " ")}DEFAULT {defaultSql} FOR {column.Sql}");
            }
        }

        // And a constraint that was made, or comes back different, once every piece by
        // which it can be evaluated exists: a key's columns, a foreign key's other table,
        // a check's function.
        foreach (DbConstraint constraint in
            table.Constraints.Where(c => Differs(c, targetConstraints)))
        {
            // Foreign keys go in phase 15, after phase 14's keys and checks, since a foreign key
            // needs the key it references.
            statements.Add(
                new(
                    constraint.Type == 'f' ? ForeignKeys : Constraints,
                    AddConstraint(table, constraint)));
        }

        if (loseData)
        {
            // The data-loss note goes first, ahead of any identity notes.
            notes.Insert(0, "Possible data loss: a column is dropped or changes type.");
        }

        return (statements, notes);
    }

    /// <summary>
    /// Stops the execution when the table has rows, if the options block on possible
    /// data loss.
    /// </summary>
    private static IEnumerable<PlannedStatement> Guard(
        int phase,
        string table,
        PublishOptions options)
    {
        // This is an iterator: with the option off it yields nothing, and AddRange adds no
        // statement.
        if (!options.BlockOnPossibleDataLoss)
        {
            yield break;
        }

        // Apostrophes are doubled because the message is placed inside an N'...' literal. The
        // quoted table name becomes part of the message.
        string message = ("Rows were detected in " + table +
            ". The schema update is terminating because data loss might occur.").Replace("'", "''");

        // THROW with user error number 50000 and state 1 stops the batch if the table has at least
        // one row. TOP (1) makes this only an existence test.
        yield return new(
            phase,
            $"IF EXISTS (SELECT TOP (1) 1 FROM {table}) THROW 50000, N'{message}', 1");
    }

    /// <summary>
    /// A table's <c>CREATE</c> statement, ending at its last constraint. Foreign key
    /// constraints come after all the tables exist.
    /// </summary>
    internal static string CreateTable(DbTable table, bool withForeignKeys)
    {
        // Columns come first and constraints after, each on its own line indented four spaces.
        // With withForeignKeys false, constraints of type f are left out. For example, two columns
        // and one foreign key give two lines inside the parentheses.
        IEnumerable<string> pieces =
            (from c in table.Columns select "    " + ColumnDefinition(c, true))
        .Concat(
            from c in table.Constraints
            where withForeignKeys || c.Type != 'f'
            select "    " + ConstraintDefinition(c));

        // The pieces are joined with a comma and a newline, so the last piece carries no trailing
        // comma.
        return $"CREATE TABLE {table.Sql} (\n{string.Join(",\n", pieces)}\n)";
    }

    /// <summary>
    /// A column's definition in a <c>CREATE</c> or <c>ADD</c>.
    /// </summary>
    internal static string ColumnDefinition(DbColumn column, bool withDefault)
    {
        // A computed column is written as its name AS its expression, and only Generated "p" adds
        // PERSISTED. No type, identity or nullability is written for it.
        if (column.Generated.Length > 0)
        {
            return column.Sql + " AS " + column.Default +
                (column.Generated == "p" ? " PERSISTED" : "");
        }

        StringBuilder sql = new(column.Sql + " " + column.Type);

        if (column.Identity.Length > 0)
        {
            // The stored seed and increment get a space after each comma, so "1,1" becomes
            // IDENTITY (1, 1).
            sql.Append(" IDENTITY (" + column.Identity.Replace(",", ", ", StringComparison.Ordinal) + ")");
        }

        sql.Append(column.NotNull ? " NOT NULL" : " NULL");

        if (withDefault && column.Default is { } def)
        {
            // A default that is system-named, or has no name, is written without CONSTRAINT, and
            // SQL Server names it.
            sql.Append(
                (column.DefaultSystemNamed || column.DefaultName is null
                    ? ""
                    : " CONSTRAINT " + Quote(column.DefaultName)) +
                " DEFAULT " + def);
        }

        return sql.ToString();
    }

    /// <summary>
    /// A constraint's definition in a <c>CREATE</c>, without the <c>ADD</c> a table that
    /// exists asks for.
    /// </summary>
    internal static string ConstraintDefinition(DbConstraint constraint)
        => constraint.SystemNamed
            ? constraint.Definition
            : "CONSTRAINT " + constraint.Sql + " " + constraint.Definition;

    /// <summary>
    /// This is used both for new tables' foreign keys and for constraints added to existing tables.
    /// </summary>
    internal static string AddConstraint(DbTable table, DbConstraint constraint)
        => "ALTER TABLE " + table.Sql + " ADD " + ConstraintDefinition(constraint);

    /// <summary>
    /// This gives DROP INDEX [index] ON [schema].[table], using the database side's names.
    /// </summary>
    private static string DropIndex(DbIndex index)
        => $"DROP INDEX {index.Sql} ON {Quote(index.Schema)}.{Quote(index.Table)}";

    private static string AlterSequence(DbSequence sequence)
    {
        // The options from INCREMENT BY on are what an ALTER SEQUENCE takes.
        int increment = sequence.Definition.IndexOf(" INCREMENT BY ", StringComparison.Ordinal);

        return increment >= 0
            ? "ALTER SEQUENCE " + sequence.Sql + sequence.Definition[increment..]
            : sequence.Definition;
    }

    /// <summary>
    /// The same object's <c>CREATE OR ALTER</c> definition, for objects that keep their
    /// permissions.
    /// </summary>
    internal static string OrAlter(string definition)
    {
        // Comments are filtered out so that one before CREATE is not taken as the first token. The
        // token offsets still index the original text, so the comment stays in the result.
        List<SqlToken> tokens = SqlLexer.Tokenize(definition, DatabasePlatform.SqlServer)
            .Where(t => t.Kind != SqlTokenKind.Comment)
            .ToList();

        // " OR ALTER" is inserted right after the CREATE token unless CREATE OR ALTER is already
        // there. For example, "CREATE VIEW v AS ..." becomes "CREATE OR ALTER VIEW v AS ...". Text
        // that doesn't start with CREATE comes back unchanged.
        return tokens.Count >= 2 && tokens[0].Is("CREATE") && (!tokens[1].Is("OR") || tokens.Count <= 2 || !tokens[2].Is("ALTER"))
            ? definition[..tokens[0].End] + " OR ALTER" + definition[tokens[0].End..]
            : definition;
    }

    /// <summary>
    /// The name is unquoted and only used for display, never in SQL.
    /// </summary>
    private static string Display(string schema, string name) => schema + "." + name;

    /// <summary>
    /// A closing bracket is doubled inside the brackets, so a]b becomes [a]]b].
    /// </summary>
    internal static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Constraints that share a key are reduced to the first one, so duplicates don't throw.
    /// </summary>
    private static Dictionary<string, DbConstraint> ByKey(IEnumerable<DbConstraint> constraints)
        => constraints.GroupBy(ConstraintKey).ToDictionary(g => g.Key, g => g.First());

    /// <summary>
    /// A constraint differs if the other side has none with its key, or if that one's definition or
    /// type differs.
    /// </summary>
    private static bool Differs(DbConstraint constraint, Dictionary<string, DbConstraint> others)
        => !others.TryGetValue(ConstraintKey(constraint), out DbConstraint? other) ||
            other.Definition != constraint.Definition ||
            other.Type != constraint.Type;
}
