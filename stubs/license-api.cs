#!/usr/bin/env dotnet
#:property PublishAot=false
// Stand-in for the vendor's licence server, which cannot be had here. It refuses every request
// (activation, account login and registration, trials, Pro requests) with HTTP 403 and a JSON
// body {"error": "..."}. Start it as `./stubs/license-api.cs [port]` (default 8099) and point a
// run at it with PAPERPILOT_LICENSE_API_URL=http://127.0.0.1:<port>.
using System.Net;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 8099;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"stand-in licence server refusing every request on 127.0.0.1:{port}");
while (true)
{
    var context = await listener.GetContextAsync();
    context.Response.StatusCode = 403;
    context.Response.ContentType = "application/json";
    var error = $"The stand-in licence server refuses {context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}.";
    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { error }));
    context.Response.Close();
}
