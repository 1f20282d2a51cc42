// Stand-in for the file service (serviceUri) that the program signs in to and moves files through:
// accounts from --accounts EMAIL:PASSWORD[,...], sessions in memory, files in the --files folder.
using System.Collections.Concurrent;

var app = WebApplication.CreateBuilder(args).Build();
var accounts = app.Configuration["accounts"]!.Split(',').Select(a => a.Split(':', 2)).ToDictionary(a => a[0], a => a[1]);
var folder = Path.GetFullPath(app.Configuration["files"]!);
var sessions = new ConcurrentDictionary<string, string>();
bool SignedIn(HttpRequest request) => request.Cookies.TryGetValue("session", out var id) && sessions.ContainsKey(id);

app.MapPost("/api/login", (Credentials credentials, HttpResponse response) =>
{
	if (credentials.email is null || !accounts.TryGetValue(credentials.email, out var password) || password != credentials.password)
	{
		return Results.Json(new { status = "error" });
	}
	var id = Guid.NewGuid().ToString("N");
	sessions[id] = credentials.email;
	response.Cookies.Append("session", id);
	return Results.Json(new { status = "success" });
});

app.MapGet("/api/is-authenticated", (HttpRequest request) => Results.Json(new { status = SignedIn(request) ? "success" : "error" }));

app.MapGet("/files/{name}", (string name, HttpRequest request) =>
{
	var path = Path.Combine(folder, name);
	return !SignedIn(request) ? Results.Unauthorized() : File.Exists(path) ? Results.File(path, "application/octet-stream", name) : Results.NotFound();
});

app.MapPost("/files/{name}", async (string name, HttpRequest request) =>
{
	if (!SignedIn(request))
	{
		return Results.Unauthorized();
	}
	var form = await request.ReadFormAsync();
	using (var file = File.Create(Path.Combine(folder, name)))
	{
		await form.Files.Single().CopyToAsync(file);
	}
	return Results.Json(new { status = "success", name });
});

app.Run();

record Credentials(string? email, string? password);
