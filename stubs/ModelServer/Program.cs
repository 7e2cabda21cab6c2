// Starts the stand-in model services on 127.0.0.1 until its input closes or it is stopped: the OpenAI-compatible one
// on the port given (11435 by default), the Gemini API on the next.
using ModelServer;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 11435;
using var openAi = new FakeOpenAiServer(port);
using var gemini = new FakeGeminiServer(port + 1);
Console.WriteLine($"OpenAI-compatible stand-in: {openAi.Address} (register an agent of provider Other at this address)");
Console.WriteLine($"Gemini API stand-in: {gemini.Root} (start the IDE with GOOGLE_GEMINI_BASE_URL={gemini.Root})");
Console.WriteLine("Not a model: it reads the file a message ends with through the tools, then answers with it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
_ = Task.Run(() => { while (Console.ReadLine() is not null) { } stop.TrySetResult(); });
await stop.Task;
