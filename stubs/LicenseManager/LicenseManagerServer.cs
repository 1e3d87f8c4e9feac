/*
 * STAND-IN for the DALRIRIO License Manager server (see Program.cs). It answers the calls that
 * LicenseManagerClient makes, with the same JSON shapes, and refuses every one of them: validation
 * finds no license, requests are refused, no tax is calculated, checkout is not created and stays
 * unpaid, and no build is published. Only the status probe and the published settings answer
 * plainly, so the app sees a reachable manager that is not in maintenance. Each body is parsed as
 * the client sends it (a request code is decoded too); a body that lacks a field gets 400.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace DALRIRIO.LicenseManagerStandIn;

public sealed class LicenseManagerServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicenseManagerServer(int port)
    {
        // On Windows, http.sys lets a user without admin rights listen on "localhost" only.
        BaseUrl = $"http://{(OperatingSystem.IsWindows() ? "localhost" : "127.0.0.1")}:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            var request = context.Request;
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                text = await reader.ReadToEndAsync();
            (int Status, object Body) answer;
            try
            {
                answer = Answer(request.HttpMethod, request.Url?.AbsolutePath.TrimEnd('/') ?? "", text);
            }
            catch (Exception ex) when (ex is JsonException or FormatException)
            {
                answer = (400, new { ok = false, message = "Bad request: " + ex.Message });
            }
            var (status, body) = answer;
            Console.WriteLine($"{DateTime.Now:T} {request.HttpMethod} {request.Url?.AbsolutePath} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, JsonSerializerOptions.Web));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private static (int Status, object Body) Answer(string method, string path, string text)
    {
        var post = method == "POST";
        if (!post && path.EndsWith("/status"))
            return (200, new { maintenance = false });
        if (post && path.EndsWith("/licenses/validate"))
        {
            var body = Body(text);
            return (200, new { ok = false, message = $"No license or seat for {Field(body, "application")} is on record for computer {Field(body, "machineId")}." });
        }
        if (post && path.EndsWith("/requests"))
        {
            var code = Body(Encoding.UTF8.GetString(Convert.FromBase64String(Field(Body(text), "requestCode"))));
            return (200, new { ok = false, code = "refused", message = $"The {Field(code, "kind")} request for {Field(code, "application")} was refused. No license or trial is issued." });
        }
        if (post && path.EndsWith("/tax"))
            return (200, new { ok = false, message = $"Tax cannot be calculated for {Field(Body(text), "country")}: no payment is taken." });
        if (!post && path.EndsWith("/settings"))
            return (200, new { yearEnabled = true, perpetualEnabled = true, packEnabled = true });
        if (post && path.EndsWith("/checkout"))
        {
            var body = Body(text);
            return (200, new { ok = false, message = $"Checkout for {Field(body, "kind")} ({Field(body, "customerEmail")}) is not available. Nothing has been paid." });
        }
        if (!post && path.Contains("/checkout/"))
            return (200, new { ok = false, cancelled = false });
        return (404, new { ok = false, message = "Not found." });
    }

    private static JsonElement Body(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>A string field the call must carry.</summary>
    private static string Field(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text
            ? text
            : throw new FormatException($"\"{name}\" is missing.");

    public void Dispose() => _listener.Close();
}
