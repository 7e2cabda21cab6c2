using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using TordaTia.Sdk;

[assembly: AvaloniaTestApplication(typeof(TordaTia.Plugin.Ai.Tests.TestApp))]

namespace TordaTia.Plugin.Ai.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A host service that answers every call with nothing (null, a finished task, another such service for an
/// Sdk interface), except the members <see cref="Answers"/> names.</summary>
public class Host : DispatchProxy
{
    public Dictionary<string, Func<object?[]?, object?>> Answers { get; } = [];

    public static T Create<T>(Dictionary<string, Func<object?[]?, object?>>? answers = null) where T : class
    {
        var proxy = DispatchProxy.Create<T, Host>();
        foreach (var (name, answer) in answers ?? [])
            ((Host)(object)proxy).Answers[name] = answer;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var name = method!.Name.StartsWith("get_", StringComparison.Ordinal) ? method.Name[4..] : method.Name;
        if (Answers.TryGetValue(name, out var answer))
            return answer(args);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }
        if (type.IsInterface && type.Namespace == "TordaTia.Sdk")
            return typeof(Host).GetMethod(nameof(Create))!.MakeGenericMethod(type).Invoke(null, [null]);
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
