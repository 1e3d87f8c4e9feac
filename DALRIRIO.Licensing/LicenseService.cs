/*
 * Decides whether the application may run on this computer and keeps one shared status object in
 * step with that decision. CheckAndSynchronize loads the encrypted key from per-user storage,
 * decrypts it with the machine id, saves it back in normalized form and evaluates it.
 * ApplyLicenseAccessRules then asks the license manager for confirmation in a way that depends on
 * the license kind. Every path ends by replacing _status, which the UI reads and learns about
 * through StatusChanged. Manager answers are cached for 30 seconds per active token. A timer
 * thread retries requests or seat check-ins every five minutes for up to an hour, and the retry
 * fields are guarded by _retryLock.
 */
using System.IO;
using System.Reflection;
using DALRIRIO.Licensing.Markers;

namespace DALRIRIO.Licensing;

/// <summary>Application-side licensing service (wizard, status display, storage).</summary>
public sealed class LicenseService : IDisposable
{
    /// <summary>
    /// Computed once in the constructor. It is the key for encrypting stored licenses and the value
    /// that machine-bound keys must match.
    /// </summary>
    private readonly string _machineId;
    private readonly string _applicationName;
    /// <summary>
    /// Created lazily by EnsureRetryTimer and disposed by StopRetry or Dispose. Null means no
    /// background retry is running.
    /// </summary>
    private Timer? _retryTimer;
    /// <summary>
    /// Inputs for a pending license request. They are written under _retryLock and copied out by
    /// TickBackgroundRetry before it contacts the manager.
    /// </summary>
    private LicenseKind? _retryKind;
    private LicenseCustomerInfo? _retryCustomer;
    /// <summary>
    /// The retry gives up once the clock passes _retryDeadline. _nextRetryUtc throttles attempts,
    /// so a timer tick that comes before it does nothing.
    /// </summary>
    private DateTimeOffset _retryDeadline;
    private DateTimeOffset _nextRetryUtc;
    /// <summary>
    /// When true, a retry tick only re-checks the license with the manager instead of submitting a
    /// request.
    /// </summary>
    private bool _retrySiteTelemetry;
    /// <summary>
    /// The decrypted token currently in force. It is compared ordinally with keys the manager
    /// returns, so the same key is not applied twice.
    /// </summary>
    private string? _activeToken;
    /// <summary>
    /// Seat figures last reported by the manager. Zero means none has been reported, and the public
    /// properties then fall back to the payload.
    /// </summary>
    private int _siteSeatCount;
    private int _siteSeatsUsed;
    /// <summary>
    /// Set when the manager denied a seat. RefreshStatusClock uses it to restore the denial after
    /// re-evaluating the payload, which on its own would unlock the app again.
    /// </summary>
    private bool _siteCheckDenied;
    private bool _siteSeatsFull;
    private int _siteSeatLimit;
    /// <summary>
    /// The last manager answer and the token it was asked about, reused by CheckLicenseWithManager
    /// for 30 seconds.
    /// </summary>
    private string? _lastLicenseCheckToken;
    private LicenseValidateResult? _lastLicenseCheck;
    private readonly HkcuLicenseStore _store = new HkcuLicenseStore();
    /// <summary>
    /// Constructed with null. DiscardLicenseBackups clears everything it holds whenever the license
    /// is read, written or cleared.
    /// </summary>
    private readonly LicenseMarkerHub _legacyHub = new LicenseMarkerHub(null);
    /// <summary>
    /// Hardware details are collected at most once, on first use, even if two threads ask at the
    /// same moment. Only request codes need them.
    /// </summary>
    private readonly Lazy<MachineHardwareProfile> _hardware =
        new Lazy<MachineHardwareProfile>(MachineHardwareProfile.Collect, LazyThreadSafetyMode.ExecutionAndPublication);
    private readonly object _retryLock = new object();
    private int _retrySeats = 1;
    /// <summary>
    /// Starts locked until CheckAndSynchronize runs. Its text matches SetNoLicenseStatus.
    /// </summary>
    private LicenseStatusInfo _status = new LicenseStatusInfo
    {
        UiKind = LicenseUiKind.Locked,
        Caption = "License Needed",
        Detail = "Connect to the internet to proceed, then click the key to activate.",
        IsKeyGreen = false,
        AllowsAppUse = false
    };
    private string _siteCheckRequestId = "";
    private string _issuedLicenseId = "";
    private string _siteCheckCaption = "";
    private string _siteCheckDetail = "";
    /// <summary>
    /// MinValue makes any age comparison exceed the 30-second cache window.
    /// </summary>
    private DateTimeOffset _lastLicenseCheckUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Resolved once at construction. CreateRequestCode resolves the version again instead of
    /// reading this property.
    /// </summary>
    public string ApplicationVersion { get; } = ResolveApplicationVersion();

    public LicenseService(string applicationName = "Retirement Planner")
    {
        // A blank or whitespace name falls back to the default and any other name is trimmed. The
        // name is compared case-insensitively with the name inside license payloads.
        _applicationName = string.IsNullOrWhiteSpace(applicationName)
            ? "Retirement Planner"
            : applicationName.Trim();
        _machineId = MachineFingerprint.ComputeMachineId();
    }

    public event EventHandler? StatusChanged;

    public string MachineId => _machineId;
    public string ApplicationName => _applicationName;
    public LicenseStatusInfo Status => _status;
    public string? ActiveToken => _activeToken;

    /// <summary>Licensed seat count, from the license manager or the installed license.</summary>
    public int SiteSeatCount
    {
        get
        {
            // A count reported by the manager wins. Otherwise the payload's count is used, and a
            // missing or zero count shows as one seat; for example, a payload SeatCount of 0
            // yields 1.
            if (_siteSeatCount > 0)
                return _siteSeatCount;
            return Math.Max(1, Status.Payload?.SeatCount ?? 1);
        }
    }

    /// <summary>Seats in use under the active site license.</summary>
    public int SiteSeatsUsed
    {
        get
        {
            if (_siteSeatsUsed > 0)
                return _siteSeatsUsed;
            return 0;
        }
    }

    public string SiteSeatSummary
    {
        get
        {
            // This computer counts as using a seat, so the used figure is never below one. With no
            // manager report and a 5-seat payload, the summary reads "1 of 5".
            var used = Math.Max(SiteSeatsUsed, 1);
            return $"{used} of {SiteSeatCount}";
        }
    }

    public LicenseStatusInfo CheckAndSynchronize()
    {
        var blob = LoadStoredBlob();
        // With no stored key, the code first tries to fetch this computer's key from the manager.
        // If that fails and a grace session has already been used, the app is blocked while the
        // manager is down or in maintenance, and no second session is granted.
        if (blob is null)
        {
            if (TryRecoverLicenseFromManager())
                return _status;
            if (File.Exists(MaintenanceGraceFlagPath))
            {
                var probe = LicenseManagerClient.Probe();
                if (probe.Maintenance || !probe.Reachable)
                    return SetMaintenanceBlockedStatus();
            }

            return SetNoLicenseStatus();
        }

        // Stored data that does not decrypt with this machine id, or does not parse, is treated as
        // no license. The stored value itself is left in place.
        if (!LicenseCodec.TryDecryptFromStorage(blob, _machineId, out var token))
            return SetNoLicenseStatus();

        if (!LicenseCodec.TryParseToken(token!, out var payload, out var parseErr) || payload is null)
            return SetNoLicenseStatus();

        if (string.IsNullOrEmpty(token))
            return SetNoLicenseStatus();

        // Re-encrypting and writing back only when the text differs keeps storage in the current
        // encoding without a write on every start.
        var normalized = LicenseCodec.EncryptForStorage(token, _machineId);
        if (!string.Equals(normalized, blob, StringComparison.Ordinal))
            PersistBlob(normalized);

        _activeToken = token;
        _status = LicenseCodec.Evaluate(payload, _machineId, DateTimeOffset.UtcNow, _applicationName);
        // A locked result for a key that names another application is shown as the generic
        // no-license status instead of the evaluator's message.
        if (!_status.AllowsAppUse && _status.UiKind == LicenseUiKind.Locked &&
            !string.IsNullOrWhiteSpace(payload.ApplicationName) &&
            !payload.ApplicationName.Equals(_applicationName, StringComparison.OrdinalIgnoreCase))
        {
            return SetNoLicenseStatus();
        }

        // An expired trial gets one chance to be replaced by a key the manager has issued. If that
        // fails, the expired status stays, and the kind-specific rules below are skipped.
        if (!_status.AllowsAppUse && _status.UiKind == LicenseUiKind.Expired &&
            payload.Kind is LicenseKind.Trial or LicenseKind.RequestedTrial)
        {
            TryRecoverLicenseFromManager();
            return _status;
        }

        ApplyLicenseAccessRules();
        return _status;
    }

    /// <summary>
    /// Checks the evaluated license with the manager according to its kind. force bypasses the
    /// 30-second answer cache, and it also re-checks seated licenses that are currently blocked, as
    /// happens on the key click.
    /// </summary>
    public void ApplyLicenseAccessRules(bool force = false)
    {
        // With nothing evaluated yet, the code tries to recover a key from the manager instead.
        if (_status.Payload is null || _status.Kind is null)
        {
            TryRecoverLicenseFromManager();
            return;
        }

        var kind = _status.Kind.Value;
        if (kind is LicenseKind.Trial or LicenseKind.RequestedTrial)
        {
            SyncTrialWithLicenseManager();
            return;
        }

        if (kind == LicenseKind.Year)
        {
            // A usable, unexpired one-year license needs no manager call. Only a blocked or
            // expired one is re-checked.
            if (_status.AllowsAppUse && _status.Payload?.IsExpired(DateTimeOffset.UtcNow) != true)
                return;

            SyncYearWithLicenseManager();
            return;
        }

        // Perpetual licenses are never checked with the manager.
        if (kind == LicenseKind.Perpetual)
            return;

        if (!_status.AllowsAppUse && !force)
            return;

        if (!kind.IsSeatedLicense())
            return;

        // The seat count is seeded from the payload, so the display has a figure even if the
        // manager reports none.
        if (_status.Payload.SeatCount > 0)
            _siteSeatCount = _status.Payload.SeatCount;

        var site = CheckLicenseWithManager(force);
        // Success needs a reachable Ok answer that is not in maintenance and has seats free. It
        // clears any earlier denial and records a successful check-in.
        if (site.Ok && !site.Unreachable && !site.Maintenance && !site.SeatsExceeded)
        {
            _siteCheckDenied = false;
            _siteSeatsFull = false;
            _siteCheckRequestId = "";
            RememberSiteSeatUse(site);
            LicenseHeartbeatStore.RememberSuccess(_applicationName, _machineId);
            return;
        }

        // While the manager cannot answer, the current status stands, with one exception. A Site
        // key without a machine id, on a computer that has never checked in, cannot be confirmed
        // to hold a seat, so it is locked.
        if (site.Unreachable || site.Maintenance)
        {
            var siteKind = _status.Payload?.Kind;
            if (siteKind == LicenseKind.Site &&
                string.IsNullOrWhiteSpace(_status.Payload.MachineId) &&
                !LicenseHeartbeatStore.HasCheckedIn(_machineId))
            {
                DenySiteLicense(
                    kind,
                    "Not licensed",
                    "License Manager could not confirm a free seat for this computer.");
            }

            // The seat check-in is retried in the background, for up to an hour.
            StartSiteTelemetryRetry();
            return;
        }

        // Any other answer is a denial. The manager's seat figures and request id are kept for
        // display before the status is locked; with MaxSeats 10 and the limit reached, the detail
        // names 10 seats.
        var seatsExceeded = site.SeatsExceeded;
        var seatLimit = site.MaxSeats;
        _siteSeatCount = seatLimit;
        _siteSeatsUsed = site.UsedSeats;
        _siteSeatsFull = seatsExceeded;
        _siteSeatLimit = seatLimit;
        _siteCheckRequestId = site.RequestId ?? "";
        DenySiteLicense(
            kind,
            seatsExceeded ? "Not licensed" : "Not licensed",
            seatsExceeded
                ? $"The maximum number of seats ({seatLimit}) has been reached on this license ID. " +
                  "You will need to purchase more seats or a new license to use this software."
                : "This product is not licensed.");
    }

    public bool SiteSeatsFull => _siteSeatsFull;

    public int SiteSeatLimit => _siteSeatLimit;

    public string SiteCheckRequestId => _siteCheckRequestId;

    public string IssuedLicenseId => _issuedLicenseId;

    /// <summary>
    /// Locks the app while keeping the payload. It remembers caption and detail so
    /// RestoreSiteDenial can reproduce them later.
    /// </summary>
    private void DenySiteLicense(LicenseKind kind, string caption, string detail)
    {
        _siteCheckDenied = true;
        _siteCheckCaption = caption;
        _siteCheckDetail = detail;
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.Locked,
            Kind = kind,
            Caption = caption,
            Detail = detail,
            IsKeyGreen = false,
            AllowsAppUse = false,
            Payload = _status.Payload
        };
    }

    /// <summary>
    /// Rebuilds the locked status from the remembered denial, using default wording when nothing
    /// was remembered.
    /// </summary>
    private void RestoreSiteDenial(LicensePayload payload)
    {
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.Locked,
            Kind = payload.Kind,
            Caption = string.IsNullOrWhiteSpace(_siteCheckCaption)
                ? "Not licensed"
                : _siteCheckCaption,
            Detail = string.IsNullOrWhiteSpace(_siteCheckDetail)
                ? "This product is not licensed."
                : _siteCheckDetail,
            IsKeyGreen = false,
            AllowsAppUse = false,
            Payload = payload
        };
    }

    /// <summary>
    /// When Site HKCU storage is missing or corrupt, restore from the license manager.
    /// </summary>
    private bool TryRecoverLicenseFromManager()
    {
        // Recovery fails when the manager cannot answer or returns no key.
        var check = CheckLicenseWithManager();
        if (check.Unreachable || check.Maintenance || string.IsNullOrWhiteSpace(check.LicenseKey))
            return false;

        // If the app already runs with the same key, there is nothing to apply.
        if (string.Equals(check.LicenseKey, _activeToken, StringComparison.Ordinal) &&
            _status.AllowsAppUse)
        {
            return true;
        }

        // The key is applied as if it came from the manager, so automatic trial keys are accepted.
        // A successful apply also clears the trial-consumed and grace flags.
        if (!TryApplyLicenseKey(check.LicenseKey!, out _, fromLicenseManager: true))
            return false;

        TryDelete(Path.Combine(LicenseInstall.DataDirectory, "trial-consumed.flag"));
        TryDelete(MaintenanceGraceFlagPath);
        // Applying can still leave the app locked, for example when a seat check denies it, so the
        // result reflects the new status and not just the apply.
        return _status.AllowsAppUse;
    }

    /// <summary>
    /// Key icon click: re-checks the current license with License Manager.
    /// </summary>
    public void CheckOnKeyClick()
    {
        // Trials, and one-year keys that are blocked or expired, are re-checked directly. Seated
        // kinds run the full rules with force, so a denied seat can be tried again. Perpetual keys
        // do nothing.
        var kind = _status.Kind;
        if (kind is LicenseKind.Trial or LicenseKind.RequestedTrial)
        {
            SyncTrialWithLicenseManager(force: true);
            return;
        }

        if (kind == LicenseKind.Year &&
            (!_status.AllowsAppUse || _status.Payload?.IsExpired(DateTimeOffset.UtcNow) == true))
        {
            SyncYearWithLicenseManager();
            return;
        }

        if (kind?.IsSeatedLicense() == true)
            ApplyLicenseAccessRules(force: true);
    }

    private void SyncYearWithLicenseManager()
    {
        // Always asks the manager afresh. If there is no answer, the current status is left
        // unchanged.
        var check = CheckLicenseWithManager(force: true);
        if (check.Unreachable || check.Maintenance)
            return;

        // A forced expiry or a refusal marks the one-year license expired, using the manager's
        // message when it sends one.
        if (check.ForceExpired || !check.Ok)
        {
            _status = new LicenseStatusInfo
            {
                UiKind = LicenseUiKind.Expired,
                Kind = LicenseKind.Year,
                Caption = "License expired",
                Detail = string.IsNullOrWhiteSpace(check.Message)
                    ? "This 1-year license is no longer valid."
                    : check.Message,
                IsKeyGreen = false,
                AllowsAppUse = false,
                Payload = _status.Payload,
                Remaining = TimeSpan.Zero
            };
            return;
        }

        // A different key from the manager replaces the current one and is stored.
        if (!string.IsNullOrWhiteSpace(check.LicenseKey) &&
            !string.Equals(check.LicenseKey, _activeToken, StringComparison.Ordinal))
        {
            TryApplyLicenseKey(check.LicenseKey!, out _, fromLicenseManager: true);
        }
    }

    private void RememberSiteSeatUse(LicenseValidateResult result)
    {
        // MaxSeats is preferred over SeatCount. Zero values leave the previous count unchanged.
        if (result.MaxSeats > 0)
            _siteSeatCount = result.MaxSeats;
        else if (result.SeatCount > 0)
            _siteSeatCount = result.SeatCount;

        // Used seats fall back to at least one, because this computer has just been confirmed on
        // the license.
        _siteSeatsUsed = result.UsedSeats > 0 ? result.UsedSeats : Math.Max(_siteSeatsUsed, 1);
    }

    private void SyncTrialWithLicenseManager(bool force = false)
    {
        var check = CheckLicenseWithManager(force);
        if (check.Unreachable || check.Maintenance)
            return;

        if (check.ForceExpired || !check.Ok)
        {
            // SetTrialOverStatus clears the active token. Its status is then replaced by a locked
            // one, so the caption reads "Not licensed" rather than "Trial expired".
            SetTrialOverStatus();
            _status = new LicenseStatusInfo {
                UiKind = LicenseUiKind.Locked, Kind = LicenseKind.RequestedTrial,
                Caption = "Not licensed", Detail = "This product is not licensed.",
                IsKeyGreen = false, AllowsAppUse = false, Remaining = TimeSpan.Zero
            };
            return;
        }

        // An approved check that carries no key keeps the current trial running.
        if (string.IsNullOrWhiteSpace(check.LicenseKey))
            return;

        if (string.Equals(check.LicenseKey, _activeToken, StringComparison.Ordinal) &&
            _status.AllowsAppUse)
        {
            return;
        }

        // A new key, such as a paid license replacing the trial, is applied and the grace flag is
        // removed.
        if (TryApplyLicenseKey(check.LicenseKey!, out _, fromLicenseManager: true))
            TryDelete(MaintenanceGraceFlagPath);
    }

    private LicenseValidateResult CheckLicenseWithManager(bool force = false)
    {
        // A null token is cached under the empty string, so checks without a key share one cache
        // entry.
        var tokenKey = _activeToken ?? string.Empty;
        // The last answer is reused when the call is not forced, asks about the same token and the
        // answer is under 30 seconds old. This keeps repeated calls within one startup check to a
        // single request. Unreachable answers are cached as well.
        if (!force &&
            _lastLicenseCheck is not null &&
            string.Equals(_lastLicenseCheckToken, tokenKey, StringComparison.Ordinal) &&
            DateTimeOffset.UtcNow - _lastLicenseCheckUtc < TimeSpan.FromSeconds(30))
        {
            return _lastLicenseCheck;
        }

        var result = LicenseManagerClient.Validate(_applicationName, _machineId, _activeToken);
        // A returned request id becomes the issued license id shown to the user. It stays until
        // ForgetCachedLicenseCheck clears it.
        if (!string.IsNullOrWhiteSpace(result.RequestId))
            _issuedLicenseId = result.RequestId!;
        _lastLicenseCheck = result;
        _lastLicenseCheckToken = tokenKey;
        _lastLicenseCheckUtc = DateTimeOffset.UtcNow;
        return result;
    }

    /// <summary>
    /// The next check goes to the manager, and the issued license id is emptied.
    /// </summary>
    public void ForgetCachedLicenseCheck()
    {
        _lastLicenseCheck = null;
        _lastLicenseCheckToken = null;
        _lastLicenseCheckUtc = DateTimeOffset.MinValue;
        _issuedLicenseId = "";
    }

    /// <summary>Submit the current computer's license request to License Manager.</summary>
    public LicenseSubmitResult SubmitCurrentRequest(
        LicenseKind kind,
        int seatCount,
        LicenseCustomerInfo customer,
        string? message = null)
    {
        var requestCode = CreateRequestCode(kind, seatCount, customer.Email, customer);
        var result = LicenseManagerClient.SubmitRequest(
            requestCode,
            customerEmail: customer.Email,
            message: message,
            customerName: customer.FullName);

        // A trial that needs review wipes the stored key and shows the trial as over.
        if (result.TrialRequiresReview)
            RememberTrialDenied();
        // A key issued at once is installed, and any background retry stops.
        if (result.Ok && !string.IsNullOrWhiteSpace(result.LicenseKey))
        {
            TryApplyLicenseKey(result.LicenseKey!, out _, fromLicenseManager: true);
            TryDelete(MaintenanceGraceFlagPath);
            StopRetry();
        }

        return result;
    }

    public void RememberTrialDenied()
    {
        ClearStoredLicense();
        _activeToken = null;
        SetTrialOverStatus();
    }

    /// <summary>
    /// When License Manager is unreachable on the first trial request, allow one session
    /// and retry in the background (persisted across restarts).
    /// </summary>
    public bool TryBeginTrialMaintenanceGrace()
    {
        // The flag file's existence is the only marker, so a grace session is granted once while
        // the file remains. Applying a key or wiping local files deletes it. While it exists,
        // CheckAndSynchronize blocks instead of granting another session.
        if (File.Exists(MaintenanceGraceFlagPath))
            return false;

        try
        {
            Directory.CreateDirectory(LicenseInstall.DataDirectory);
            // The timestamp is written, but only the file's existence is read in this class.
            File.WriteAllText(MaintenanceGraceFlagPath, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (IOException)
        {
            // If the flag cannot be written, no grace is granted.
            return false;
        }

        // This status has no payload or token and is not stored. The next start therefore goes
        // through the flag check in CheckAndSynchronize.
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.Trial,
            Kind = LicenseKind.RequestedTrial,
            Caption = "Trial pending",
            Detail = "License Manager is in maintenance. You may use this session while we retry in the background.",
            IsKeyGreen = true,
            AllowsAppUse = true
        };
        NotifyStatusChanged();
        return true;
    }

    public void StartAcquisitionRetry(LicenseKind kind, int seatCount, LicenseCustomerInfo customer)
    {
        // A later call replaces the previous retry's inputs and restarts the one-hour window. The
        // first attempt comes no sooner than five minutes later.
        lock (_retryLock)
        {
            _retryKind = kind;
            _retrySeats = seatCount;
            _retryCustomer = customer;
            _retrySiteTelemetry = false;
            _retryDeadline = DateTimeOffset.UtcNow.AddHours(1);
            _nextRetryUtc = DateTimeOffset.UtcNow.AddMinutes(5);
            EnsureRetryTimer();
        }
    }

    public void StartSiteTelemetryRetry()
    {
        lock (_retryLock)
        {
            // Any stored request inputs are left as they are, but the telemetry flag makes ticks
            // only re-check the license.
            _retrySiteTelemetry = true;
            _retryDeadline = DateTimeOffset.UtcNow.AddHours(1);
            _nextRetryUtc = DateTimeOffset.UtcNow.AddMinutes(5);
            EnsureRetryTimer();
        }
    }

    /// <summary>Build the request code for the wizard (uses current hardware fingerprint).</summary>
    public string CreateRequestCode(
        LicenseKind requestedKind,
        int seatCount = 1,
        string? customerEmail = null,
        LicenseCustomerInfo? customer = null)
    {
        // Automatic trials are granted without a code, so asking for one here is a caller error.
        if (requestedKind == LicenseKind.Trial)
            throw new ArgumentException("The automatic trial does not use a request code.", nameof(requestedKind));

        // Re-evaluating first makes the countdown reflect the current time.
        RefreshStatusClock();
        var payload = _status.Payload;
        string? countdown = null;
        // The code reports how much time the current time-limited license has left. It sends
        // "expired" for an expired trial, a formatted remainder for live trials and one-year keys,
        // and nothing for other kinds or when no license is active.
        if (_status.UiKind == LicenseUiKind.Expired &&
            payload?.Kind is LicenseKind.Trial or LicenseKind.RequestedTrial)
        {
            countdown = "expired";
        }
        else if (payload is not null &&
            payload.Kind is LicenseKind.Trial or LicenseKind.Year or LicenseKind.RequestedTrial)
        {
            countdown = LicenseCodec.FormatCountdown(payload.Remaining(DateTimeOffset.UtcNow));
        }

        return LicenseCodec.BuildRequestCode(
            requestedKind,
            _hardware.Value,
            _applicationName,
            issuedUtc: DateTimeOffset.UtcNow,
            countdown: countdown,
            applicationVersion: ResolveApplicationVersion(),
            customerEmail: customerEmail,
            customer: customer,
            seatCount: seatCount);
    }

    /// <summary>
    /// Prefers the entry assembly's informational version and keeps only the text before any '+'.
    /// It falls back to the assembly version, then to "unknown".
    /// </summary>
    private static string ResolveApplicationVersion()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly()
            ?? System.Reflection.Assembly.GetExecutingAssembly();
        var informational = assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plusIndex = informational.IndexOf('+');
            if (plusIndex < 0)
                return informational;

            return informational[..plusIndex];
        }

        var assemblyVersion = assembly.GetName().Version;
        return assemblyVersion?.ToString() ?? "unknown";
    }

    public bool ReplaceWithIssuedLicense(string licenseKey, out string message)
    {
        // Denial state and the cached answer are cleared before the old key is removed. The new
        // key is then judged by a fresh manager check rather than a cached denial.
        _siteCheckDenied = false;
        _siteSeatsFull = false;
        _siteCheckRequestId = "";
        ForgetCachedLicenseCheck();
        RemoveStoredLicense();
        return TryApplyLicenseKey(licenseKey, out message, fromLicenseManager: true);
    }

    public bool TryApplyLicenseKey(string licenseKey, out string message, bool fromLicenseManager = false)
    {
        // Accepts either the encrypted storage form or the plain token, trying the decrypted form
        // first.
        var token = (licenseKey ?? string.Empty).Trim();
        string canonical;
        LicensePayload? payload;
        string? parseError;

        if (LicenseCodec.TryDecryptFromStorage(token, _machineId, out var inner) &&
            LicenseCodec.TryParseToken(inner!, out payload, out parseError) &&
            payload is not null)
        {
            canonical = inner!;
        }
        else if (LicenseCodec.TryParseToken(token, out payload, out parseError) && payload is not null)
        {
            canonical = token;
        }
        else
        {
            message = parseError ?? "License key is invalid.";
            return false;
        }

        // Seated keys without a machine id are valid on any computer. Every other key must name
        // this machine id, ignoring case.
        if (!(payload.Kind.IsSeatedLicense() && string.IsNullOrWhiteSpace(payload.MachineId)) &&
            !string.Equals(payload.MachineId, _machineId, StringComparison.OrdinalIgnoreCase))
        {
            message = "This license key was issued for a different machine.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(payload.ApplicationName) &&
            !payload.ApplicationName.Equals(_applicationName, StringComparison.OrdinalIgnoreCase))
        {
            message = $"This license key is for {payload.ApplicationName}, not {_applicationName}.";
            return false;
        }

        // Automatic trial keys come only from the manager, while requested trials may be pasted in
        // by hand.
        if (payload.Kind == LicenseKind.Trial && !fromLicenseManager)
        {
            message = "Automatic trial keys cannot be applied manually. Request a trial, 1-year, perpetual, or site key.";
            return false;
        }

        if (payload.IsExpired(DateTimeOffset.UtcNow))
        {
            message = "This license key has already expired.";
            return false;
        }

        if (string.IsNullOrEmpty(canonical))
        {
            message = "License key is invalid.";
            return false;
        }

        // The key is stored and becomes active before seat checks run. A denied seat therefore
        // still leaves the key saved, with the app locked.
        var encrypted = LicenseCodec.EncryptForStorage(canonical, _machineId);
        PersistBlob(encrypted);

        _activeToken = canonical;

        _status = LicenseCodec.Evaluate(payload, _machineId, DateTimeOffset.UtcNow, _applicationName);
        TryDelete(MaintenanceGraceFlagPath);
        // Seated kinds are checked with the manager at once. A denial returns its detail as the
        // message, and no StatusChanged event is raised.
        if (payload.Kind.IsSeatedLicense())
        {
            ApplyLicenseAccessRules();
            if (!_status.AllowsAppUse)
            {
                message = _status.Detail;
                return false;
            }
        }
        message = $"{_status.Caption} — {_status.Detail}";
        NotifyStatusChanged();
        return true;
    }

    public void RefreshStatusClock()
    {
        // Recomputes the time-based status from the active token without contacting the manager.
        // With no token it does nothing.
        if (_activeToken is null || !LicenseCodec.TryParseToken(_activeToken, out var payload, out _) ||
            payload is null)
        {
            return;
        }

        _status = LicenseCodec.Evaluate(payload, _machineId, DateTimeOffset.UtcNow, _applicationName);

        // Evaluate has no knowledge of a seat denial, so the denial is put back here.
        if (_siteCheckDenied && payload.Kind.IsSeatedLicense())
            RestoreSiteDenial(payload);
    }

    public void RemoveStoredLicense()
    {
        // Removes the key and every local file trace, stops retries and locks the app.
        ClearStoredLicense();
        _activeToken = null;
        StopRetry();
        WipeLocalLicenseFiles();
        SetNoLicenseStatus();
    }

    /// <summary>
    /// True while a token is active or the status carries a payload, even an expired or denied one.
    /// </summary>
    public bool HasStoredLicense =>
        !string.IsNullOrWhiteSpace(_activeToken) || _status.Payload is not null;

    /// <summary>True when any persisted license data exists (including Removed flag).</summary>
    public bool HasLocalLicenseResidue =>
        HasStoredLicense ||
        _store.Exists() ||
        File.Exists(LicenseRemovedFlagPath) ||
        File.Exists(MaintenanceGraceFlagPath) ||
        LicenseHeartbeatStore.Exists() ||
        File.Exists(Path.Combine(LocalLicenseFolder, "license-removed.flag"));

    public void Dispose()
    {
        // Only stops the timer. A tick that is already running may still finish.
        _retryTimer?.Dispose();
        _retryTimer = null;
    }

    private void EnsureRetryTimer()
    {
        // The timer fires every five minutes on a thread-pool thread. Exceptions are swallowed so
        // a failed attempt cannot end the process, and the next tick tries again.
        _retryTimer ??= new Timer(
            _ => { try { TickBackgroundRetry(); } catch { } },
            null,
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(5));
    }

    private void TickBackgroundRetry()
    {
        LicenseKind? kind;
        int seats;
        LicenseCustomerInfo? customer;
        bool siteTelemetry;

        lock (_retryLock)
        {
            // Once the one-hour deadline has passed, the retry stops itself. StopRetry takes
            // _retryLock again, which is allowed because the same thread already holds it.
            if (DateTimeOffset.UtcNow > _retryDeadline)
            {
                StopRetry();
                return;
            }

            // Ticks that arrive before the scheduled time are ignored.
            if (DateTimeOffset.UtcNow < _nextRetryUtc)
                return;

            // Inputs are copied under the lock, and the network work runs outside it. A slow
            // manager therefore does not block StartAcquisitionRetry or StopRetry.
            _nextRetryUtc = DateTimeOffset.UtcNow.AddMinutes(5);
            kind = _retryKind;
            seats = _retrySeats;
            customer = _retryCustomer;
            siteTelemetry = _retrySiteTelemetry;
        }

        if (siteTelemetry)
        {
            // The telemetry retry ends on the first Ok answer, which also records the check-in.
            var probe = CheckLicenseWithManager(force: true);
            if (probe.Ok)
            {
                LicenseHeartbeatStore.RememberSuccess(_applicationName, _machineId);
                StopRetry();
                NotifyStatusChanged();
            }

            return;
        }

        // StopRetry clears kind and customer, so a tick that races with it does nothing.
        if (kind is null || customer is null)
            return;

        // SubmitCurrentRequest stops the retry itself when a key arrives. A failure simply waits
        // for the next tick.
        var result = SubmitCurrentRequest(kind.Value, seats, customer);
        if (result.Ok && !string.IsNullOrWhiteSpace(result.LicenseKey))
            NotifyStatusChanged();
    }

    private void StopRetry()
    {
        lock (_retryLock)
        {
            _retryKind = null;
            _retryCustomer = null;
            _retrySiteTelemetry = false;
            // This may run from inside the timer's own callback, which System.Threading.Timer
            // allows.
            _retryTimer?.Dispose();
            _retryTimer = null;
        }
    }

    /// <summary>
    /// Flag files live in the install data directory. LocalLicenseFolder holds files with the same
    /// names in the user's local application data.
    /// </summary>
    private static string LicenseRemovedFlagPath => Path.Combine(LicenseInstall.DataDirectory, "license-removed.flag");
    private static string MaintenanceGraceFlagPath => Path.Combine(LicenseInstall.DataDirectory, "trial-maintenance-grace.flag");

    private static string LocalLicenseFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuameNix",
            "RetirementPlanner");

    /// <summary>
    /// Removes every persisted license trace on this PC (folder is kept for the next install).
    /// </summary>
    private static void WipeLocalLicenseFiles()
    {
        TryDelete(LicenseRemovedFlagPath);
        TryDelete(Path.Combine(LicenseInstall.DataDirectory, "trial-consumed.flag"));
        TryDelete(MaintenanceGraceFlagPath);
        LicenseHeartbeatStore.Clear();
        TryDelete(Path.Combine(LocalLicenseFolder, "license-removed.flag"));
        TryDelete(Path.Combine(LocalLicenseFolder, "trial-consumed.flag"));
        TryDelete(Path.Combine(LocalLicenseFolder, "trial-maintenance-grace.flag"));
        TryDelete(Path.Combine(LocalLicenseFolder, "license-heartbeat.bin"));
    }

    private static void TryDelete(string path)
    {
        // Missing files, and delete failures caused by locks or permissions, are ignored. Other
        // exception types still propagate.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private string? LoadStoredBlob()
    {
        // Whatever the marker hub holds is cleared on every read, so only _store is ever loaded.
        DiscardLicenseBackups();

        var primary = _store.Read();
        if (!string.IsNullOrWhiteSpace(primary))
            return primary;

        return null;
    }

    private void PersistBlob(string encryptedBlob)
    {
        _store.Write(encryptedBlob);
        DiscardLicenseBackups();
    }

    private void ClearStoredLicense()
    {
        _store.Clear();
        DiscardLicenseBackups();
    }

    private void DiscardLicenseBackups()
    {
        try
        {
            // Any failure is swallowed, so this cleanup never stops a load, save or removal.
            _legacyHub.ClearAll();
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }

    private LicenseStatusInfo SetNoLicenseStatus()
    {
        // Also drops the active token, so later manager checks are made without a key.
        _activeToken = null;
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.Locked,
            Caption = "License Needed",
            Detail = "Connect to the internet to proceed, then click the key to activate.",
            IsKeyGreen = false,
            AllowsAppUse = false
        };
        return _status;
    }

    private LicenseStatusInfo SetMaintenanceBlockedStatus()
    {
        // Used only when a grace session has already been spent and the manager cannot answer.
        _activeToken = null;
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.Locked,
            Caption = "License required",
            Detail = "License Manager is in maintenance. Please try your license request at another time.",
            IsKeyGreen = false,
            AllowsAppUse = false
        };
        return _status;
    }

    private LicenseStatusInfo SetTrialOverStatus()
    {
        // Clearing the token leaves RefreshStatusClock nothing to re-evaluate, so the expired
        // state holds for the rest of the session.
        _activeToken = null;
        _status = new LicenseStatusInfo
        {
            UiKind = LicenseUiKind.Expired,
            Kind = LicenseKind.RequestedTrial,
            Caption = "Trial expired",
            Detail = "The trial period is over. A paid license is required to use this application.",
            IsKeyGreen = false,
            AllowsAppUse = false,
            Remaining = TimeSpan.Zero
        };
        return _status;
    }

    private void NotifyStatusChanged()
    {
        // Raised on the calling thread, which may be the retry timer's thread-pool thread. WPF
        // subscribers must marshal to the UI thread before touching controls.
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
