// Stand-in for the vendor's connector hub, at the paths the module's include config names
// (Alteza.Dam.Api.Endpoints.*). The configuration endpoint is the subscription (licence) check:
// it always refuses. The asset tracker and logging endpoints record what they receive in the output.
// Start: dotnet run --project stubs/ConnectorHub --urls http://127.0.0.1:5080
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
string[] methods = { "Get", "Post", "Put", "Delete", "DeleteVersion" };

app.MapGet("/api/configuration", () => Results.StatusCode(StatusCodes.Status401Unauthorized));
app.MapGet("/api/configuration/ValidateOAuth2", () => Results.StatusCode(StatusCodes.Status401Unauthorized));

app.MapPost("/api/assettracker/SubmitQueue", async (HttpRequest request) =>
{
    using var queue = await JsonDocument.ParseAsync(request.Body);
    foreach (var entry in queue.RootElement.EnumerateArray())
    {
        Console.WriteLine($"asset tracker: {methods[entry.GetProperty("Method").GetInt32()]} item {Text(entry, "ItemId")} '{Text(entry, "ItemName")}' {Text(entry, "ItemPath")} version {Text(entry, "VersionId")}");
        if (entry.TryGetProperty("Fields", out var fields) && fields.ValueKind == JsonValueKind.Array)
        {
            foreach (var field in fields.EnumerateArray())
            {
                var assets = field.GetProperty("Value").TryGetProperty("assets", out var list) ? list.EnumerateArray().Select(a => Text(a, "id")) : [];
                Console.WriteLine($"  field {Text(field, "FieldId")} '{Text(field, "FieldName")}': {string.Join(", ", assets)}");
            }
        }
    }

    return Results.Ok();
});

app.MapPost("/api/logging", async (HttpRequest request) =>
{
    using var log = await JsonDocument.ParseAsync(request.Body);
    var entry = log.RootElement;
    Console.WriteLine($"log: {Text(entry, "Date")} {Text(entry, "ExceptionType")} from {Text(entry, "Source")}: {Text(entry, "Message")}");
    return Results.Ok();
});

app.Run();

static string Text(JsonElement element, string name) =>
    element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : "";
