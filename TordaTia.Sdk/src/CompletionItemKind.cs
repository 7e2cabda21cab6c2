/*
 * Values are fixed numbers with gaps at 4, 11, 13 and 16 to 18. Method and Function count on from
 * Text as 2 and 3.
 */
namespace TordaTia.Sdk;

public enum CompletionItemKind
{
    Text = 1,
    Method,
    Function,
    Field = 5,
    Variable,
    Class,
    Interface,
    Module,
    Property,
    Value = 12,
    Keyword = 14,
    Snippet,
    Folder = 19,
    EnumMember = 20,
    Constant = 21,
    Struct = 22,
}
