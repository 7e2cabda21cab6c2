using Avalonia.Controls;
using System.Collections.Generic;

namespace TordaTia.Sdk;

/// <summary>
///     The live view handed to the app's own code when the designer renders it off-screen (RR.0002 §15.11, §19 item 29).
/// </summary>
/// <remarks>
///     This is the seam by which the Designer controls the target app's runtime: <see cref="Root" /> replaces what the app's
///     window would show — it is a control that renders the app's <c>Design.xml</c> (built by
///     <c>DesignMarkupBuilder</c>) for a markup-declared window, or an empty panel with only the
///     <c>Design.Element</c> children attached for a hand-written window the build reused as-is (RR.0002 §15.8, §19 item 29).
/// </remarks>
/// <param name="Root">
///     The control offered as the designed window's content — rendered off-screen instead of the real window (RR.0002 §19
///     item 29).
/// </param>
/// <param name="Elements">
///     The live control for each designed element, keyed by its <c>Design.Element</c>, so the rendering host can paint each
///     in its own frame for the §15.9 selection/highlight overlays (RR.0002 §15.9).
/// </param>
public sealed record DesignLiveView(Control Root, IReadOnlyDictionary<string, Control> Elements);
