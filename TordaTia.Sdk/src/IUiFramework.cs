using System.Collections.Generic;

namespace TordaTia.Sdk;

/// <summary>
/// One markup language for interfaces, and how a designer works with it — find a design's file, read its
/// elements, name a handler, change the design. Most members default to "not supported", so a framework adds
/// the capabilities it has.
/// </summary>
public interface IUiFramework
{
    /// <summary>A short, stable id for the framework.</summary>
    string Id { get; }

    /// <summary>The framework's name for people.</summary>
    string DisplayName { get; }

    /// <summary>The design file a path holds, or <see langword="null"/>.</summary>
    string? FindDesignFile(string path);

    /// <summary>The open design parsed.</summary>
    DesignDocument Parse(string designFile, string text);

    /// <summary><see langword="true"/> when the framework can change a design's text; false by default.</summary>
    bool CanEdit => false;

    /// <summary>The items the designer's toolbox offers for this framework; none by default.</summary>
    IReadOnlyList<DesignToolboxItem> Toolbox => [];

    /// <summary><see langword="true"/> when the framework changes what a <em>code</em> file says too. False (the default) and a framework edits only its design's text.</summary>
    bool EditsCode => false;

    /// <summary>The code file belonging to a design file, or <see langword="null"/>.</summary>
    string? FindCodeFile(string designFile) => null;

    /// <summary>The open design's text with <paramref name="edits"/> applied.</summary>
    string Apply(string designFile, string text, IReadOnlyList<DesignEdit> edits)
        => throw new DesignEditException("This framework's designs can't be changed yet.");

    /// <summary>The open design's text plus its code file's, with <paramref name="edits"/> applied to both.</summary>
    DesignTexts ApplyWithCode(string designFile, string designText, string codeText, IReadOnlyList<DesignEdit> edits)
        => new DesignTexts(Apply(designFile, designText, edits), codeText);

    /// <summary>The live design a designer's tools work on; none by default.</summary>
    ILiveDesign? Live => null;

    /// <summary>The designer's native renderer; none by default.</summary>
    IDesignRenderer? Renderer => null;

    /// <summary>The events on offer for an element.</summary>
    IReadOnlyList<DesignEventInfo> Events(DesignElement element) => [];

    /// <summary>The handlers wired up in a design — <paramref name="designText"/>'s, <paramref name="codeText"/> being its code file's.</summary>
    IReadOnlyList<DesignHandler> Handlers(string designFile, string designText, string codeText) => [];

    /// <summary>Wires a handler into the open design and its code, and tells where the method landed.</summary>
    DesignHandlerChange SetHandler(string designFile, string designText, string codeText, string elementId, string eventName, string method)
        => throw new DesignEditException("This framework's events can't be handled yet.");

    /// <summary>The name a handler on an element should take. Derived from the element's id, or from the type's short name: <c>saveButton</c>'s Click handler is <c>saveButton_Click</c>.</summary>
    string HandlerName(DesignElement element, string eventName)
    {
        var id = element.Id.StartsWith('#')
            ? element.Type.Split(':')[^1].Split('.')[^1] // no id yet: the type's short name stands in
            : element.Id;
        // The event name goes in as given, with no checks or changes. "Click" on "saveButton"
        // gives "saveButton_Click".
        return $"{id}_{eventName}";
    }

    /// <summary>A name stem for a new element of a type — the type's short name with its first letter lowered.</summary>
    string NameStem(string designFile, string type)
    {
        // Only the first character of the last dotted segment is lowered.
        // "Avalonia.Controls.TextBox" gives "textBox", and "URLBox" gives "uRLBox". An empty type,
        // or one ending in '.', leaves an empty segment, and [0] then throws
        // IndexOutOfRangeException.
        var stem = char.ToLowerInvariant(type.Split('.')[^1][0]) + type.Split('.')[^1][1..];
        return stem;
    }
}
