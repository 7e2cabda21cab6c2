namespace TordaTia.Sdk;

/// <summary>Which markup a document is written in, for completing the tag you're typing.</summary>
public enum TagCompletion
{
    /// <summary>Don't complete tags.</summary>
    None,
    /// <summary>XML, so a closing tag is the opening name with a slash before it.</summary>
    Xml,
    /// <summary>HTML, where a short list of elements close themselves and take no closing tag.</summary>
    Html
}
