#!/usr/bin/env dotnet
#:property PublishAot=false
// Stand-in for llama.cpp's server (llama-server), which Debian does not package. It takes the same
// arguments (-m model --host host --port port; others are accepted and ignored) and answers
// GET /health and POST /completion. The completion is built from the prompt's own text: its first
// line is the title and organization, the first allowed type named in the text is the type, else
// Unknown. It runs no model.
using System.Net;
using System.Text.Json;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var model = Option("-m") ?? Option("--model");
if (model is null || !File.Exists(model))
{
    Console.Error.WriteLine($"error: failed to load model '{model}'");
    return 1;
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://{Option("--host") ?? "127.0.0.1"}:{Option("--port") ?? "8080"}/");
listener.Start();
Console.WriteLine($"stand-in llama-server listening, model {Path.GetFileName(model)}");
while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url!.AbsolutePath;
    object answer;
    if (path == "/health")
        answer = new { status = "ok" };
    else if (path == "/completion" && context.Request.HttpMethod == "POST")
    {
        using var body = JsonDocument.Parse(context.Request.InputStream);
        answer = new { content = Analyse(body.RootElement.GetProperty("prompt").GetString() ?? "") };
    }
    else
    {
        context.Response.StatusCode = 404;
        answer = new { error = "not found" };
    }

    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer));
    context.Response.Close();
}

static string Analyse(string prompt)
{
    const string TypesLabel = "Allowed document_type values:", TextLabel = "Document text:\n";
    var typesLine = prompt.Split('\n').FirstOrDefault(line => line.StartsWith(TypesLabel)) ?? "";
    var types = typesLine[Math.Min(typesLine.Length, TypesLabel.Length)..].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    var textStart = prompt.IndexOf(TextLabel, StringComparison.Ordinal);
    var text = textStart < 0 ? prompt : prompt[(textStart + TextLabel.Length)..];
    var firstLine = text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? "";
    var type = types.FirstOrDefault(name => name != "Unknown" && text.Contains(name, StringComparison.OrdinalIgnoreCase)) ?? "Unknown";
    return JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["document_type"] = type, ["title"] = firstLine, ["organization"] = firstLine, ["document_date"] = "", ["due_date"] = "",
        ["reference_number"] = "", ["total"] = null, ["currency"] = "", ["project"] = "", ["suggested_category"] = "",
        ["suggested_filename"] = "", ["reason"] = $"Stand-in answer: '{type}' is named in the text.", ["confidence"] = 0.5,
    });
}
