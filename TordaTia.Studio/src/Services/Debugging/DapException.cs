using System;

namespace TordaTia.Studio.Services.Debugging;
/// <summary>A protocol-level failure of a request, with the request's command attached.</summary>
internal sealed class DapException(string command, string message) : Exception(message) { public string Command { get; } = command; }
