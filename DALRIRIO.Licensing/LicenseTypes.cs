/*
 * The value types that the licensing service, the license manager client and the licence window
 * pass between them: license kinds, the evaluated status, the signed payload, customer details and
 * the answers of each license manager call. None of them does any work beyond a few derived
 * values, so they can be shared by the service, the client and the tests alike.
 */
namespace DALRIRIO.Licensing;

/// <summary>
/// License kinds. Several names stand for the same kind: the request form uses the long names,
/// the service and payloads the short ones.
/// </summary>
public enum LicenseKind
{
    Trial,
    RequestedTrial,
    SingleComputerFreeTrial = RequestedTrial,
    Year,
    SingleComputerYear = Year,
    Perpetual,
    SingleComputerPerpetual = Perpetual,
    Site,
    SiteLicense = Site,
    SiteLicenseOneYear,
    SingleComputerTenPack,
    GeneralQuestion
}

public static class LicenseKindExtensions
{
    /// <summary>
    /// Kinds that share one key across several computers, each of which must hold a seat from the
    /// license manager.
    /// </summary>
    public static bool IsSeatedLicense(this LicenseKind kind) =>
        kind is LicenseKind.Site or LicenseKind.SiteLicenseOneYear or LicenseKind.SingleComputerTenPack;

    /// <summary>Site kinds, whose seat count the customer chooses.</summary>
    public static bool IsSiteLicense(this LicenseKind kind) =>
        kind is LicenseKind.Site or LicenseKind.SiteLicenseOneYear;

    public static bool IsGeneralQuestion(this LicenseKind kind) => kind == LicenseKind.GeneralQuestion;
}

/// <summary>How the licence window presents a status.</summary>
public enum LicenseUiKind
{
    Locked,
    Trial,
    TrialExpired,
    Expired,
    Licensed
}

/// <summary>The evaluated license state that the app and the licence window read.</summary>
public sealed class LicenseStatusInfo
{
    public LicenseUiKind UiKind { get; init; }
    /// <summary>Null when no license is installed.</summary>
    public LicenseKind? Kind { get; init; }
    public string Caption { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public bool IsKeyGreen { get; init; }
    public bool AllowsAppUse { get; init; }
    public LicensePayload? Payload { get; init; }
    /// <summary>Time left on a time-limited license; null for licenses that never expire.</summary>
    public TimeSpan? Remaining { get; init; }
}

/// <summary>The contents of a license key, signed by the issuer.</summary>
public sealed class LicensePayload
{
    public LicenseKind Kind { get; set; }
    public string ApplicationName { get; set; } = string.Empty;
    /// <summary>Blank for seated keys that may be used on any computer.</summary>
    public string MachineId { get; set; } = string.Empty;
    public int SeatCount { get; set; }
    public DateTimeOffset IssuedUtc { get; set; }
    public DateTimeOffset? FirstInstalledUtc { get; set; }
    /// <summary>Null for licenses that never expire.</summary>
    public DateTimeOffset? ExpiresUtc { get; set; }

    public bool IsExpired(DateTimeOffset now) => ExpiresUtc is { } expires && now >= expires;

    /// <summary>
    /// Time left until expiry, never below zero; a license without expiry has TimeSpan.MaxValue.
    /// </summary>
    public TimeSpan Remaining(DateTimeOffset now) =>
        ExpiresUtc is { } expires
            ? (expires > now ? expires - now : TimeSpan.Zero)
            : TimeSpan.MaxValue;
}

/// <summary>Customer and price details sent with requests, tax lookups and request codes.</summary>
public sealed class LicenseCustomerInfo
{
    public string Email { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public string Zip { get; init; } = string.Empty;
    public string Country { get; init; } = string.Empty;
    public decimal Cost { get; init; }
    public decimal Tax { get; init; }
    public decimal Total { get; init; }
    public decimal TaxRate { get; init; }
}

/// <summary>The license manager's answer about this computer's license.</summary>
public sealed class LicenseValidateResult
{
    public bool Ok { get; set; }
    /// <summary>True when the manager could not be reached at all.</summary>
    public bool Unreachable { get; set; }
    public bool Maintenance { get; set; }
    public bool SeatsExceeded { get; set; }
    public bool ForceExpired { get; set; }
    /// <summary>The key the manager holds for this computer, if any.</summary>
    public string? LicenseKey { get; set; }
    public string? Message { get; set; }
    public string? RequestId { get; set; }
    public int MaxSeats { get; set; }
    public int SeatCount { get; set; }
    public int UsedSeats { get; set; }
}

/// <summary>The license manager's answer to a submitted request.</summary>
public sealed class LicenseSubmitResult
{
    public bool Ok { get; set; }
    /// <summary>"unreachable" when the manager could not be reached.</summary>
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? LicenseKey { get; set; }
    public bool Maintenance { get; set; }
    public bool SeatsExceeded { get; set; }
    public bool TrialRequiresReview { get; set; }
}

public sealed class LmProbeResult
{
    public bool Reachable { get; set; }
    public bool Maintenance { get; set; }
}

public sealed class LicenseTaxResult
{
    public bool Ok { get; set; }
    public decimal Tax { get; set; }
    public decimal Rate { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>Prices and offered kinds that the license manager publishes for an application.</summary>
public sealed class LicenseAppSettings
{
    public bool Reachable { get; set; }
    public decimal YearPrice { get; set; }
    public decimal PerpetualPrice { get; set; }
    public decimal PackPrice { get; set; }
    public bool YearEnabled { get; set; }
    public bool PerpetualEnabled { get; set; }
    public bool PackEnabled { get; set; }
    public int TrialDurationDays { get; set; }
}

public sealed class LicenseCheckoutResult
{
    public bool Ok { get; set; }
    public string? RequestId { get; set; }
    /// <summary>The payment page to open.</summary>
    public string? Url { get; set; }
    /// <summary>Set when the manager issues the key without payment.</summary>
    public string? LicenseKey { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class LicenseCheckoutStatus
{
    /// <summary>True once the payment is confirmed.</summary>
    public bool Ok { get; set; }
    public bool Cancelled { get; set; }
    public string? LicenseKey { get; set; }
}

/// <summary>The latest published build of an application.</summary>
public sealed class PublishedApplication
{
    public string Version { get; set; } = string.Empty;
    /// <summary>The installer's file name or address.</summary>
    public string Installer { get; set; } = string.Empty;
}
