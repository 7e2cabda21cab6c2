using System;

namespace TordaTia.Sdk;

/// <summary>
///     Thrown when a visual editorial edit (RR.0002 §15.9–§15.10) can't be applied — the code-behind has no matching
///     <c>InitializeComponent()</c>, the same <c>Design.Element</c> is declared more than once, or another change's lease is
///     open (RR.0002 §15.9, §18.3, §19 item 29) — the estate surface shows the message on the status line.
/// </summary>
/// <param name="message">Why the edit can't be applied (RR.0002 §15.9, §18.3, §19 item 29).</param>
public sealed class DesignEditException(string message) : Exception(message);
