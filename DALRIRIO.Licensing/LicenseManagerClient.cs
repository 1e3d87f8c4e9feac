/*
 * Talks to the license manager over HTTP with JSON bodies. Every call is synchronous (callers run
 * it on a worker thread) and is written to LmCallLog with its URL and outcome. A call that gets no
 * answer at all (no connection, DNS failure, timeout) reads as unreachable, never as a refusal.
 * LicenseContacts picks the manager's address: the named environment's URL, unless the
 * DALRIRIO_LICENSE_MANAGER_URL environment variable points elsewhere (such as a local stand-in).
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALRIRIO.Licensing;

public static class LicenseContacts
{
    /// <summary>Environment variable that overrides the manager's address for every environment.</summary>
    public const string BaseUrlSetting = "DALRIRIO_LICENSE_MANAGER_URL";

    private static readonly Dictionary<string, string> Environments = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PROD"] = "https://license.vendor.example/api",
        ["TEST"] = "https://license-test.vendor.example/api"
    };

    public static string SelectedEnvironment { get; private set; } = "PROD";

    /// <summary>Unknown names are ignored.</summary>
    public static void SetEnvironment(string name)
    {
        if (Environments.ContainsKey(name?.Trim() ?? string.Empty))
            SelectedEnvironment = name!.Trim().ToUpperInvariant();
    }

    public static string LicenseManagerBaseUrl =>
        (Environment.GetEnvironmentVariable(BaseUrlSetting) is { Length: > 0 } url
            ? url
            : Environments[SelectedEnvironment]).TrimEnd('/');

    /// <summary>Kinds that are bought through checkout.</summary>
    public static bool IsPaidKind(LicenseKind kind) =>
        kind is LicenseKind.Year or LicenseKind.Perpetual or LicenseKind.SingleComputerTenPack;

    /// <summary>True when current is a lower version than published; "1.2" equals "1.2.0".</summary>
    public static bool IsOlderVersion(string current, string published) =>
        Version.TryParse(current, out var c) && Version.TryParse(published, out var p) && Full(c) < Full(p);

    private static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}

/// <summary>One license manager call as shown in the call log.</summary>
public sealed class LmCallLogEntry
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string Function { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
}

/// <summary>The calls made to the license manager in this session, newest first.</summary>
public static class LmCallLog
{
    private static readonly List<LmCallLogEntry> Entries = new();

    /// <summary>Raised on the thread that changed the log.</summary>
    public static event Action? Changed;

    public static IReadOnlyList<LmCallLogEntry> Snapshot()
    {
        lock (Entries)
            return Entries.ToArray();
    }

    public static void Add(LmCallLogEntry entry)
    {
        lock (Entries)
            Entries.Insert(0, entry);
        Changed?.Invoke();
    }

    public static void Clear()
    {
        lock (Entries)
            Entries.Clear();
        Changed?.Invoke();
    }
}

public static class LicenseManagerClient
{
    private const string UnreachableMessage = "License Manager could not be reached.";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static LmProbeResult Probe()
    {
        var result = Call<LmProbeResult>("Probe", HttpMethod.Get, "status", null, out var reachable);
        return new LmProbeResult { Reachable = reachable, Maintenance = result?.Maintenance ?? false };
    }

    /// <summary>Asks about this computer's license; token is null when none is installed.</summary>
    public static LicenseValidateResult Validate(string applicationName, string machineId, string? token)
    {
        var result = Call<LicenseValidateResult>("Validate", HttpMethod.Post, "licenses/validate",
            new { application = applicationName, machineId, licenseKey = token }, out var reachable);
        return reachable
            ? result ?? new LicenseValidateResult { Message = "License Manager gave no answer." }
            : new LicenseValidateResult { Unreachable = true, Message = UnreachableMessage };
    }

    public static LicenseSubmitResult SubmitRequest(string requestCode, string? customerEmail, string? message, string? customerName)
    {
        var result = Call<LicenseSubmitResult>("SubmitRequest", HttpMethod.Post, "requests",
            new { requestCode, customerEmail, customerName, message }, out var reachable);
        return reachable
            ? result ?? new LicenseSubmitResult { Code = "invalid", Message = "License Manager gave no answer." }
            : new LicenseSubmitResult { Code = "unreachable", Message = UnreachableMessage };
    }

    public static LicenseTaxResult CalculateTax(LicenseCustomerInfo customer) =>
        Call<LicenseTaxResult>("CalculateTax", HttpMethod.Post, "tax", customer, out var reachable)
        ?? new LicenseTaxResult { Message = reachable ? "Tax could not be calculated." : UnreachableMessage };

    public static LicenseAppSettings GetAppSettings(string applicationName)
    {
        var result = Call<LicenseAppSettings>("GetAppSettings", HttpMethod.Get,
            $"applications/{Uri.EscapeDataString(applicationName)}/settings", null, out var reachable);
        if (result is null)
            return new LicenseAppSettings();
        result.Reachable = reachable;
        return result;
    }

    public static LicenseCheckoutResult CreateCheckout(LicenseKind kind, string customerEmail, string requestCode) =>
        Call<LicenseCheckoutResult>("CreateCheckout", HttpMethod.Post, "checkout",
            new { kind, customerEmail, requestCode }, out var reachable)
        ?? new LicenseCheckoutResult { Message = reachable ? "Stripe checkout is not available." : UnreachableMessage };

    public static LicenseCheckoutStatus GetCheckoutStatus(string requestId) =>
        Call<LicenseCheckoutStatus>("GetCheckoutStatus", HttpMethod.Get,
            $"checkout/{Uri.EscapeDataString(requestId)}", null, out _) ?? new LicenseCheckoutStatus();

    /// <summary>Null when the manager cannot be reached or lists no build of the application.</summary>
    public static PublishedApplication? FindPublishedApplication(string applicationName) =>
        Call<PublishedApplication>("FindPublishedApplication", HttpMethod.Get,
            $"applications/{Uri.EscapeDataString(applicationName)}/published", null, out _);

    /// <summary>
    /// An absolute address is used as it is; a file name is served from the manager's downloads.
    /// </summary>
    public static string? InstallerUrl(string installer)
    {
        if (string.IsNullOrWhiteSpace(installer))
            return null;
        return Uri.TryCreate(installer, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http")
            ? installer
            : $"{LicenseContacts.LicenseManagerBaseUrl}/downloads/{Uri.EscapeDataString(installer.Trim())}";
    }

    /// <summary>
    /// Sends one request and reads a JSON answer of any status code. reachable is false only when
    /// no answer came back; a body that is not the expected JSON gives null.
    /// </summary>
    private static T? Call<T>(string function, HttpMethod method, string path, object? body, out bool reachable) where T : class
    {
        var url = $"{LicenseContacts.LicenseManagerBaseUrl}/{path}";
        string status;
        string text;
        try
        {
            using var request = new HttpRequestMessage(method, url);
            if (body is not null)
                request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            using var response = Http.Send(request);
            using var reader = new StreamReader(response.Content.ReadAsStream());
            text = reader.ReadToEnd();
            status = $"{(int)response.StatusCode} {response.ReasonPhrase}";
            reachable = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            reachable = false;
            LmCallLog.Add(new LmCallLogEntry { Function = function, Url = url, Status = "unreachable", Detail = ex.Message });
            return null;
        }

        LmCallLog.Add(new LmCallLogEntry { Function = function, Url = url, Status = status, Detail = text });
        try
        {
            return JsonSerializer.Deserialize<T>(text, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
