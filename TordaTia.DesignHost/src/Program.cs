/*
 * Runs a line-based JSON loop over standard input and output. Each non-empty line is parsed as a
 * request, passed by its kind to a WinForms or WPF drawing routine, and answered with one JSON
 * line. A failure, including an empty or unknown request, becomes an error response and does not
 * stop the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace TordaTia.DesignHost;

internal static class Program
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase, and unset
    /// response fields are left out of the output.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// WinForms and WPF objects need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        using var reader = new StreamReader(Console.OpenStandardInput());
        // AutoFlush sends each response line at once, so the caller is not left waiting on a
        // buffer.
        using var writer = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };

        // The loop ends when standard input closes.
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0) continue;

            Response response;

            try
            {
                var request = JsonSerializer.Deserialize<Request>(line, Json)
                    ?? throw new InvalidOperationException("The request is empty.");

                response = request.Kind switch
                {
                    "winforms" => WinFormsDrawing.Draw(request),
                    "wpf" => WpfDrawing.Draw(request),
                    _ => throw new InvalidOperationException($"There's no {request.Kind} drawing here.")
                };
            }
            catch (Exception exception)
            {
                // Uses the inner exception's message when one is set, so a wrapped failure reports
                // its cause.
                response = new Response { Error = exception.InnerException?.Message ?? exception.Message };
            }

            writer.WriteLine(JsonSerializer.Serialize(response, Json));
        }
    }
}

internal sealed record Request(string Kind, double Width, double Height)
{
    public Node? Root { get; init; }
    public string? Xaml { get; init; }
    public Dictionary<string, string>? Names { get; init; }
}

internal sealed record Node(string Id, string Type, double X, double Y, double Width, double Height)
{
    /// <summary>
    /// If these are absent from the JSON, they stay empty rather than null.
    /// </summary>
    public Dictionary<string, Value> Properties { get; init; } = new();
    public List<Node> Children { get; init; } = new();
}

internal sealed record Value(string Kind)
{
    public string? Text { get; init; }
    public double[]? Numbers { get; init; }
    public bool? Flag { get; init; }
}

internal sealed record Response
{
    public string? Png { get; init; }
    public Dictionary<string, double[]>? Bounds { get; init; }
    public string? Error { get; init; }
}
