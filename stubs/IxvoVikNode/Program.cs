/*
 * Stand-in for the node program, which this source doesn't hold: it lets the update worker stop,
 * start and health-check an installed release. It reads its identity, data path and listen
 * address from the appsettings.json beside it and answers every request on that address with
 * them and its own assembly version.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;

var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))!;
var answer = JsonSerializer.SerializeToUtf8Bytes(new { identity = settings.Identity, dataPath = settings.DataPath, version = Assembly.GetEntryAssembly()!.GetName().Version!.ToString() });
using var listener = new HttpListener();
listener.Prefixes.Add(settings.Listen);
listener.Start();
while (true)
{
    var context = await listener.GetContextAsync();
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(answer);
    context.Response.Close();
}

internal sealed record Settings(string Identity, string DataPath, string Listen);
