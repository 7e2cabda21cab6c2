/*
 * Carries a registered agent with an optional key and a ForgetKey flag, which defaults to false.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

internal sealed record AgentRegistration(RegisteredAgent Agent, string? ApiKey, bool ForgetKey = false);
