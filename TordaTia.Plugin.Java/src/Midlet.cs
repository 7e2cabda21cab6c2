namespace TordaTia.Plugin.Java;

/// A MIDlet named by a suite's descriptor: its name, and the class the launcher instantiates.
internal sealed record Midlet(string Name, string ClassName);
