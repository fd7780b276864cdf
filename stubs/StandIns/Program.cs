// Stand-ins for every server CloudPackManager talks to, in one ASP.NET Core program bound to
// 127.0.0.1: the connectivity check (GET /), the packs host (/packs/), the store web API
// (/store/cp/), Stripe billing (/billing/v1/), the SMTP mail server (port 2525, messages listed
// at /mail) and the host program "BH" on the named pipe BH2LMSERVER (controlled at /host/...).
// None of this is part of the product; see README.md beside this file.
//
// Options (argument, else environment variable, else default):
//   --urls / ASPNETCORE_URLS            http://127.0.0.1:5080
//   --work DIR / STANDINS_WORK          $TMPDIR/cpm-standins  (generated files, mail, host.log)
//   --data DIR / STANDINS_DATA          data/ beside the program
//   --smtp-port N / CPM_MAIL_PORT       2525
//   --cert PEM --key PEM / STANDINS_CERT, STANDINS_KEY   certificate for STARTTLS (none: no TLS)
//   --parent-pid N                      stop when process N has ended (the tests start it so)
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.StaticFiles;
using StandIns;

string Opt(string name, string env, string def)
{
    int i = Array.IndexOf(args, "--" + name);
    if (i >= 0 && i + 1 < args.Length) return args[i + 1];
    return Environment.GetEnvironmentVariable(env) is { Length: > 0 } v ? v : def;
}

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// JSON names exactly as the classes spell them (SKU, dl_count, ...), text unescaped where JSON allows.
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
string baseUrl = (builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0].TrimEnd('/');

string work = Path.GetFullPath(Opt("work", "STANDINS_WORK", Path.Combine(Path.GetTempPath(), "cpm-standins")));
string data = Path.GetFullPath(Opt("data", "STANDINS_DATA", Path.Combine(AppContext.BaseDirectory, "data")));
int smtpPort = int.Parse(Opt("smtp-port", "CPM_MAIL_PORT", "2525"));
string cert = Opt("cert", "STANDINS_CERT", null), key = Opt("key", "STANDINS_KEY", null);
Directory.CreateDirectory(work);

var packs = new Packs(data, work, baseUrl);
packs.Generate();
var store = new Store(data, packs);
var mail = new Mail(work);
var host = new BhHost(work);

var app = builder.Build();
var stop = app.Lifetime.ApplicationStopping;

// Every request with its answer's status goes to <work>/requests.log (password values hidden).
var requestLog = Path.Combine(work, "requests.log");
app.Use(async (ctx, next) =>
{
    await next();
    var query = System.Text.RegularExpressions.Regex.Replace(ctx.Request.QueryString.Value ?? "", "(password=)[^&]*", "$1***");
    lock (requestLog) File.AppendAllText(requestLog, $"{DateTime.Now:HH:mm:ss.fff} {ctx.Request.Method} {ctx.Request.Path}{query} -> {ctx.Response.StatusCode}\n");
});

app.MapGet("/", () => Results.Text("CloudPackManager stand-ins: /packs/ /store/cp/ /billing/v1/ /mail /host/log\n"));

// Packs host: files that follow the data are rewritten before being served; all else is static.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/packs", out var rest))
    {
        lock (packs) { packs.LoadRows(); packs.Refresh(rest.Value ?? ""); }
        ctx.Response.Headers.CacheControl = "no-cache";
    }
    await next();
});
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(packs.Root),
    RequestPath = "/packs",
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
    ContentTypeProvider = new FileExtensionContentTypeProvider { Mappings = { [".tsv"] = "text/tab-separated-values; charset=utf-8", [".rtf"] = "application/rtf" } },
});

store.Map(app);

app.MapGet("/mail", () => Results.Text(mail.List()));
app.MapGet("/mail/{name}", (string name) =>
{
    var f = Path.Combine(mail.Dir, Path.GetFileName(name));
    return File.Exists(f) ? Results.Text(File.ReadAllText(f), "message/rfc822") : Results.NotFound();
});

app.MapPost("/host/send", async (HttpRequest q) =>
{
    var line = (await new StreamReader(q.Body).ReadToEndAsync()).Trim('\r', '\n');
    if (line == "") return Results.BadRequest("empty message\n");
    return host.Send(line) ? Results.Text("sent\n") : Results.Text("no program connected\n", statusCode: 409);
});
app.MapGet("/host/log", () => { lock (host.Received) return Results.Text(string.Concat(host.Received.Select(m => m + "\n"))); });
app.MapGet("/host/state", () => Results.Json(host.State()));
app.MapGet("/host/stop-pongs", (bool on) => { host.Pongs = !on; return Results.Text($"pongs {(host.Pongs ? "on" : "off")}\n"); });
app.MapPost("/host/remove", (string sku) => host.Remove(sku) ? Results.Text("removed\n") : Results.NotFound($"{sku} not held\n"));

_ = mail.Start(smtpPort, cert, key, stop).ContinueWith(t => { if (t.IsFaulted) Console.Error.WriteLine("SMTP: " + t.Exception?.GetBaseException().Message); });
_ = Task.Run(() => host.Run(stop));

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"StandIns ready: http {baseUrl}, smtp 127.0.0.1:{smtpPort}{(cert != null ? " (STARTTLS)" : "")}, pipe BH2LMSERVER, work {work}"));
string parent = Opt("parent-pid", "STANDINS_PARENT_PID", null);
if (parent != null)
    _ = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try { System.Diagnostics.Process.GetProcessById(int.Parse(parent)); } catch (ArgumentException) { app.Lifetime.StopApplication(); }
            await Task.Delay(1000);
        }
    });
app.Run();
