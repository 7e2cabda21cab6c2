/*
 * Groups abilities, an optional time span, a chat-only flag and a command-asking flag into one
 * immutable value.
 */
using System;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// Asking before commands stays on unless a caller passes false.
/// </summary>
internal sealed record AgentUnlock(AgentAbilities Abilities, TimeSpan? Length, bool ChatOnly, bool AskBeforeCommands = true);
