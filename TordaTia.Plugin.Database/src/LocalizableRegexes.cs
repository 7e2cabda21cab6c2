/*
 * Groups the regex patterns used to trim and classify SQL DDL, Oracle error text and identifiers.
 */
using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Regex-backed provider/plugin text matching kept together.
/// </summary>
internal static partial class LocalizableRegexes
{
    /// <summary>
    /// Not anchored, so it matches an ENGINE=value token anywhere along with its leading
    /// whitespace.
    /// </summary>
    [GeneratedRegex(@"\s*ENGINE=\S+")]
    internal static partial Regex TrailingEnginePattern();

    /// <summary>
    /// "FULLTEXT KEY idx (a)" matches, but "PRIMARY KEY (a)" does not, because the match must begin
    /// the string.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:FULLTEXT|SPATIAL)\s+)?(?:KEY|INDEX)\s+")]
    internal static partial Regex EmbeddedIndexDdlPattern();

    [GeneratedRegex(@"^ORA-\d+:\s*")]
    internal static partial Regex OracleErrorPrefixPattern();

    /// <summary>
    /// Anchored to the end, so only a final ALTER TRIGGER name ENABLE matches.
    /// </summary>
    [GeneratedRegex(@"\s*ALTER TRIGGER\s+\S+\s+ENABLE\s*$", RegexOptions.IgnoreCase)]
    internal static partial Regex TrailingTriggerEnablePattern();

    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_$#]*$")]
    internal static partial Regex SqlIdentifierPattern();

    /// <summary>
    /// Unlike the previous pattern, lowercase fails: "Emp_1" is rejected.
    /// </summary>
    [GeneratedRegex(@"^[A-Z][A-Z0-9_$#]*$")]
    internal static partial Regex UpperOracleIdentifierPattern();

    [GeneratedRegex(@"^\s*CREATE\s+(?:OR\s+REPLACE\s+)?(?:(?:NON)?EDITIONABLE\s+)?(?:PACKAGE|TYPE)\s+BODY\b", RegexOptions.IgnoreCase)]
    internal static partial Regex UnsupportedOracleObjectPattern();

    /// <summary>
    /// Allows a leading underscore but rejects $ and #.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*$")]
    internal static partial Regex SimpleIdentifierPattern();

    [GeneratedRegex(@"^\s*CREATE\s+VIRTUAL\s+TABLE\b", RegexOptions.IgnoreCase)]
    internal static partial Regex CreateVirtualTablePattern();
}
