namespace TordaTia.Studio.Services;

/// <summary>Where the markup scanner stands: what the characters it reads belong to.</summary>
internal enum MarkupContext
{
    /// <summary>Element content, where a '&lt;' opens a tag.</summary>
    Text,
    /// <summary>Inside a start tag, after its name.</summary>
    StartTag,
    /// <summary>Inside a close tag.</summary>
    EndTag,
    /// <summary>Inside a quoted attribute value.</summary>
    AttributeValue,
    /// <summary>Inside <c>&lt;!-- --&gt;</c>.</summary>
    Comment,
    /// <summary>Inside <c>&lt;![CDATA[ ]]&gt;</c>.</summary>
    CData,
    /// <summary>Inside a <c>&lt;!DOCTYPE&gt;</c> or other declaration.</summary>
    Declaration,
    /// <summary>Inside a <c>&lt;? ?&gt;</c> processing instruction.</summary>
    Instruction,
    /// <summary>The content of an HTML script or style element, which only its own close tag ends.</summary>
    RawText,
}
