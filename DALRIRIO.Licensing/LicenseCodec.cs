/*
 * Turns license data into text and back. A license key is the issuer's signed payload: the JSON
 * payload and its ECDSA P-256 signature, each base64url-encoded and joined by a dot. Only the
 * issuer's public key is held here, so keys can be checked but never made. Stored keys are
 * encrypted with AES-GCM under a key derived from the machine id, with a nonce derived from the
 * text, so the same key on the same computer always stores as the same blob and a blob copied to
 * another computer does not decrypt. Request codes are base64 JSON that the issuer reads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALRIRIO.Licensing;

public static class LicenseCodec
{
    /// <summary>The issuer's public key (SubjectPublicKeyInfo). Its private half is the issuer's alone.</summary>
    private const string IssuerPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdY/Gl4BIBZqbmNvkkyRHANrDuuGQAxEc/zQbjkRPVc3XNJFP5I3o7rbxEFrAH/5vc2m/6KFU59dKXcH18jkf4g==";
    private const string StoragePrefix = "v1:";
    private const string SupportEmail = "support@vendor.example";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static string EncryptForStorage(string token, string machineId)
    {
        var key = StorageKey(machineId);
        var plain = Encoding.UTF8.GetBytes(token);
        var nonce = HMACSHA256.HashData(key, plain)[..12];
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, tag.Length))
            aes.Encrypt(nonce, plain, cipher, tag);
        return StoragePrefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>
    /// False for anything that is not a blob encrypted for this machine id, including plain keys.
    /// </summary>
    public static bool TryDecryptFromStorage(string blob, string machineId, out string? token)
    {
        token = null;
        if (string.IsNullOrWhiteSpace(blob) || !blob.StartsWith(StoragePrefix, StringComparison.Ordinal))
            return false;
        try
        {
            var data = Convert.FromBase64String(blob[StoragePrefix.Length..]);
            if (data.Length < 28)
                return false;
            var plain = new byte[data.Length - 28];
            using var aes = new AesGcm(StorageKey(machineId), 16);
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            token = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static byte[] StorageKey(string machineId) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("DALRIRIO.Licensing.Storage|" + machineId.Trim().ToUpperInvariant()));

    /// <summary>
    /// Accepts only a key whose signature the issuer's public key verifies; the error says why a
    /// key was refused.
    /// </summary>
    public static bool TryParseToken(string token, out LicensePayload? payload, out string? error)
    {
        payload = null;
        error = "License key is invalid.";
        var parts = (token ?? string.Empty).Trim().Split('.');
        if (parts.Length != 2)
            return false;
        try
        {
            var body = Base64UrlDecode(parts[0]);
            using var issuer = ECDsa.Create();
            issuer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(IssuerPublicKey), out _);
            if (!issuer.VerifyData(body, Base64UrlDecode(parts[1]), HashAlgorithmName.SHA256))
            {
                error = "This license key was not issued by DALRIRIO.";
                return false;
            }

            payload = JsonSerializer.Deserialize<LicensePayload>(body, Json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return false;
        }

        error = payload is null ? error : null;
        return payload is not null;
    }

    private static byte[] Base64UrlDecode(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Judges a payload on this computer at the given time: a key for another machine or another
    /// application locks the app, an expired key reads as expired, a live trial as a trial and
    /// anything else as licensed. Seated keys without a machine id fit every computer.
    /// </summary>
    public static LicenseStatusInfo Evaluate(LicensePayload payload, string machineId, DateTimeOffset now, string applicationName)
    {
        var remaining = payload.ExpiresUtc is null ? (TimeSpan?)null : payload.Remaining(now);
        if (!(payload.Kind.IsSeatedLicense() && string.IsNullOrWhiteSpace(payload.MachineId)) &&
            !string.Equals(payload.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            return Locked(payload, "This license key was issued for a different machine.");

        if (!string.IsNullOrWhiteSpace(payload.ApplicationName) &&
            !payload.ApplicationName.Equals(applicationName, StringComparison.OrdinalIgnoreCase))
            return Locked(payload, $"This license key is for {payload.ApplicationName}, not {applicationName}.");

        var trial = payload.Kind is LicenseKind.Trial or LicenseKind.RequestedTrial;
        if (payload.IsExpired(now))
        {
            return new LicenseStatusInfo
            {
                UiKind = LicenseUiKind.Expired,
                Kind = payload.Kind,
                Caption = trial ? "Trial expired" : "License expired",
                Detail = trial
                    ? "The trial period is over. A paid license is required to use this application."
                    : "This license has expired. A new license is required to use this application.",
                Payload = payload,
                Remaining = TimeSpan.Zero
            };
        }

        return new LicenseStatusInfo
        {
            UiKind = trial ? LicenseUiKind.Trial : LicenseUiKind.Licensed,
            Kind = payload.Kind,
            Caption = FormatRequestKindLabel(payload.Kind),
            Detail = remaining is { } left
                ? $"{FormatCountdown(left)} remaining."
                : "Licensed on this computer.",
            IsKeyGreen = true,
            AllowsAppUse = true,
            Payload = payload,
            Remaining = remaining
        };
    }

    private static LicenseStatusInfo Locked(LicensePayload payload, string detail) => new()
    {
        UiKind = LicenseUiKind.Locked,
        Kind = payload.Kind,
        Caption = "Not licensed",
        Detail = detail,
        Payload = payload
    };

    /// <summary>
    /// The code the issuer reads to make a key for this computer: base64 of a JSON object naming
    /// the kind, application, machine, seats and customer.
    /// </summary>
    public static string BuildRequestCode(
        LicenseKind requestedKind,
        MachineHardwareProfile hardware,
        string applicationName,
        DateTimeOffset issuedUtc,
        string? countdown,
        string applicationVersion,
        string? customerEmail,
        LicenseCustomerInfo? customer,
        int seatCount)
    {
        var request = new
        {
            kind = requestedKind.ToString(),
            application = applicationName,
            applicationVersion,
            machineId = hardware.MachineId,
            hardware,
            issuedUtc,
            countdown,
            seats = Math.Max(1, seatCount),
            email = customerEmail?.Trim() ?? customer?.Email ?? string.Empty,
            customer
        };
        return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request, Json));
    }

    /// <summary>For example 6 days, 3 hours and 20 minutes give "6d 3h 20m".</summary>
    public static string FormatCountdown(TimeSpan remaining) =>
        remaining <= TimeSpan.Zero
            ? "expired"
            : $"{(int)remaining.TotalDays}d {remaining.Hours}h {remaining.Minutes}m";

    /// <summary>A mail link to support that carries the kind, seats and request code.</summary>
    public static string BuildMailtoUri(string applicationName, LicenseKind kind, string requestCode, string applicationVersion, int seatCount)
    {
        var subject = $"{FormatRequestKindLabel(kind)} license request ({applicationName})";
        var body = $"Application: {applicationName}\r\n"
                   + $"Application version: {applicationVersion}\r\n"
                   + $"License type: {FormatRequestKindLabel(kind)}\r\n"
                   + $"Seat count: {Math.Max(1, seatCount)}\r\n\r\n"
                   + "License request code:\r\n"
                   + requestCode;
        return $"mailto:{SupportEmail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
    }

    public static string FormatRequestKindLabel(LicenseKind kind) => kind switch
    {
        LicenseKind.Trial => "Trial",
        LicenseKind.RequestedTrial => "Single PC Trial (FREE)",
        LicenseKind.Year => "Single PC 1-year",
        LicenseKind.Perpetual => "Single PC Perpetual",
        LicenseKind.SingleComputerTenPack => "Site 10-Pack License",
        LicenseKind.Site => "Site License",
        LicenseKind.SiteLicenseOneYear => "Site License (1 year)",
        _ => "General question"
    };
}
