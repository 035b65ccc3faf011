// A stand-in for the LanviMex server, not the real service, written from the client's calls
// (LanviMex.Core/src/Server: LanviMexClient, LanviMexApiShapes, BrowserSignIn, ServerDestination).
// Seed data comes from seed.json beside it, the rest lives in memory, uploads in a folder.
//   dotnet run --project stubs/LanviMexServer [-- --urls http://127.0.0.1:4100 --seed FILE --uploads FOLDER]
// Every organisation is unpaid (read-only) unless a test's own code calls ServerState.GrantSeats.
// A reviewer's decision: POST /api/orgs/{o}/issues/{id}/review
//   {"decision":"approved"|"changes_requested","comment":"…","sheetComments":[{"sheetNumber":"…","comment":"…"}]}
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanviMex.StubServer;

/// <summary>Starts the stand-in from the command line, or in-process from a test.</summary>
public sealed class StubServer : IAsyncDisposable
{
    public const string DefaultUrl = "http://127.0.0.1:4100";

    StubServer(WebApplication app) => App = app;

    public WebApplication App { get; }
    /// <summary>The address listened on, with the real port when started on port 0.</summary>
    public string Url => App.Urls.First();
    public ServerState State => App.Services.GetRequiredService<ServerState>();

    public static Task Main(string[] args) => Build(args).RunAsync();

    public static async Task<StubServer> StartAsync(string url = "http://127.0.0.1:0", string? seedPath = null, string? uploadFolder = null)
    {
        var app = Build(["--urls", url], seedPath, uploadFolder);
        await app.StartAsync();
        return new StubServer(app);
    }

    public void GrantSeats(string organisationId) => State.GrantSeats(organisationId);
    public Task StopAsync() => App.StopAsync();
    public async ValueTask DisposeAsync() { await App.StopAsync(); await App.DisposeAsync(); }

    /// <summary>Listens on DefaultUrl without --urls; uploads go to a temp folder of its own, removed on stop, unless named.</summary>
    public static WebApplication Build(string[] args, string? seedPath = null, string? uploadFolder = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args, ApplicationName = typeof(StubServer).Assembly.GetName().Name, ContentRootPath = AppContext.BaseDirectory
        });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        var uploads = uploadFolder ?? builder.Configuration["uploads"];
        var st = new ServerState(seedPath ?? builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"),
            uploads ?? Path.Combine(Path.GetTempPath(), "LanviMexServer", Guid.NewGuid().ToString("N")));
        builder.Services.AddSingleton(st);
        var app = builder.Build();
        if (uploads == null) app.Lifetime.ApplicationStopped.Register(() => { try { Directory.Delete(st.UploadFolder, true); } catch (Exception) { } });

        app.Use(async (c, next) =>
        {
            try { await next(c); }
            catch (ApiError e) { await Error(c, e.Status, e.Code, e.Message); }
            catch (JsonException) { await Error(c, 400, "invalid_json", "The request body is not valid JSON."); }
            catch (Exception e) when (!c.Response.HasStarted) { await Error(c, 500, "server_error", e.Message); }
        });

        // The address the client called, so upload, register and review addresses start with its ServerUrl.
        static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}{r.PathBase}";
        SeedUser U(HttpContext c) => st.UserFor(c.Request.Headers.Authorization);
        static IResult Html(string? page) => Results.Content(page ?? "<!doctype html><title>Not found</title><p>No such issue.</p>", "text/html; charset=utf-8", null, page == null ? 404 : 200);

        app.MapGet("/addin/authorize", (HttpRequest r) => Results.Redirect(st.Authorize(r.Query["redirect_uri"], r.Query["state"], r.Query["code_challenge"], r.Query["code_challenge_method"])));
        app.MapPost("/api/addin/token", async (HttpRequest r) => st.Token(await Body(r)));
        app.MapGet("/api/me", (HttpContext c) => st.Me(U(c)));
        app.MapGet("/register/{o}/{id}", (string o, string id) => Html(st.Page(o, id)));
        app.MapGet("/review/{o}/{id}", (string o, string id) => Html(st.Page(o, id)));

        var org = app.MapGroup("/api/orgs/{o}");
        org.MapGet("/projects", (HttpContext c, string o) => st.Projects(U(c), o));
        org.MapGet("/settings", (HttpContext c, string o) => st.Settings(U(c), o));
        org.MapGet("/contacts", (HttpContext c, string o) => st.Contacts(U(c), o));
        org.MapGet("/projects/{p}/distribution-lists", (HttpContext c, string o, string p) => st.Lists(U(c), o, p));
        org.MapGet("/projects/{p}/issue-profiles", (HttpContext c, string o, string p) => st.Profiles(U(c), o, p));
        org.MapPost("/projects/{p}/issue-profiles", async (HttpContext c, string o, string p) => st.SaveProfile(U(c), o, p, null, await Body(c.Request)));
        org.MapPut("/projects/{p}/issue-profiles/{id}", async (HttpContext c, string o, string p, string id) => st.SaveProfile(U(c), o, p, id, await Body(c.Request)));
        org.MapDelete("/projects/{p}/issue-profiles/{id}", (HttpContext c, string o, string p, string id) => { st.DeleteProfile(U(c), o, p, id); return Results.NoContent(); });
        org.MapPost("/projects/{p}/issues", async (HttpContext c, string o, string p) => st.StartIssue(U(c), o, p, await Body(c.Request), Base(c.Request)));
        org.MapGet("/projects/{p}/issues", (HttpContext c, string o, string p) => st.ProjectIssues(U(c), o, p));
        org.MapGet("/projects/{p}/issued-sheets", (HttpContext c, string o, string p) => st.IssuedSheets(U(c), o, p));
        org.MapPut("/issues/{id}/files/{sub:int}/{n:int}", (HttpContext c, string o, string id, int sub, int n) => st.Upload(U(c), o, id, sub, n, c.Request.Body));
        org.MapPost("/issues/{id}/complete", async (HttpContext c, string o, string id) => st.Complete(U(c), o, id, await Body(c.Request), Base(c.Request)));
        org.MapGet("/issues/by-client/{clientIssueId}", (HttpContext c, string o, string clientIssueId) => st.ByClient(U(c), o, clientIssueId, Base(c.Request)));
        org.MapPost("/issues/{id}/review", async (HttpContext c, string o, string id) => st.Decide(U(c), o, id, await Body(c.Request)));
        return app;
    }

    static Task Error(HttpContext c, int status, string code, string message)
    {
        c.Response.StatusCode = status;
        return c.Response.WriteAsJsonAsync(new { error = new { code, message } });
    }

    static async Task<JsonNode?> Body(HttpRequest r)
    {
        var text = await new StreamReader(r.Body).ReadToEndAsync();
        return text.Trim().Length == 0 ? null : JsonNode.Parse(text);
    }
}
