/*
 * Drives the licensing window as a single view model that switches between a status view and a
 * request view, deciding which after every refresh of the license service's status. Status text is
 * recomputed once a second by the countdown timer. Request codes are rebuilt whenever the chosen
 * kind, seat count, tax or prefilled details change, and the mail link is rebuilt after each new
 * code. Nearly every setter raises change notices for the computed properties and command states
 * that depend on it, so a new dependent property must be added to those lists or the UI goes
 * stale. Payment, submission and key application all end by invoking the change callback and
 * calling RefreshFromService, so the view follows the new license state.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DALRIRIO.Licensing;

public sealed class LicenseViewModel : ObservableObject
{
    /// <summary>
    /// Shared by every instance and frozen in the static constructor, so each brush is read-only
    /// and usable from any thread without a copy per view model.
    /// </summary>
    private static readonly Brush GreenBrush = new SolidColorBrush(Color.FromRgb(46, 139, 87));
    private static readonly Brush RedBrush = new SolidColorBrush(Color.FromRgb(192, 57, 43));

    /// <summary>
    /// Freezing must happen before any binding reads the brushes; a frozen Freezable cannot be
    /// changed afterwards, which is why the two brushes can be static.
    /// </summary>
    static LicenseViewModel()
    {
        GreenBrush.Freeze();
        RedBrush.Freeze();
    }

    /// <summary>
    /// Source of all license state, request codes and key application; every status property below
    /// reads through it rather than caching values.
    /// </summary>
    private readonly LicenseService _license;
    /// <summary>
    /// Called after anything that may change the stored license (apply, remove, payment, check), so
    /// the owner can react; null simply skips the notice.
    /// </summary>
    private readonly Action? _onChanged;
    /// <summary>
    /// Created here but started only by StartLiveCountdown; each one-second tick reruns
    /// RefreshStatusOnly so remaining-time lines count down while the window is open.
    /// </summary>
    private readonly DispatcherTimer _countdownTimer;

    private string _statusCaption = string.Empty;
    private string _statusTitle = string.Empty;
    private string _statusLine1 = string.Empty;
    private string _statusLine2 = string.Empty;
    private string _statusSeatLine = string.Empty;
    /// <summary>
    /// Starts true so the pay section can show before published settings arrive;
    /// LoadPublishedPrices sets it to whether the server was reachable.
    /// </summary>
    private bool _paidLicensesAvailable = true;
    private string _requestCode = string.Empty;
    private string _licenseKey = string.Empty;
    private string _applyMessage = string.Empty;
    private string _copyNotice = string.Empty;
    private string _actionNotice = string.Empty;
    private string _mailtoUri = string.Empty;
    private Brush _statusAccentBrush = GreenBrush;
    private bool _showThankYou;
    private bool _applySucceeded;
    private bool _applyMessageIsError;
    /// <summary>
    /// True shows the current-license summary and false shows the request form; RefreshStatusOnly
    /// and BeginReinstall are the only places that change it.
    /// </summary>
    private bool _isStatusView;
    private bool _showRequestKindPicker;
    /// <summary>
    /// Once set, RefreshStatusOnly keeps the request view even for a working license, and
    /// RebuildRequestKinds offers the full kind list; only a successful apply or payment clears it.
    /// </summary>
    private bool _reinstallMode;
    private bool _showLicenseRequestSection = true;
    private LicenseKind _requestKind = LicenseKind.SingleComputerPerpetual;
    /// <summary>
    /// The parsed seat count and the raw text box value are kept together: SeatCountText filters
    /// input into both, while SyncSeatCountForKind and BeginPurchase write both fields directly.
    /// </summary>
    private int _seatCount = 1;
    private string _seatCountText = "1";
    private string _siteMessage = string.Empty;
    private string _customerEmail = string.Empty;
    private string _fullName = string.Empty;
    private string _address = string.Empty;
    private string _city = string.Empty;
    private string _state = string.Empty;
    private string _zip = string.Empty;
    private string _country = PostalRegions.DefaultCountry;
    /// <summary>
    /// Seeded with the region list for the default country so the state picker is filled before the
    /// user changes Country.
    /// </summary>
    private ObservableCollection<RegionOption> _stateChoices =
        new ObservableCollection<RegionOption>(PostalRegions.RegionsFor(PostalRegions.DefaultCountry));
    private string _taxMessage = "Enter your address, then validate it.";
    /// <summary>
    /// Fallback prices shown until LoadPublishedPrices replaces each one with a positive published
    /// value; zero or negative published values leave the fallback in place.
    /// </summary>
    private decimal _yearPrice = 24.99m;
    private decimal _perpetualPrice = 49.99m;
    private decimal _packPrice = 249.99m;
    private int _trialDurationDays = 7;
    /// <summary>
    /// Address validation, tax amount and tax rate are reset together by InvalidateAddress whenever
    /// anything that affects tax changes.
    /// </summary>
    private bool _addressValidated;
    private decimal _taxAmount;
    private decimal _taxRate;
    // Counts tax lookups and address changes, so a lookup that an edit overtook is dropped.
    private int _taxLookup;
    private bool _hiddenMenuOpen;
    /// <summary>
    /// Kept so a second ShowCallLog call brings the open window forward instead of opening another.
    /// </summary>
    private LmCallLogWindow? _callLogWindow;

    private const string SeatLimitMessage =
        "License limit reached. Purchase additional seats to continue.";

    public IReadOnlyList<string> LicenseEnvironments { get; } = new[] { "PROD", "TEST" };
    public ObservableCollection<LicenseKind> RequestKinds { get; } = new();
    public bool ShowYearLicense { get; private set; } = true;
    public bool ShowPerpetualLicense { get; private set; } = true;
    public bool ShowPackLicense { get; private set; } = true;

    /// <summary>
    /// Commands are built before RefreshFromService because the IsStatusView setter and
    /// RefreshStatusOnly raise CanExecuteChanged on them; reversing the order would dereference
    /// null commands.
    /// </summary>
    public LicenseViewModel(LicenseService license, Action? onChanged = null)
    {
        _license = license;
        _onChanged = onChanged;
        // Each lambda is the command's CanExecute test; the matching setters call
        // RaiseCanExecuteChanged, since RelayCommand has no other way to learn that the condition
        // changed.
        CopyRequestCodeCommand = new RelayCommand(CopyRequestCode, () => !string.IsNullOrWhiteSpace(RequestCode));
        GenerateRequestCommand = new RelayCommand(GenerateRequest, () => !IsStatusView);
        ApplyLicenseCommand = new AsyncRelayCommand(ApplyLicenseAsync, () => !IsStatusView && !string.IsNullOrWhiteSpace(LicenseKey));
        ReinstallLicenseCommand = new RelayCommand(BeginReinstall);
        PurchaseLicenseCommand = new RelayCommand(BeginPurchase);
        RequestLicenseKeyCommand = new RelayCommand(BeginRequestLicenseKey, () => IsStatusView && IsTrialStatus);
        PayWithStripeCommand = new AsyncRelayCommand(PayWithStripeAsync, () => CanPayWithStripe);
        SubmitRequestCommand = new AsyncRelayCommand(SubmitRequestAsync, () => CanSubmitRequest);
        ValidateAddressCommand = new AsyncRelayCommand(ValidateAddressAsync, () => CanValidateAddress);
        ShowRequestSectionCommand = new RelayCommand(() => { ClearActionNotice(); ShowLicenseRequestSection = true; });
        ShowApplySectionCommand = new RelayCommand(() => { ClearActionNotice(); ShowLicenseRequestSection = false; });
        PrefillCommand = new RelayCommand(() => { ClearActionNotice(); PrefillFromUserInfo(); });
        RemoveLicenseCommand = new RelayCommand(RemoveLicense, () => CanRemoveLicense);
        CheckLicenseCommand = new RelayCommand(CheckLicenseWithManager);
        ShowCallLogCommand = new RelayCommand(ShowCallLog);
        DownloadManualRequestCommand = new RelayCommand(DownloadManualRequest, () => !IsStatusView && HasRequiredUserInfo);
        CopyLicenseCheckRequestIdCommand = new RelayCommand(CopyLicenseCheckRequestId, () => ShowCopyableLicenseId);
        // A DispatcherTimer ticks on the thread that created it, so RefreshStatusOnly runs on the
        // UI thread and may set bound properties directly.
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += (_, _) => RefreshStatusOnly();
        // Status is loaded synchronously so the first frame shows the right view; published prices
        // follow in the background and update labels when they arrive.
        RefreshFromService();
        LoadPublishedPrices();
    }

    public RelayCommand CopyRequestCodeCommand { get; }
    public RelayCommand GenerateRequestCommand { get; }
    public AsyncRelayCommand ApplyLicenseCommand { get; }
    public RelayCommand ReinstallLicenseCommand { get; }
    public RelayCommand PurchaseLicenseCommand { get; }
    /// <summary>
    /// The three button flags split the status view by license state: an expired or blocked license
    /// gets Purchase, a live trial gets Request Key, and any usable license gets Continue.
    /// </summary>
    public bool ShowPurchaseLicense => IsStatusView && IsExpiredBlocking;
    public bool ShowRequestLicenseKey => IsStatusView && IsTrialStatus && !IsExpiredBlocking;
    public bool ShowContinueButton => IsStatusView && !IsExpiredBlocking;
    public RelayCommand RequestLicenseKeyCommand { get; }
    public AsyncRelayCommand PayWithStripeCommand { get; }
    public AsyncRelayCommand SubmitRequestCommand { get; }
    public AsyncRelayCommand ValidateAddressCommand { get; }
    public RelayCommand ShowRequestSectionCommand { get; }
    public RelayCommand ShowApplySectionCommand { get; }
    public RelayCommand PrefillCommand { get; }
    public RelayCommand ShowCallLogCommand { get; }
    public RelayCommand DownloadManualRequestCommand { get; }
    public bool IsHiddenMenuOpen
    {
        get => _hiddenMenuOpen;
        // Raises a notice only on an actual change, so toggling twice quickly still produces two
        // notices.
        private set { if (_hiddenMenuOpen != value) { _hiddenMenuOpen = value; OnPropertyChanged(nameof(IsHiddenMenuOpen)); } }
    }

    public void ToggleHiddenMenu() => IsHiddenMenuOpen = !IsHiddenMenuOpen;
    public RelayCommand RemoveLicenseCommand { get; }
    public RelayCommand CheckLicenseCommand { get; }
    public RelayCommand CopyLicenseCheckRequestIdCommand { get; }

    public string LicenseCheckRequestId => _license.SiteCheckRequestId;
    /// <summary>
    /// Removes a leading "req_" prefix, compared case-insensitively, for display only; for example
    /// "REQ_ab12" shows as "ab12", while the copy command uses this display form.
    /// </summary>
    public string LicenseCheckRequestIdDisplay =>
        LicenseCheckRequestId.StartsWith(
            "req_",
            StringComparison.OrdinalIgnoreCase)
            ? LicenseCheckRequestId["req_".Length..]
            : LicenseCheckRequestId;

    /// <summary>
    /// Shown only in the status view when the service reports every seat taken and it holds a
    /// request ID to quote.
    /// </summary>
    public bool ShowLicenseCheckRequestId =>
        IsStatusView
        && _license.SiteSeatsFull
        && !string.IsNullOrWhiteSpace(LicenseCheckRequestId);

    public string IssuedLicenseIdDisplay
    {
        get
        {
            var raw = _license.IssuedLicenseId;
            return raw.StartsWith("req_", StringComparison.OrdinalIgnoreCase)
                ? raw["req_".Length..]
                : raw;
        }
    }

    /// <summary>
    /// The issued ID is shown only for trials and only when the seat-full request ID is not already
    /// shown, so at most one ID appears.
    /// </summary>
    public bool ShowIssuedLicenseId =>
        IsStatusView
        && IsTrialStatus
        && !ShowLicenseCheckRequestId
        && !string.IsNullOrWhiteSpace(IssuedLicenseIdDisplay);

    /// <summary>
    /// Picks whichever of the two IDs is visible, so the single copy button always copies the ID on
    /// screen.
    /// </summary>
    public string CopyableLicenseIdDisplay =>
        ShowLicenseCheckRequestId ? LicenseCheckRequestIdDisplay : IssuedLicenseIdDisplay;

    public bool ShowCopyableLicenseId => ShowLicenseCheckRequestId || ShowIssuedLicenseId;

    public string CopyNotice
    {
        get => _copyNotice;
        private set
        {
            // ShowCopyNotice is derived, so it is raised only when the text actually changes.
            if (SetProperty(ref _copyNotice, value))
                OnPropertyChanged(nameof(ShowCopyNotice));
        }
    }

    public bool ShowCopyNotice => !string.IsNullOrWhiteSpace(CopyNotice);

    public string ActionNotice
    {
        get => _actionNotice;
        private set
        {
            if (SetProperty(ref _actionNotice, value))
                OnPropertyChanged(nameof(ShowActionNotice));
        }
    }

    public bool ShowActionNotice => !string.IsNullOrWhiteSpace(ActionNotice);
    public string SupportEmail => "support@vendor.example";
    public string LicenseServerUrl => LicenseContacts.LicenseManagerBaseUrl;
    /// <summary>
    /// Switching environment drops the cached license check, because the cached answer came from
    /// the previous server, then rebuilds the whole view against the new server.
    /// </summary>
    public string LicenseEnvironment
    {
        get => LicenseContacts.SelectedEnvironment;
        set
        {
            // A case-insensitive match is treated as no change, so picking "prod" while "PROD" is
            // selected does nothing.
            if (string.Equals(LicenseContacts.SelectedEnvironment, value, StringComparison.OrdinalIgnoreCase))
                return;
            LicenseContacts.SetEnvironment(value);
            _license.ForgetCachedLicenseCheck();
            ClearActionNotice();
            OnPropertyChanged(nameof(LicenseEnvironment));
            OnPropertyChanged(nameof(LicenseServerUrl));
            RefreshFromService();
        }
    }
    public string ApplicationName => _license.ApplicationName;
    /// <summary>
    /// Prefers the mail link already built by UpdateMailto or by the status refresh; otherwise
    /// builds a plain one from the current kind, code and seat count.
    /// </summary>
    public string SupportMailtoUri
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(MailtoUri))
                return MailtoUri;
            return LicenseCodec.BuildMailtoUri(ApplicationName, RequestKind, RequestCode, _license.ApplicationVersion, SeatCount);
        }
    }

    public string StatusCaption
    {
        get => _statusCaption;
        private set => SetProperty(ref _statusCaption, value);
    }

    /// <summary>
    /// For example, an allowed seated license with caption "Site License" gives "Current License:
    /// Site License (" followed by the service's seat summary and ")"; an empty caption gives just
    /// "Current License".
    /// </summary>
    public string CurrentLicenseHeader =>
        (string.IsNullOrWhiteSpace(StatusCaption) ? "Current License" : $"Current License: {StatusCaption}")
        + (_license.Status.AllowsAppUse && (_license.Status.Kind?.IsSeatedLicense() ?? false)
            ? $" ({_license.SiteSeatSummary})"
            : "");

    public string StatusTitle
    {
        get => _statusTitle;
        private set => SetProperty(ref _statusTitle, value);
    }

    public string StatusLine1
    {
        get => _statusLine1;
        private set => SetProperty(ref _statusLine1, value);
    }

    public string StatusLine2
    {
        get => _statusLine2;
        private set => SetProperty(ref _statusLine2, value);
    }

    public string StatusSeatLine
    {
        get => _statusSeatLine;
        private set { if (SetProperty(ref _statusSeatLine, value)) OnPropertyChanged(nameof(ShowStatusSeatLine)); }
    }

    public bool ShowStatusSeatLine => StatusSeatLine.Length > 0;

    public Brush StatusAccentBrush
    {
        get => _statusAccentBrush;
        private set => SetProperty(ref _statusAccentBrush, value);
    }

    public bool ShowThankYou
    {
        get => _showThankYou;
        private set => SetProperty(ref _showThankYou, value);
    }

    public bool IsStatusView
    {
        get => _isStatusView;
        private set
        {
            // Everything that tests IsStatusView is refreshed here, because computed properties
            // and command guards otherwise keep their old values after a view switch.
            if (SetProperty(ref _isStatusView, value))
            {
                OnPropertyChanged(nameof(IsRequestView));
                GenerateRequestCommand.RaiseCanExecuteChanged();
                ApplyLicenseCommand.RaiseCanExecuteChanged();
                RequestLicenseKeyCommand.RaiseCanExecuteChanged();
                PayWithStripeCommand.RaiseCanExecuteChanged();
                SubmitRequestCommand.RaiseCanExecuteChanged();
                ValidateAddressCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanSubmitRequest));
                OnPropertyChanged(nameof(CanValidateAddress));
                OnPropertyChanged(nameof(ShowPaySection));
                OnPropertyChanged(nameof(ShowSubmitSection));
                OnPropertyChanged(nameof(ShowSubmitHeading));
                OnPropertyChanged(nameof(PayAndSubmitTitle));
            }
        }
    }

    public bool IsRequestView => !IsStatusView;

    public bool ShowLicenseRequestSection
    {
        get => _showLicenseRequestSection;
        private set
        {
            if (SetProperty(ref _showLicenseRequestSection, value))
                OnPropertyChanged(nameof(ShowLicenseApplySection));
        }
    }

    public bool ShowLicenseApplySection => !ShowLicenseRequestSection;

    public bool IsTrialStatus { get; private set; }

    public bool IsExpiredBlocking { get; private set; }

    public bool CanDismissWithoutValidLicense => !IsExpiredBlocking;

    public bool CanRemoveLicense => _license.HasLocalLicenseResidue;

    public bool ShowRequestKindPicker
    {
        get => _showRequestKindPicker;
        private set => SetProperty(ref _showRequestKindPicker, value);
    }

    /// <summary>
    /// Needs the pay section visible, complete user details, a validated address and a request
    /// code; the request code is included because checkout is created against it.
    /// </summary>
    public bool CanPayWithStripe =>
        ShowPaySection
        && HasRequiredUserInfo
        && AddressValidated
        && !string.IsNullOrWhiteSpace(RequestCode);

    /// <summary>
    /// All four must hold: request view, published settings reachable, a positive price, and a kind
    /// that the licence contacts treat as paid. A free trial has Cost 0, so it never shows payment.
    /// </summary>
    public bool ShowPaySection =>
        !IsStatusView && PaidLicensesAvailable && Cost > 0 && LicenseContacts.IsPaidKind(RequestKind);

    public string StripeButtonLabel =>
        LicenseContacts.IsPaidKind(RequestKind)
            ? $"Pay with Stripe ({FormatPrice(Cost)})"
            : "Pay with Stripe";

    public string YearKindLabel => $"Single PC 1-year ({FormatPrice(_yearPrice)})";
    public string PerpetualKindLabel => $"Single PC Perpetual ({FormatPrice(_perpetualPrice)})";
    public string PackKindLabel => $"Site 10-Pack License ({FormatPrice(_packPrice)})";

    /// <summary>
    /// Trial and SingleComputerFreeTrial share one text, as do the two site kinds; any kind not
    /// listed gets an empty description.
    /// </summary>
    public string RequestTypeDescription => RequestKind switch
    {
        LicenseKind.Trial or LicenseKind.SingleComputerFreeTrial => "One free trial on this computer. When it ends, this computer needs a paid license.",
        LicenseKind.SingleComputerYear => "One computer for one year. Pay in this window. The license expires one year after it is issued.",
        LicenseKind.SingleComputerPerpetual => "One computer, with no expiration date. Pay in this window.",
        LicenseKind.SingleComputerTenPack => "One key for ten computers. Each computer stores that key. A computer is allowed while a seat is free, and refused when all ten are in use.",
        LicenseKind.SiteLicense or LicenseKind.SiteLicenseOneYear => "One key for the number of computers you request. Each computer stores that key. A computer is allowed while a seat is free, and refused when every seat is in use.",
        LicenseKind.GeneralQuestion => "Send a question to QuameNix. This does not buy a license.",
        _ => ""
    };

    /// <summary>
    /// Falls back to "7-day" whenever the published duration is zero or negative; the field starts
    /// at 7 and changes only to a positive published value.
    /// </summary>
    public string TrialDurationLabel => _trialDurationDays > 0
        ? $"{_trialDurationDays}-day"
        : "7-day";
    /// <summary>
    /// Flags the request view header when the license is blocked or the caption reads "License
    /// Needed" in any letter case.
    /// </summary>
    public bool IsCurrentLicenseWarning =>
        !IsStatusView
        && (IsExpiredBlocking
            || string.Equals(StatusCaption, "License Needed", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// When paid licensing becomes unavailable while a paid kind is selected, the selection moves
    /// to the free trial, which in turn regenerates the request code.
    /// </summary>
    public bool PaidLicensesAvailable
    {
        get => _paidLicensesAvailable;
        private set
        {
            if (SetProperty(ref _paidLicensesAvailable, value))
            {
                OnPropertyChanged(nameof(ShowPaySection));
                if (!value && LicenseContacts.IsPaidKind(RequestKind))
                    RequestKind = LicenseKind.SingleComputerFreeTrial;
            }
        }
    }

    public string MailtoUri
    {
        get => _mailtoUri;
        private set => SetProperty(ref _mailtoUri, value);
    }

    /// <summary>
    /// A new code changes what copy, pay and submit may do and what the mail link contains, so all
    /// of these are refreshed only when the code actually changes.
    /// </summary>
    public string RequestCode
    {
        get => _requestCode;
        private set
        {
            if (SetProperty(ref _requestCode, value))
            {
                CopyRequestCodeCommand.RaiseCanExecuteChanged();
                PayWithStripeCommand.RaiseCanExecuteChanged();
                SubmitRequestCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanPayWithStripe));
                OnPropertyChanged(nameof(CanSubmitRequest));
                UpdateMailto();
            }
        }
    }

    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            if (SetProperty(ref _licenseKey, value))
                ApplyLicenseCommand.RaiseCanExecuteChanged();
        }
    }

    public string ApplyMessage
    {
        get => _applyMessage;
        private set => SetProperty(ref _applyMessage, value);
    }

    /// <summary>
    /// Every assignment also forces ApplyMessageIsError to the opposite value, so code that wants
    /// an error look sets ApplySucceeded false and needs no separate flag.
    /// </summary>
    public bool ApplySucceeded
    {
        get => _applySucceeded;
        private set
        {
            SetProperty(ref _applySucceeded, value);
            ApplyMessageIsError = !value;
        }
    }

    public bool ApplyMessageIsError
    {
        get => _applyMessageIsError;
        private set => SetProperty(ref _applyMessageIsError, value);
    }

    /// <summary>
    /// Changing the kind clears old messages, fixes the seat count for the new kind, refreshes
    /// every kind-dependent property, voids the address and tax because Cost changed, and finally
    /// builds a new request code.
    /// </summary>
    public LicenseKind RequestKind
    {
        get => _requestKind;
        set
        {
            if (SetProperty(ref _requestKind, value))
            {
                ClearActionNotice();
                ApplyMessage = string.Empty;
                ApplySucceeded = false;
                ApplyMessageIsError = false;
                SyncSeatCountForKind();
                OnPropertyChanged(nameof(CanPayWithStripe));
                OnPropertyChanged(nameof(StripeButtonLabel));
                OnPropertyChanged(nameof(IsSeatCountEditable));
                OnPropertyChanged(nameof(ShowSeatCountField));
                OnPropertyChanged(nameof(ShowMessageField));
                OnPropertyChanged(nameof(IsSiteRequest));
                OnPropertyChanged(nameof(IsGeneralQuestion));
                OnPropertyChanged(nameof(HasRequiredUserInfo));
                OnPropertyChanged(nameof(SubmitButtonLabel));
                OnPropertyChanged(nameof(SubmitButtonToolTip));
                OnPropertyChanged(nameof(PayAndSubmitTitle));
                OnPropertyChanged(nameof(IsPaidSinglePc));
                OnPropertyChanged(nameof(ShowSubmitSection));
                OnPropertyChanged(nameof(ShowSubmitHeading));
                OnPropertyChanged(nameof(SubmitHelpText));
                OnPropertyChanged(nameof(RequestTypeDescription));
                OnPropertyChanged(nameof(ShowPaySection));
                OnPropertyChanged(nameof(IsTrialKindSelected));
                OnPropertyChanged(nameof(IsYearKindSelected));
                OnPropertyChanged(nameof(IsPerpetualKindSelected));
                OnPropertyChanged(nameof(IsTenPackKindSelected));
                OnPropertyChanged(nameof(IsSiteKindSelected));
                OnPropertyChanged(nameof(IsGeneralQuestionSelected));
                OnPropertyChanged(nameof(Cost));
                OnPropertyChanged(nameof(CostDisplay));
                OnPropertyChanged(nameof(YearKindLabel));
                OnPropertyChanged(nameof(PerpetualKindLabel));
                OnPropertyChanged(nameof(PackKindLabel));
                // Tax was calculated on the previous kind's price, so validation and tax are
                // cleared and must be run again for the new price.
                InvalidateAddress();
                OnPropertyChanged(nameof(CanSubmitRequest));
                PayWithStripeCommand.RaiseCanExecuteChanged();
                SubmitRequestCommand.RaiseCanExecuteChanged();
                // Runs last so the new code is built from the updated seat count and cleared tax;
                // it does nothing in the status view.
                GenerateRequest();
            }
        }
    }

    public bool IsSeatCountEditable => RequestKind.IsSiteLicense();

    /// <summary>
    /// The seat and message fields are hidden in the status view and when the picker is hidden,
    /// which happens in the year-to-perpetual upgrade path.
    /// </summary>
    public bool ShowSeatCountField
        => !IsStatusView && ShowRequestKindPicker && RequestKind.IsSiteLicense();

    public bool ShowMessageField
        => !IsStatusView && ShowRequestKindPicker && (RequestKind.IsSiteLicense() || RequestKind.IsGeneralQuestion());

    public bool IsSiteRequest => RequestKind.IsSiteLicense();

    public bool IsGeneralQuestion => RequestKind.IsGeneralQuestion();

    public string SubmitButtonLabel => IsSiteRequest ? "CONTACT SALES" : "SUBMIT";

    public string SubmitButtonToolTip =>
        !IsSiteRequest
            ? (IsGeneralQuestion ? "Send this question to QuameNix" : "Submit this license request")
            : "Send this site-license request to QuameNix";

    /// <summary>
    /// The ten-pack counts as a paid single-PC kind here: it is bought through checkout, so it
    /// shows the payment section instead of the submit section.
    /// </summary>
    public bool IsPaidSinglePc
        => RequestKind is LicenseKind.SingleComputerYear or LicenseKind.SingleComputerPerpetual or LicenseKind.SingleComputerTenPack;

    /// <summary>
    /// Payment kinds replace the submit section; trial, site and general-question kinds keep it.
    /// </summary>
    public bool ShowSubmitSection => !IsPaidSinglePc;

    public bool ShowSubmitHeading => ShowSubmitSection && !ShowMessageField;

    public string PayAndSubmitTitle => IsPaidSinglePc ? "Make Payment" : "Submit";

    public string SubmitHelpText =>
        !IsSiteRequest
            ? (IsGeneralQuestion
                ? "Enter your question, then click SUBMIT. A confirmation is emailed to you."
                : "Single-PC requests are sent securely to QuameNix.")
            : "Enter seat count and a message, then click Contact Sales. A confirmation is emailed to you.";

    public string SiteMessage
    {
        get => _siteMessage;
        set
        {
            // A null value is stored as empty, so the later whitespace checks never see null.
            if (SetProperty(ref _siteMessage, value ?? string.Empty))
                UpdateMailto();
        }
    }
    /// <summary>
    /// Radio-button bridges: only a true value changes the kind, so the false write from the radio
    /// being cleared is ignored.
    /// </summary>
    public bool IsTrialKindSelected
    {
        get => RequestKind == LicenseKind.SingleComputerFreeTrial;
        set { if (value) RequestKind = LicenseKind.SingleComputerFreeTrial; }
    }

    public bool IsYearKindSelected
    {
        get => RequestKind == LicenseKind.SingleComputerYear;
        set { if (value) RequestKind = LicenseKind.SingleComputerYear; }
    }

    public bool IsPerpetualKindSelected
    {
        get => RequestKind == LicenseKind.SingleComputerPerpetual;
        set { if (value) RequestKind = LicenseKind.SingleComputerPerpetual; }
    }

    public bool IsTenPackKindSelected
    {
        get => RequestKind == LicenseKind.SingleComputerTenPack;
        set { if (value) RequestKind = LicenseKind.SingleComputerTenPack; }
    }

    /// <summary>
    /// Selecting the site option keeps SiteLicenseOneYear if it is already chosen; otherwise it
    /// switches to plain SiteLicense.
    /// </summary>
    public bool IsSiteKindSelected
    {
        get => RequestKind.IsSiteLicense();
        set { if (value && !RequestKind.IsSiteLicense()) RequestKind = LicenseKind.SiteLicense; }
    }

    public bool IsGeneralQuestionSelected
    {
        get => RequestKind.IsGeneralQuestion();
        set { if (value && !RequestKind.IsGeneralQuestion()) RequestKind = LicenseKind.GeneralQuestion; }
    }

    public string CustomerEmail
    {
        get => _customerEmail;
        // Name and email do not affect tax, so they refresh validation without voiding the
        // validated address.
        set { if (SetProperty(ref _customerEmail, value ?? string.Empty)) CustomerInfoChanged(); }
    }

    public string FullName
    {
        get => _fullName;
        set { if (SetProperty(ref _fullName, value ?? string.Empty)) CustomerInfoChanged(); }
    }

    public string Address
    {
        get => _address;
        // Address fields feed tax, so any change voids the earlier validation and tax amount.
        set { if (SetProperty(ref _address, value ?? string.Empty)) CustomerInfoChanged(addressChanged: true); }
    }

    public string City
    {
        get => _city;
        set { if (SetProperty(ref _city, value ?? string.Empty)) CustomerInfoChanged(addressChanged: true); }
    }

    public string State
    {
        get => _state;
        set { if (SetProperty(ref _state, value ?? string.Empty)) CustomerInfoChanged(addressChanged: true); }
    }

    public string Zip
    {
        get => _zip;
        set { if (SetProperty(ref _zip, value ?? string.Empty)) CustomerInfoChanged(addressChanged: true); }
    }

    public IReadOnlyList<string> Countries => PostalRegions.Countries;

    public ObservableCollection<RegionOption> StateChoices
    {
        get => _stateChoices;
        private set => SetProperty(ref _stateChoices, value);
    }

    /// <summary>
    /// Setting a new country also checks that the saved state still belongs to it, then swaps the
    /// region list and voids the address.
    /// </summary>
    public string Country
    {
        get => _country;
        set
        {
            // Blank input falls back to "United States"; other input is trimmed, so " Canada " and
            // "Canada" are the same value.
            var country = string.IsNullOrWhiteSpace(value) ? PostalRegions.DefaultCountry : value.Trim();
            if (!SetProperty(ref _country, country))
                return;

            // The current state is normalized for the new country; when the country has a region
            // list and the result is not on it, the state is cleared so no foreign region is
            // carried over.
            var normalized = PostalRegions.NormalizeRegion(country, _state);
            var current = PostalRegions.RegionsFor(country);
            if (current.Count > 0 && !PostalRegions.IsListedRegion(country, normalized))
                normalized = string.Empty;
            if (!string.Equals(_state, normalized, StringComparison.Ordinal))
            {
                // The field is written directly rather than through State so CustomerInfoChanged
                // runs once, at the end, instead of twice.
                _state = normalized;
                OnPropertyChanged(nameof(State));
            }
            StateChoices = new ObservableCollection<RegionOption>(current);
            CustomerInfoChanged(addressChanged: true);
        }
    }

    public bool ShowStateList => PostalRegions.HasRegionList(Country);
    public bool ShowStateText => !ShowStateList;
    /// <summary>
    /// Canada and Australia get fixed labels; any other country says "State:" only when a region
    /// list exists for it.
    /// </summary>
    public string StateLabel => Country switch
    {
        "Canada" => "Province:",
        "Australia" => "State:",
        _ => ShowStateList ? "State:" : "State / region:"
    };
    public string ZipLabel => string.Equals(Country, PostalRegions.DefaultCountry, StringComparison.OrdinalIgnoreCase)
        ? "ZIP:"
        : "Postal code:";

    /// <summary>
    /// Only the three paid single-PC kinds have a price; every other kind costs zero, which keeps
    /// them out of the pay section.
    /// </summary>
    public decimal Cost => RequestKind switch
    {
        LicenseKind.SingleComputerYear => _yearPrice,
        LicenseKind.SingleComputerPerpetual => _perpetualPrice,
        LicenseKind.SingleComputerTenPack => _packPrice,
        _ => 0m
    };

    public decimal TaxAmount
    {
        get => _taxAmount;
        private set
        {
            if (SetProperty(ref _taxAmount, value))
            {
                OnPropertyChanged(nameof(TaxDisplay));
                OnPropertyChanged(nameof(TotalPrice));
                OnPropertyChanged(nameof(TotalDisplay));
            }
        }
    }

    /// <summary>
    /// Recomputed on every read from the current price and the last tax amount, so it is only as
    /// current as the last validation.
    /// </summary>
    public decimal TotalPrice => Cost + TaxAmount;
    /// <summary>
    /// The "C" format uses the current culture, so the currency symbol and separators follow the
    /// user's regional settings.
    /// </summary>
    public string CostDisplay => Cost.ToString("C");
    public string TaxDisplay => TaxAmount.ToString("C");
    public string TotalDisplay => TotalPrice.ToString("C");

    public bool AddressValidated
    {
        get => _addressValidated;
        private set
        {
            if (SetProperty(ref _addressValidated, value))
            {
                OnPropertyChanged(nameof(CanPayWithStripe));
                OnPropertyChanged(nameof(CanSubmitRequest));
                PayWithStripeCommand.RaiseCanExecuteChanged();
                SubmitRequestCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string TaxMessage
    {
        get => _taxMessage;
        private set => SetProperty(ref _taxMessage, value);
    }

    /// <summary>
    /// Validation needs exactly the fields required for a request, and is never possible in the
    /// status view.
    /// </summary>
    public bool CanValidateAddress => IsUserInfoComplete;
    public bool IsCustomerEmailValid
        => System.Text.RegularExpressions.Regex.IsMatch(CustomerEmail.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    /// <summary>
    /// An empty email shows no error, so the form does not complain before anything is typed;
    /// completeness is enforced by IsUserInfoComplete instead.
    /// </summary>
    public string EmailValidationMessage
        => string.IsNullOrWhiteSpace(CustomerEmail) || IsCustomerEmailValid ? string.Empty : "Enter a valid email address.";
    public bool ShowEmailValidation => !string.IsNullOrWhiteSpace(EmailValidationMessage);

    public string NameValidationMessage
        => string.IsNullOrWhiteSpace(FullName) || IsProperName(FullName)
            ? string.Empty
            : "Enter a first and last name, using letters.";
    public bool ShowNameValidation => NameValidationMessage.Length > 0;

    public string AddressValidationMessage
        => string.IsNullOrWhiteSpace(Address) || IsProperStreet(Address)
            ? string.Empty
            : "Enter a street address that includes a number.";
    public bool ShowAddressValidation => AddressValidationMessage.Length > 0;

    public string CityValidationMessage
        => string.IsNullOrWhiteSpace(City) || IsProperCity(City)
            ? string.Empty
            : "Enter a city name using letters.";
    public bool ShowCityValidation => CityValidationMessage.Length > 0;

    /// <summary>
    /// No message when the region is valid or when address, city and state are all blank.
    /// Otherwise, list countries get "Select a state." or "Select a state from the list.", and
    /// free-text countries complain only about a non-blank invalid value.
    /// </summary>
    public string StateValidationMessage
        => IsProperRegion(Country, State) || (string.IsNullOrWhiteSpace(Address)
            && string.IsNullOrWhiteSpace(City) && string.IsNullOrWhiteSpace(State))
                ? string.Empty
                : ShowStateList
                    ? (string.IsNullOrWhiteSpace(State)
                        ? "Select a state."
                        : "Select a state from the list.")
                    : (string.IsNullOrWhiteSpace(State)
                        ? string.Empty
                        : "Enter a state or region.");
    public bool ShowStateValidation => StateValidationMessage.Length > 0;

    public string ZipValidationMessage
        => string.IsNullOrWhiteSpace(Zip) || PostalRegions.IsValidPostalCode(Country, Zip)
            ? string.Empty
            : string.Equals(Country, PostalRegions.DefaultCountry, StringComparison.OrdinalIgnoreCase)
                ? "Enter a 5-digit ZIP code."
                : "Enter a valid postal code.";
    public bool ShowZipValidation => ZipValidationMessage.Length > 0;
    /// <summary>
    /// Every field must pass its own rule; an empty field fails here even though its own message
    /// stays blank.
    /// </summary>
    public bool IsUserInfoComplete =>
        !IsStatusView
        && IsCustomerEmailValid
        && IsProperName(FullName)
        && IsProperStreet(Address)
        && IsProperCity(City)
        && IsProperRegion(Country, State)
        && PostalRegions.IsValidPostalCode(Country, Zip);

    public bool HasRequiredUserInfo => IsUserInfoComplete;

    /// <summary>
    /// Needs at least two space-separated words, each two or more characters, starting with a
    /// letter and using only letters, hyphens, apostrophes and periods; "Ab Cd" passes, "A Cd" and
    /// a single word fail.
    /// </summary>
    private static bool IsProperName(string value)
    {
        var parts = value.Trim().Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return false;
        foreach (var part in parts)
        {
            if (part.Length < 2
                || !part.All(c => char.IsLetter(c) || c is '-' or '\'' or '.' or '’')
                || !char.IsLetter(part[0]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// After trimming, needs five or more characters with at least one letter and one digit; "12
    /// Main" passes, while "Main St" fails for lack of a digit.
    /// </summary>
    private static bool IsProperStreet(string value)
    {
        var text = value.Trim();
        return text.Length >= 5 && text.Any(char.IsLetter) && text.Any(char.IsDigit);
    }

    /// <summary>
    /// Needs two or more characters, at least one letter, and only letters, spaces, hyphens,
    /// apostrophes and periods; any digit fails.
    /// </summary>
    private static bool IsProperCity(string value)
    {
        var text = value.Trim();
        return text.Length >= 2
            && text.Any(char.IsLetter)
            && text.All(c => char.IsLetter(c) || char.IsWhiteSpace(c)
                || c is '-' or '\'' or '.' or '’');
    }

    /// <summary>
    /// Countries with a region list accept only listed regions; other countries accept free text
    /// under the same character rules as a city.
    /// </summary>
    private static bool IsProperRegion(string country, string value)
    {
        if (PostalRegions.HasRegionList(country))
            return PostalRegions.IsListedRegion(country, value);

        var text = value.Trim();
        return text.Length >= 2 && text.Any(char.IsLetter)
            && text.All(c => char.IsLetter(c) || char.IsWhiteSpace(c) || c is '-' or '\'' or '.' or '’');
    }

    /// <summary>
    /// Site kinds also need two or more seats; other kinds ignore the seat count.
    /// </summary>
    public bool CanSubmitRequest =>
        !IsStatusView
        && !string.IsNullOrWhiteSpace(RequestCode)
        && HasRequiredUserInfo
        && (!RequestKind.IsSiteLicense() || SeatCount >= 2);

    /// <summary>
    /// Explains the seat rule only for site kinds below two seats, for example after the seat text
    /// is cleared to zero.
    /// </summary>
    public string SeatCountMessage
    {
        get
        {
            if (!RequestKind.IsSiteLicense() || SeatCount >= 2)
                return string.Empty;
            return "A site license is 2 or more seats. For one seat, change the request to Single PC Perpetual.";
        }
    }

    public bool ShowSeatCountMessage => SeatCountMessage.Length > 0;

    /// <summary>
    /// Keeps only digits from the input. Kinds with a fixed seat count are pinned to "1"; editable
    /// kinds parse the digits into the seat count and rebuild the request code.
    /// </summary>
    public string SeatCountText
    {
        get => _seatCountText;
        set
        {
            // For example "1a2" becomes "12"; empty input becomes "" for an editable count, so the
            // box can be cleared while typing, or "1" otherwise.
            var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length == 0)
                digits = IsSeatCountEditable ? string.Empty : "1";
            // A result equal to the stored text stops here, so re-entering the same value neither
            // rebuilds the code nor raises notices.
            if (!SetProperty(ref _seatCountText, digits))
                return;

            if (!IsSeatCountEditable)
            {
                _seatCount = 1;
                // The filtered text is written first and then forced back to "1", so for a fixed
                // count typing "5" shows briefly and is then corrected.
                if (_seatCountText != "1")
                    SetProperty(ref _seatCountText, "1");
            }
            else
            {
                // A parse failure, such as a digit string too long for an int, gives zero, and
                // zero fails the site seat rule.
                _seatCount = int.TryParse(digits, out var parsed) ? Math.Max(0, parsed) : 0;
            }

            GenerateRequest();
            NotifySeatCount();
        }
    }

    /// <summary>
    /// Clamped at zero for callers, although SeatCountText and SyncSeatCountForKind never store a
    /// negative value.
    /// </summary>
    public int SeatCount => Math.Max(0, _seatCount);

    /// <summary>
    /// Non-site kinds always use one seat; switching to a site kind with fewer than two seats
    /// starts at 10, while an existing count of two or more is kept.
    /// </summary>
    private void SyncSeatCountForKind()
    {
        if (!RequestKind.IsSiteLicense())
        {
            _seatCount = 1;
            _seatCountText = "1";
        }
        else if (_seatCount < 2)
        {
            _seatCount = 10;
            _seatCountText = "10";
        }
        // The fields were written directly, so the text box and every seat-dependent property are
        // notified here.
        OnPropertyChanged(nameof(SeatCountText));
        NotifySeatCount();
    }

    private void NotifySeatCount()
    {
        OnPropertyChanged(nameof(SeatCount));
        OnPropertyChanged(nameof(SeatCountMessage));
        OnPropertyChanged(nameof(ShowSeatCountMessage));
        OnPropertyChanged(nameof(CanSubmitRequest));
        SubmitRequestCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// One entry point for every customer field change: it voids the address when asked, refreshes
    /// all validation messages and guards, and rebuilds the mail link, which quotes the customer
    /// details.
    /// </summary>
    private void CustomerInfoChanged(bool addressChanged = false)
    {
        if (addressChanged)
            InvalidateAddress();
        OnPropertyChanged(nameof(IsCustomerEmailValid));
        OnPropertyChanged(nameof(EmailValidationMessage));
        OnPropertyChanged(nameof(ShowEmailValidation));
        OnPropertyChanged(nameof(NameValidationMessage));
        OnPropertyChanged(nameof(ShowNameValidation));
        OnPropertyChanged(nameof(AddressValidationMessage));
        OnPropertyChanged(nameof(ShowAddressValidation));
        OnPropertyChanged(nameof(CityValidationMessage));
        OnPropertyChanged(nameof(ShowCityValidation));
        OnPropertyChanged(nameof(StateValidationMessage));
        OnPropertyChanged(nameof(ShowStateValidation));
        OnPropertyChanged(nameof(ZipValidationMessage));
        OnPropertyChanged(nameof(ShowZipValidation));
        OnPropertyChanged(nameof(ShowStateList));
        OnPropertyChanged(nameof(ShowStateText));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(ZipLabel));
        OnPropertyChanged(nameof(IsUserInfoComplete));
        OnPropertyChanged(nameof(CanValidateAddress));
        OnPropertyChanged(nameof(HasRequiredUserInfo));
        OnPropertyChanged(nameof(CanSubmitRequest));
        OnPropertyChanged(nameof(CanPayWithStripe));
        ValidateAddressCommand.RaiseCanExecuteChanged();
        SubmitRequestCommand.RaiseCanExecuteChanged();
        PayWithStripeCommand.RaiseCanExecuteChanged();
        DownloadManualRequestCommand.RaiseCanExecuteChanged();
        UpdateMailto();
    }

    /// <summary>
    /// Clears validation and tax together so a stale tax amount can never be paid against a changed
    /// address or price.
    /// </summary>
    private void InvalidateAddress()
    {
        _taxLookup++;
        AddressValidated = false;
        _taxRate = 0;
        TaxAmount = 0;
        TaxMessage = "Enter your address, then validate it.";
        OnPropertyChanged(nameof(TotalPrice));
        OnPropertyChanged(nameof(TotalDisplay));
    }

    /// <summary>
    /// Values are trimmed and the state normalized for the country; cost, tax, total and rate come
    /// from the last validation, so they are all zero until ValidateAddressAsync succeeds.
    /// </summary>
    private LicenseCustomerInfo BuildCustomerInfo() => new()
    {
        Email = CustomerEmail.Trim(),
        FullName = FullName.Trim(),
        Address = Address.Trim(),
        City = City.Trim(),
        State = PostalRegions.NormalizeRegion(Country, State),
        Zip = Zip.Trim(),
        Country = Country.Trim(),
        Cost = Cost,
        Tax = TaxAmount,
        Total = TotalPrice,
        TaxRate = _taxRate
    };

    /// <summary>
    /// Runs the tax lookup on a worker thread and then, back on the UI thread, stores the
    /// validation result, tax and rate, and rebuilds the request code with them; a result that an
    /// address change overtook is dropped.
    /// </summary>
    private async Task ValidateAddressAsync()
    {
        if (!CanValidateAddress)
        {
            TaxMessage = "Complete all user and address fields first.";
            return;
        }

        TaxMessage = "Validating address and calculating tax…";
        // Cleared before the lookup so payment stays disabled while the result is pending.
        AddressValidated = false;
        var lookup = ++_taxLookup;
        var result = await Task.Run(() => LicenseManagerClient.CalculateTax(BuildCustomerInfo()));
        if (lookup != _taxLookup)
            return;
        AddressValidated = result.Ok;
        // A failed lookup zeroes tax and rate, so the total falls back to the bare price.
        TaxAmount = result.Ok ? result.Tax : 0m;
        _taxRate = result.Ok ? result.Rate : 0m;
        TaxMessage = result.Message;
        // The request code embeds customer information including tax, so it is rebuilt after every
        // validation.
        GenerateRequest();
    }

    private static string FormatPrice(decimal amount) => amount.ToString("C");

    /// <summary>
    /// Fetches published settings on a worker thread without awaiting them; the results are applied
    /// on the UI thread through the dispatcher, and nothing happens if no application is running.
    /// </summary>
    private void LoadPublishedPrices()
    {
        Task.Run(() =>
        {
            var settings = LicenseManagerClient.GetAppSettings(_license.ApplicationName);
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // An unreachable server turns off paid licensing, which may also move the
                // selection to the free trial through the PaidLicensesAvailable setter.
                PaidLicensesAvailable = settings.Reachable;
                if (settings.Reachable && settings.YearPrice > 0)
                    _yearPrice = settings.YearPrice;
                if (settings.Reachable && settings.PerpetualPrice > 0)
                    _perpetualPrice = settings.PerpetualPrice;
                if (settings.Reachable && settings.PackPrice > 0)
                    _packPrice = settings.PackPrice;
                if (settings.Reachable)
                {
                    ShowYearLicense = settings.YearEnabled;
                    ShowPerpetualLicense = settings.PerpetualEnabled;
                    ShowPackLicense = settings.PackEnabled;
                    OnPropertyChanged(nameof(ShowYearLicense));
                    OnPropertyChanged(nameof(ShowPerpetualLicense));
                    OnPropertyChanged(nameof(ShowPackLicense));
                    // The kind list is rebuilt only with reachable settings, since disabled kinds
                    // must be removed and EnsureOfferedKind may need to pick another kind.
                    RebuildRequestKinds();
                }
                if (settings.Reachable && settings.TrialDurationDays > 0)
                    _trialDurationDays = settings.TrialDurationDays;
                OnPropertyChanged(nameof(Cost));
                OnPropertyChanged(nameof(CostDisplay));
                OnPropertyChanged(nameof(TotalDisplay));
                OnPropertyChanged(nameof(YearKindLabel));
                OnPropertyChanged(nameof(PerpetualKindLabel));
                OnPropertyChanged(nameof(PackKindLabel));
                OnPropertyChanged(nameof(TrialDurationLabel));
                OnPropertyChanged(nameof(StripeButtonLabel));
                OnPropertyChanged(nameof(ShowPaySection));
            });
        });
    }

    /// <summary>
    /// Ensures the request view has a current code, and therefore a mail link, before one is used;
    /// in the status view it does nothing.
    /// </summary>
    public void EnsureSupportMailto()
    {
        if (!IsStatusView)
            GenerateRequest();
    }

    /// <summary>
    /// Must be paired with StopLiveCountdown, because the running timer keeps refreshing this view
    /// model once a second.
    /// </summary>
    public void StartLiveCountdown() => _countdownTimer.Start();

    public void StopLiveCountdown() => _countdownTimer.Stop();

    /// <summary>
    /// Refreshes status first, because the kind list and the view choice depend on it; the request
    /// view then gets a code if it has none, or a rebuilt mail link otherwise.
    /// </summary>
    public void RefreshFromService()
    {
        RefreshStatusOnly();
        RebuildRequestKinds();
        if (IsRequestView && string.IsNullOrWhiteSpace(RequestCode))
            GenerateRequest();
        else if (IsRequestView)
            UpdateMailto();
    }

    /// <summary>
    /// Reads the service status and maps it to the view choice, header and status lines; it runs on
    /// every timer tick, so it must stay cheap and free of side effects on the stored license.
    /// </summary>
    private void RefreshStatusOnly()
    {
        // Brings the service's time-dependent status up to date so Remaining and AllowsAppUse
        // reflect the current moment.
        _license.RefreshStatusClock();
        var status = _license.Status;
        StatusCaption = status.Caption;
        OnPropertyChanged(nameof(CurrentLicenseHeader));
        // A status counts as a trial either by its UI kind or by its license kind.
        IsTrialStatus = status.UiKind == LicenseUiKind.Trial
                        || status.Kind is LicenseKind.Trial or LicenseKind.SingleComputerFreeTrial;
        IsExpiredBlocking = !status.AllowsAppUse;
        OnPropertyChanged(nameof(IsTrialStatus));
        OnPropertyChanged(nameof(IsExpiredBlocking));
        OnPropertyChanged(nameof(LicenseCheckRequestId));
        OnPropertyChanged(nameof(LicenseCheckRequestIdDisplay));
        OnPropertyChanged(nameof(ShowLicenseCheckRequestId));
        OnPropertyChanged(nameof(IssuedLicenseIdDisplay));
        OnPropertyChanged(nameof(ShowIssuedLicenseId));
        OnPropertyChanged(nameof(CopyableLicenseIdDisplay));
        OnPropertyChanged(nameof(ShowCopyableLicenseId));
        CopyLicenseCheckRequestIdCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(ShowPurchaseLicense));
        OnPropertyChanged(nameof(ShowRequestLicenseKey));
        OnPropertyChanged(nameof(ShowContinueButton));
        OnPropertyChanged(nameof(IsCurrentLicenseWarning));
        OnPropertyChanged(nameof(CanDismissWithoutValidLicense));
        OnPropertyChanged(nameof(CanRemoveLicense));
        RequestLicenseKeyCommand.RaiseCanExecuteChanged();
        RemoveLicenseCommand.RaiseCanExecuteChanged();
        DownloadManualRequestCommand.RaiseCanExecuteChanged();

        // Trial, ten-pack and site kinds still show the status view after they stop allowing use,
        // so their expired or seat-full text is visible.
        var blockedShown = status.Kind is LicenseKind.Trial or LicenseKind.SingleComputerFreeTrial
                           or LicenseKind.SingleComputerTenPack
                           or LicenseKind.SiteLicense or LicenseKind.SiteLicenseOneYear
                           && !status.AllowsAppUse;
        // The status view needs no reinstall mode, a usable license or one of the kinds above, and
        // a recognized license kind; for example, an expired one-year license goes to the request
        // view so a new license can be bought.
        var showStatus = !_reinstallMode
                         && (status.AllowsAppUse || blockedShown)
                         && status.Kind is LicenseKind.Trial or LicenseKind.SingleComputerFreeTrial
                         or LicenseKind.SingleComputerYear
                         or LicenseKind.SingleComputerPerpetual or LicenseKind.SiteLicense
                         or LicenseKind.SiteLicenseOneYear or LicenseKind.SingleComputerTenPack;
        IsStatusView = showStatus;
        OnPropertyChanged(nameof(ShowLicenseCheckRequestId));
        // The status view builds its mail link from the installed kind, quoting the larger of the
        // requested and the service's seat counts.
        if (showStatus && status.Kind is { } installedKind)
            MailtoUri = LicenseCodec.BuildMailtoUri(ApplicationName, installedKind, RequestCode, _license.ApplicationVersion, Math.Max(SeatCount, _license.SiteSeatCount));

        // In the request view only the caption and a possible maintenance message are updated; the
        // status lines stay as they were.
        if (!showStatus)
        {
            if (IsExpiredBlocking)
            {
                var isTrialKind = status.Kind is LicenseKind.Trial or LicenseKind.SingleComputerFreeTrial;
                // A blocked trial is always captioned "Trial expired", whatever caption the
                // service gave.
                StatusCaption = isTrialKind && (status.UiKind == LicenseUiKind.TrialExpired || !status.AllowsAppUse)
                    ? "Trial expired"
                    : status.Caption;
                OnPropertyChanged(nameof(CurrentLicenseHeader));

                // The maintenance state is found by the word "maintenance" in the status detail,
                // in any letter case.
                if (status.Detail.Contains("maintenance", StringComparison.OrdinalIgnoreCase))
                {
                    ApplySucceeded = false;
                    ApplyMessageIsError = true;
                    ApplyMessage = "License Manager is in maintenance. Please try your license request at another time.";
                }
            }

            return;
        }

        // A status view without a stored payload shows the unlicensed text, using the service
        // detail when there is one.
        if (status.Payload is null)
        {
            StatusTitle = "License Needed";
            StatusAccentBrush = RedBrush;
            StatusLine1 = string.IsNullOrWhiteSpace(status.Detail)
                ? "This product is not licensed."
                : status.Detail;
            StatusLine2 = "This session cannot continue until a license is obtained.";
            StatusSeatLine = string.Empty;
            ShowThankYou = false;
            return;
        }

        var payload = status.Payload;
        // The first-install time is preferred; the issue time is used when none was recorded. Both
        // are shown in local time.
        var purchaseDate = payload.FirstInstalledUtc ?? payload.IssuedUtc;
        var purchaseText = purchaseDate.ToLocalTime().ToString("d MMM yyyy h:mm tt");
        StatusSeatLine = string.Empty;

        switch (payload.Kind)
        {
            case LicenseKind.SingleComputerTenPack:
                // A blocked ten-pack with all seats taken shows the seat-limit text; a blocked
                // ten-pack with seats free falls through to the licensed text below.
                if (!status.AllowsAppUse && _license.SiteSeatsFull)
                {
                    StatusTitle = "Not licensed";
                    StatusAccentBrush = RedBrush;
                    StatusLine1 = SeatLimitMessage;
                    StatusLine2 = string.Empty;
                    StatusSeatLine = string.Empty;
                    ShowThankYou = false;
                    break;
                }

                StatusTitle = "Site 10-Pack License";
                StatusAccentBrush = GreenBrush;
                StatusLine1 = $"This application was installed on {purchaseText}";
                StatusLine2 = $"is fully licensed as of {payload.IssuedUtc.ToLocalTime():d MMM yyyy h:mm tt}";
                StatusSeatLine = FormatSeatLine();
                ShowThankYou = true;
                break;
            case LicenseKind.SingleComputerPerpetual:
                StatusTitle = "Perpetual License";
                StatusAccentBrush = GreenBrush;
                StatusLine1 = $"This application was installed on {purchaseText}";
                StatusLine2 = $"is fully licensed as of {payload.IssuedUtc.ToLocalTime():d MMM yyyy h:mm tt}";
                StatusSeatLine = string.Empty;
                ShowThankYou = true;
                break;
            case LicenseKind.SiteLicense:
            case LicenseKind.SiteLicenseOneYear:
                // A blocked site license gives the seat-limit text only when the service reports
                // every seat taken.
                if (!status.AllowsAppUse)
                {
                    StatusTitle = "Not licensed";
                    StatusAccentBrush = RedBrush;
                    if (_license.SiteSeatsFull)
                    {
                        StatusLine1 = SeatLimitMessage;
                        StatusLine2 = string.Empty;
                    }
                    else
                    {
                        StatusLine1 = "This product is not licensed.";
                        StatusLine2 = "";
                    }
                    StatusSeatLine = string.Empty;
                    ShowThankYou = false;
                    break;
                }

                StatusTitle = payload.Kind == LicenseKind.SiteLicenseOneYear
                    ? "Site License (1 year)"
                    : "Site License";
                StatusAccentBrush = GreenBrush;
                StatusLine1 = $"Site license active as of {payload.IssuedUtc.ToLocalTime():d MMM yyyy h:mm tt}";
                StatusLine2 = string.Empty;
                StatusSeatLine = FormatSeatLine();
                ShowThankYou = true;
                break;
            // The one-year line counts down on each timer tick through FormatPeriodRemaining.
            case LicenseKind.SingleComputerYear:
                StatusTitle = "1 year License";
                StatusAccentBrush = GreenBrush;
                StatusLine1 = FormatPeriodRemaining("license", status.Remaining);
                StatusLine2 = $"License will expire on {payload.ExpiresUtc?.ToLocalTime():d MMM yyyy h:mm tt}";
                ShowThankYou = false;
                break;
            default:
                // Trial kinds and any other kind not handled above land here.
                if (!status.AllowsAppUse)
                {
                    StatusTitle = "Not licensed";
                    StatusAccentBrush = RedBrush;
                    StatusLine1 = "This product is not licensed.";
                    StatusLine2 = "";
                    ShowThankYou = false;
                    break;
                }

                // Trials use the red accent even while active, so the remaining time stands out.
                StatusTitle = payload.Kind == LicenseKind.SingleComputerFreeTrial
                    ? "Single PC Trial (FREE)"
                    : "7-day Trial";
                StatusAccentBrush = RedBrush;
                StatusLine1 = AppendLicenseId(FormatTrialRemaining(status.Remaining));
                StatusLine2 = $"Trial started {purchaseText}. Expires {payload.ExpiresUtc?.ToLocalTime():d MMM yyyy h:mm tt}.";
                ShowThankYou = false;
                break;
        }
    }

    /// <summary>
    /// Builds the seat line from the service counts, counting this computer as one used seat when
    /// the count reads zero but use is allowed.
    /// </summary>
    private string FormatSeatLine()
    {
        var total = Math.Max(0, _license.SiteSeatCount);
        var used = Math.Max(0, _license.SiteSeatsUsed);
        // For example a total of 10 with 0 reported used on a working license gives "1 seat
        // assigned (9 remaining)".
        if (used == 0 && _license.Status.AllowsAppUse)
            used = 1;
        var remaining = Math.Max(0, total - used);
        // A full pool returns the limit text instead; for example 10 of 10 used gives zero
        // remaining. A total of zero never triggers this branch.
        if (total > 0 && (remaining == 0 || _license.SiteSeatsFull))
            return SeatLimitMessage;
        var noun = used == 1 ? "seat" : "seats";
        return $"{used} {noun} assigned ({remaining} remaining)";
    }

    private static string FormatTrialRemaining(TimeSpan? remaining)
        => FormatPeriodRemaining("trial", remaining);

    /// <summary>
    /// When an issued ID exists, trailing periods and spaces are trimmed and " on License ID" is
    /// appended; for example "Your trial has 5 days remaining." becomes "Your trial has 5 days
    /// remaining on License ID".
    /// </summary>
    private string AppendLicenseId(string line)
    {
        var id = _license.IssuedLicenseId;
        if (id.StartsWith("req_", StringComparison.OrdinalIgnoreCase))
            id = id["req_".Length..];
        return string.IsNullOrWhiteSpace(id)
            ? line
            : line.TrimEnd('.', ' ') + " on License ID";
    }

    /// <summary>
    /// Chooses the unit from the remaining time and always rounds up, so the count never shows less
    /// than what is left; null or non-positive time reads as expired.
    /// </summary>
    private static string FormatPeriodRemaining(string noun, TimeSpan? remaining)
    {
        if (remaining is null || remaining <= TimeSpan.Zero)
            return $"Your {noun} has expired.";

        if (remaining.Value.TotalMinutes < 60)
        {
            // For example 30.2 minutes gives 31 and "about 31 minutes", and 0.5 minutes gives 1
            // and the "less than 1 minute" wording.
            var minutes = Math.Max(1, (int)Math.Ceiling(remaining.Value.TotalMinutes));
            return minutes == 1
                ? $"Your {noun} has less than 1 minute remaining."
                : $"Your {noun} has about {minutes} minutes remaining.";
        }

        // Rounding days up sends anything up to exactly one day to the hours branch; for example
        // 20 hours gives days 1 and "about 20 hours", and 26 hours gives days 2 and "2 days
        // remaining".
        var days = (int)Math.Ceiling(remaining.Value.TotalDays);
        if (days <= 1)
        {
            var hours = Math.Max(1, (int)Math.Ceiling(remaining.Value.TotalHours));
            return hours == 1
                ? $"Your {noun} has less than 1 hour remaining."
                : $"Your {noun} has about {hours} hours remaining.";
        }

        return $"Your {noun} has {days} days remaining.";
    }

    /// <summary>
    /// Loads saved details into the form through the public setters, so validation and address
    /// invalidation run as if the user had typed them.
    /// </summary>
    private void PrefillFromUserInfo()
    {
        CustomerEmail = ReadUserInfo("email");
        FullName = ReadUserInfo("fullname");
        Address = ReadUserInfo("address");
        City = ReadUserInfo("city");
        var savedCountry = ReadUserInfo("country");
        // Country is set before State because the Country setter clears any state not listed for
        // the new country.
        Country = string.IsNullOrWhiteSpace(savedCountry) ? PostalRegions.DefaultCountry : savedCountry;
        State = PostalRegions.NormalizeRegion(Country, ReadUserInfo("state"));
        Zip = ReadUserInfo("zip");
        if (!IsStatusView)
            GenerateRequest();
    }

    /// <summary>
    /// Reads one string value from the per-user registry userinfo key; a missing key, a missing
    /// value, a non-string value or any error gives an empty string.
    /// </summary>
    private static string ReadUserInfo(string name)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\DALRIRIO\userinfo");
            return key?.GetValue(name) as string ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Reuses the existing call log window while it is visible; a closed window is replaced with a
    /// new one.
    /// </summary>
    private void ShowCallLog()
    {
        if (_callLogWindow is { IsVisible: true })
        {
            _callLogWindow.Activate();
            return;
        }

        _callLogWindow = new LmCallLogWindow();
        // The owner is the window bound to this view model, so the log stays above it; when none
        // is found the log opens unowned.
        var owner = Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(window => ReferenceEquals(window.DataContext, this));
        if (owner is not null)
            _callLogWindow.Owner = owner;
        _callLogWindow.Show();
    }

    /// <summary>
    /// Saves the request as a text file for sending by hand; it needs complete user details and a
    /// fresh request code, and reports the result through the apply message.
    /// </summary>
    private void DownloadManualRequest()
    {
        if (IsStatusView)
            return;

        if (!HasRequiredUserInfo)
        {
            ApplySucceeded = false;
            ApplyMessage = "Enter the user information in step 2 before saving a manual request.";
            return;
        }

        // The code is regenerated so the file quotes the current kind, seats and details.
        GenerateRequest();
        if (string.IsNullOrWhiteSpace(RequestCode))
        {
            ActionNotice = string.Empty;
            ApplySucceeded = false;
            ApplyMessage = "A license request could not be created.";
            return;
        }

        // Characters not allowed in file names become hyphens, so the suggested file name is
        // always valid.
        var safeName = string.Concat(ApplicationName.Select(ch =>
            Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch));
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
        var dialog = new SaveFileDialog
        {
            Title = "Save manual license request",
            FileName = $"{safeName}-license-request-{timestamp}.txt",
            Filter = "Text (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".txt",
            AddExtension = true
        };

        var owner = Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(window => ReferenceEquals(window.DataContext, this));
        // Showing the dialog with an owner keeps it modal to the licensing window; a cancelled
        // dialog returns without any message.
        var ok = owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        if (ok != true)
            return;

        File.WriteAllText(dialog.FileName, BuildManualRequestText(), Encoding.UTF8);
        ClearActionNotice();
        ApplySucceeded = true;
        ApplyMessage = "Manual license request saved. Email that file to support@vendor.example.";
    }

    /// <summary>
    /// Builds the same field layout as the site and question mail body, with CRLF line endings and
    /// a closing line asking for the file to be emailed.
    /// </summary>
    private string BuildManualRequestText()
    {
        var siteMessage = string.IsNullOrWhiteSpace(SiteMessage) ? "(none)" : SiteMessage.Trim();

        return $"Application: {ApplicationName}\r\n"
               + $"Application version: {_license.ApplicationVersion}\r\n"
               + $"License type: {LicenseCodec.FormatRequestKindLabel(RequestKind)}\r\n"
               + $"Seat count: {SeatCount}\r\n"
               + $"Message: {siteMessage}\r\n\r\n"
               + $"Full name: {FullName}\r\n"
               + $"Email: {CustomerEmail}\r\n"
               + $"Address: {Address}\r\n"
               + $"City: {City}\r\n"
               + $"State: {State}\r\n"
               + $"ZIP: {Zip}\r\n"
               + $"Country: {Country}\r\n\r\n"
               + "License request code:\r\n"
               + RequestCode
               + "\r\n\r\nEmail this file to support@vendor.example.\r\n";
    }

    /// <summary>
    /// Deletes the stored license and switches to the request form; reinstall mode makes the
    /// refresh keep the request view even if the status still looks licensed.
    /// </summary>
    private void RemoveLicense()
    {
        if (!CanRemoveLicense)
            return;

        _license.RemoveStoredLicense();
        _reinstallMode = true;
        ShowLicenseRequestSection = true;
        LicenseKey = string.Empty;
        ApplyMessage = string.Empty;
        ApplySucceeded = false;
        ClearActionNotice();
        _onChanged?.Invoke();
        RefreshFromService();
    }

    public void ClearActionNotice()
    {
        ActionNotice = string.Empty;
    }

    /// <summary>
    /// Forces a check with the license server, refreshes the view, and reports one of three
    /// outcomes in the action notice: licensed, seats full or not licensed.
    /// </summary>
    private void CheckLicenseWithManager()
    {
        CopyNotice = string.Empty;
        _license.CheckOnKeyClick();
        RefreshFromService();
        var status = _license.Status;
        ActionNotice = status.AllowsAppUse
            ? "License check completed. This product is licensed."
            : _license.SiteSeatsFull
                ? "License check completed. The maximum number of seats has been reached."
                : "License check completed. This product is not licensed.";
        _onChanged?.Invoke();
    }

    /// <summary>
    /// Copies whichever ID is on screen; a clipboard failure is ignored and leaves no notice.
    /// </summary>
    private void CopyLicenseCheckRequestId()
    {
        if (string.IsNullOrWhiteSpace(CopyableLicenseIdDisplay))
            return;

        try
        {
            Clipboard.SetText(CopyableLicenseIdDisplay);
            ClearActionNotice();
            CopyNotice = "Copied License ID to clipboard";
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }
    }

    /// <summary>
    /// The fields are written directly to skip the RequestKind setter's side effects, since
    /// BeginReinstall regenerates the code anyway; if perpetual is not offered, EnsureOfferedKind
    /// there picks another kind.
    /// </summary>
    private void BeginPurchase()
    {
        _requestKind = LicenseKind.SingleComputerPerpetual;
        OnPropertyChanged(nameof(RequestKind));
        _seatCount = 1;
        _seatCountText = "1";
        OnPropertyChanged(nameof(SeatCount));
        OnPropertyChanged(nameof(SeatCountText));
        BeginReinstall();
    }

    /// <summary>
    /// Enters the request form in reinstall mode: the view is switched before rebuilding the kinds
    /// so the full list is offered, and the request code is generated last.
    /// </summary>
    private void BeginReinstall()
    {
        ClearActionNotice();
        _reinstallMode = true;
        ShowLicenseRequestSection = true;
        LicenseKey = string.Empty;
        ApplyMessage = string.Empty;
        IsStatusView = false;
        RebuildRequestKinds();
        GenerateRequest();
    }

    /// <summary>
    /// The guidance text is set after BeginReinstall, which clears the apply message, and is marked
    /// as success so it is not styled as an error.
    /// </summary>
    private void BeginRequestLicenseKey()
    {
        ClearActionNotice();
        BeginReinstall();
        ApplyMessage = "Choose a request type and enter your email. Paid licenses: pay with Stripe, then click SUBMIT. One free trial is allowed per computer. After it expires, a paid license is required.";
        ApplySucceeded = true;
    }

    /// <summary>
    /// Only the three published paid kinds can be disabled; every other kind, including the free
    /// trial, is always offered.
    /// </summary>
    private bool KindIsOffered(LicenseKind kind) => kind switch
    {
        LicenseKind.SingleComputerYear => ShowYearLicense,
        LicenseKind.SingleComputerPerpetual => ShowPerpetualLicense,
        LicenseKind.SingleComputerTenPack => ShowPackLicense,
        _ => true
    };

    /// <summary>
    /// Keeps the current kind when it is offered and in the list, or when the list is empty;
    /// otherwise it picks the first offered kind in a fixed order, which is always
    /// SingleComputerFreeTrial because that kind is always offered.
    /// </summary>
    private void EnsureOfferedKind()
    {
        if (KindIsOffered(RequestKind) && (RequestKinds.Count == 0 || RequestKinds.Contains(RequestKind)))
            return;
        foreach (var kind in new[]
        {
            LicenseKind.SingleComputerFreeTrial,
            LicenseKind.SingleComputerYear,
            LicenseKind.SingleComputerPerpetual,
            LicenseKind.SingleComputerTenPack,
            LicenseKind.SiteLicense,
            LicenseKind.GeneralQuestion
        })
        {
            if (KindIsOffered(kind))
            {
                RequestKind = kind;
                return;
            }
        }
    }

    /// <summary>
    /// Fills the kind list from the current status and published flags, then makes sure the
    /// selected kind is still valid and the seat count fits it.
    /// </summary>
    private void RebuildRequestKinds()
    {
        var currentKind = _license.Status.Kind;
        RequestKinds.Clear();

        // A working one-year license outside reinstall mode, with perpetual offered, gets only the
        // perpetual upgrade and no picker.
        if (!_reinstallMode
            && currentKind == LicenseKind.SingleComputerYear
            && _license.Status.AllowsAppUse
            && ShowPerpetualLicense)
        {
            ShowRequestKindPicker = false;
            RequestKinds.Add(LicenseKind.SingleComputerPerpetual);
            if (RequestKind != LicenseKind.SingleComputerPerpetual)
            {
                // The field is written directly so the upgrade path skips the setter's resets and
                // code regeneration.
                _requestKind = LicenseKind.SingleComputerPerpetual;
                OnPropertyChanged(nameof(RequestKind));
            }
            NotifyPayState();
            return;
        }

        // Trial, site and question kinds are always listed; the three paid kinds appear only when
        // published as enabled.
        ShowRequestKindPicker = true;
        RequestKinds.Add(LicenseKind.SingleComputerFreeTrial);
        if (ShowYearLicense) RequestKinds.Add(LicenseKind.SingleComputerYear);
        if (ShowPerpetualLicense) RequestKinds.Add(LicenseKind.SingleComputerPerpetual);
        if (ShowPackLicense) RequestKinds.Add(LicenseKind.SingleComputerTenPack);
        RequestKinds.Add(LicenseKind.SiteLicense);
        RequestKinds.Add(LicenseKind.GeneralQuestion);
        EnsureOfferedKind();
        SyncSeatCountForKind();
        OnPropertyChanged(nameof(IsSeatCountEditable));
        OnPropertyChanged(nameof(ShowSeatCountField));
        OnPropertyChanged(nameof(ShowMessageField));
        OnPropertyChanged(nameof(IsSiteRequest));
        OnPropertyChanged(nameof(IsGeneralQuestion));
        OnPropertyChanged(nameof(SubmitButtonLabel));
        OnPropertyChanged(nameof(SubmitButtonToolTip));
        OnPropertyChanged(nameof(PayAndSubmitTitle));
        OnPropertyChanged(nameof(IsPaidSinglePc));
        OnPropertyChanged(nameof(ShowSubmitSection));
        OnPropertyChanged(nameof(ShowSubmitHeading));
        OnPropertyChanged(nameof(SubmitHelpText));
        OnPropertyChanged(nameof(RequestTypeDescription));
        OnPropertyChanged(nameof(Cost));
        OnPropertyChanged(nameof(CostDisplay));
        OnPropertyChanged(nameof(IsTrialKindSelected));
        OnPropertyChanged(nameof(IsYearKindSelected));
        OnPropertyChanged(nameof(IsPerpetualKindSelected));
        OnPropertyChanged(nameof(IsSiteKindSelected));
        OnPropertyChanged(nameof(IsGeneralQuestionSelected));
        NotifyPayState();
    }

    private void NotifyPayState()
    {
        OnPropertyChanged(nameof(CanPayWithStripe));
        OnPropertyChanged(nameof(ShowPaySection));
        OnPropertyChanged(nameof(StripeButtonLabel));
        PayWithStripeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Does nothing in the status view. Otherwise it replaces the code with one built from the
    /// current kind, seats, email and customer information, which also rebuilds the mail link
    /// through the RequestCode setter.
    /// </summary>
    private void GenerateRequest()
    {
        if (IsStatusView)
            return;

        RequestCode = _license.CreateRequestCode(RequestKind, SeatCount, CustomerEmail, BuildCustomerInfo());
    }

    /// <summary>
    /// Without a code there is no link. Single-PC kinds use the codec's standard link, while site
    /// and question kinds get a full subject and body with the customer's details.
    /// </summary>
    private void UpdateMailto()
    {
        if (string.IsNullOrWhiteSpace(RequestCode))
        {
            MailtoUri = string.Empty;
            return;
        }

        if (!RequestKind.IsSiteLicense() && !RequestKind.IsGeneralQuestion())
        {
            MailtoUri = LicenseCodec.BuildMailtoUri(ApplicationName, RequestKind, RequestCode, _license.ApplicationVersion, SeatCount);
            return;
        }

        // The sender is "name <email>" when a name is entered, otherwise just the trimmed email.
        var who = string.IsNullOrWhiteSpace(FullName)
            ? CustomerEmail.Trim()
            : $"{FullName.Trim()} <{CustomerEmail.Trim()}>";
        var subject = RequestKind.IsGeneralQuestion()
            ? $"General question ({ApplicationName}) from {who}"
            : $"Site license ({ApplicationName}) from {who}";

        var message = string.IsNullOrWhiteSpace(SiteMessage)
            ? "(none)"
            : SiteMessage.Trim();

        var body = $"Application: {ApplicationName}\r\n"
                   + $"Application version: {_license.ApplicationVersion}\r\n"
                   + $"License type: {LicenseCodec.FormatRequestKindLabel(RequestKind)}\r\n"
                   + $"Seat count: {SeatCount}\r\n"
                   + $"Message: {message}\r\n\r\n"
                   + $"Full name: {FullName}\r\n"
                   + $"Email: {CustomerEmail}\r\n"
                   + $"Address: {Address}\r\n"
                   + $"City: {City}\r\n"
                   + $"State: {State}\r\n"
                   + $"ZIP: {Zip}\r\n"
                   + $"Country: {Country}\r\n\r\n"
                   + "License request code:\r\n"
                   + RequestCode;

        // Subject and body are percent-escaped with Uri.EscapeDataString, so spaces, line breaks
        // and symbols survive inside the mailto link.
        MailtoUri = "mailto:support@vendor.example"
                    + "?subject=" + Uri.EscapeDataString(subject)
                    + "&body=" + Uri.EscapeDataString(body);
    }

    /// <summary>
    /// Checks email and completeness, regenerates the code, applies kind rules, then sends. Site
    /// and question kinds are forwarded once; other kinds go through the retry path and each result
    /// flag is handled in order. The wait window is always dismissed in finally.
    /// </summary>
    private async Task SubmitRequestAsync()
    {
        if (!IsCustomerEmailValid)
        {
            ApplyMessage = "Enter a valid email address.";
            ApplySucceeded = false;
            return;
        }

        if (!CanSubmitRequest)
        {
            ApplyMessage = "Complete all user information fields before submitting.";
            ApplySucceeded = false;
            return;
        }

        // Regenerated before the kind checks so the code sent matches the current form.
        GenerateRequest();

        if (RequestKind.IsSiteLicense() && SeatCount < 2)
        {
            ApplySucceeded = false;
            ApplyMessage = SeatCountMessage;
            return;
        }

        if (RequestKind.IsGeneralQuestion() && string.IsNullOrWhiteSpace(SiteMessage))
        {
            ApplySucceeded = false;
            ApplyMessage = "Enter your question before submitting.";
            return;
        }

        var waitMessage = RequestKind.IsGeneralQuestion()
            ? "Please wait while your question is submitted."
            : RequestKind.IsSiteLicense()
                ? "Please wait while your sales request is submitted."
                : "Please wait while your license request is submitted.";
        var wait = PleaseWaitWindow.Open(waitMessage);
        // Yielding at render priority lets the wait window paint before the work starts.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            // Site and question requests are forwarded with the trimmed message, or null when it
            // is blank, and report only success or failure.
            if (RequestKind.IsGeneralQuestion() || RequestKind.IsSiteLicense())
            {
                ApplyMessage = "Sending your request…";
                ApplySucceeded = true;
                var forwarded = await Task.Run(() =>
                    _license.SubmitCurrentRequest(
                        RequestKind,
                        SeatCount,
                        BuildCustomerInfo(),
                        string.IsNullOrWhiteSpace(SiteMessage) ? null : SiteMessage.Trim()));
                ApplySucceeded = forwarded.Ok;
                ApplyMessage = forwarded.Ok
                    ? "Thank you for reaching out. We have received your request, and a member of our team will follow up with you shortly."
                    : "Unable to submit request, please email instead at support@vendor.example";
                return;
            }

            ApplyMessage = "Submitting encrypted request to QuameNix…";
            ApplySucceeded = true;
            var result = await SubmitWithRetryAsync();
            ApplySucceeded = result.Ok;
            ApplyMessage = result.Message;

            // An unreachable server after the retry shows a notice, replacing the submit result
            // message with connect instructions.
            if (string.Equals(result.Code, "unreachable", StringComparison.OrdinalIgnoreCase))
            {
                await wait.DismissAsync();
                AppNoticeWindow.Show(
                    "Internet required",
                    "Connect to the internet to proceed, then click the key to activate.",
                    null);
                ApplySucceeded = false;
                ApplyMessage = "Connect to the internet to proceed, then click the key to activate.";
                return;
            }

            // Maintenance is checked after reachability, so only a reachable server that reports
            // maintenance leads to the grace handling.
            if (result.Maintenance)
            {
                await wait.DismissAsync();
                HandleMaintenanceDuringSignup();
                return;
            }

            if (result.SeatsExceeded)
            {
                ApplyMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? "All seats for this site license are already in use."
                    : result.Message;
                ApplySucceeded = false;
                return;
            }

            // A trial that needs review enters reinstall mode and refreshes, so the request form
            // stays up with the error shown.
            if (result.TrialRequiresReview)
            {
                ApplySucceeded = false;
                ApplyMessageIsError = true;
                ApplyMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? "The trial period is over. A paid license is required to use this application."
                    : result.Message;
                _reinstallMode = true;
                _onChanged?.Invoke();
                RefreshFromService();
                return;
            }

            // A key returned directly is put in the key box and treated as applied; leaving
            // reinstall mode lets the refresh show the status view.
            if (result.Ok && !string.IsNullOrWhiteSpace(result.LicenseKey))
            {
                LicenseKey = result.LicenseKey;
                ApplySucceeded = true;
                ApplyMessage = "License key received and applied.";
                _reinstallMode = false;
                _onChanged?.Invoke();
                RefreshFromService();
                return;
            }

            // A success without a key keeps the server message replaced by instructions to paste
            // the emailed key.
            if (result.Ok)
                ApplyMessage = "Request submitted. When your key arrives by email, paste it below and click APPLY.";

            SubmitRequestCommand.RaiseCanExecuteChanged();
        }
        finally
        {
            await wait.DismissAsync();
        }
    }

    /// <summary>
    /// Clipboard errors are caught and shown in the apply message instead of being thrown.
    /// </summary>
    private void CopyRequestCode()
    {
        try
        {
            Clipboard.SetText(RequestCode);
            ApplyMessage = "Request code copied. Next make payment.";
            ApplySucceeded = true;
        }
        catch (Exception ex)
        {
            ApplyMessage = "Could not copy to clipboard: " + ex.Message;
            ApplySucceeded = false;
        }
    }

    /// <summary>
    /// Makes at most two calls: a second call runs after 800 ms only when the first result code is
    /// "unreachable", and its result is returned as is.
    /// </summary>
    private async Task<LicenseSubmitResult> SubmitWithRetryAsync()
    {
        var first = await Task.Run(() => _license.SubmitCurrentRequest(RequestKind, SeatCount, BuildCustomerInfo()));
        if (!string.Equals(first.Code, "unreachable", StringComparison.OrdinalIgnoreCase))
            return first;

        await Task.Delay(TimeSpan.FromMilliseconds(800));
        return await Task.Run(() => _license.SubmitCurrentRequest(RequestKind, SeatCount, BuildCustomerInfo()));
    }

    /// <summary>
    /// Returns false only when a reachable server reports maintenance; trial kinds then go to the
    /// maintenance grace handling, while other kinds get a notice.
    /// </summary>
    private bool ConfirmCanReachLicenseManager(LicenseKind kind)
    {
        LmProbeResult probe;
        try
        {
            probe = LicenseManagerClient.Probe();
        }
        catch
        {
            // A probe that throws is treated as unreachable.
            probe = new LmProbeResult { Reachable = false };
        }

        if (!probe.Reachable)
            return true;

        if (probe.Maintenance)
        {
            if (kind is LicenseKind.Trial or LicenseKind.SingleComputerFreeTrial)
            {
                HandleMaintenanceDuringSignup();
                return false;
            }

            AppNoticeWindow.Show(
                "License Manager unavailable",
                "The License Manager server is currently unavailable for routine maintenance. Please try again later or contact DALRIRIO.",
                null);
            ApplySucceeded = false;
            ApplyMessage = "The License Manager server is currently unavailable for routine maintenance. Please try again later or contact DALRIRIO.";
            return false;
        }

        return true;
    }

    private void HandleMaintenanceDuringSignup()
    {
        var kind = RequestKind;
        if (kind is LicenseKind.Trial or LicenseKind.SingleComputerFreeTrial)
        {
            // When the service grants maintenance grace, a background retry is started with the
            // current kind, seats and details, and the session may continue.
            if (_license.TryBeginTrialMaintenanceGrace())
            {
                _license.StartAcquisitionRetry(RequestKind, SeatCount, BuildCustomerInfo());
                _reinstallMode = true;
                ApplySucceeded = true;
                ApplyMessage = "License Manager is in maintenance. You may use this session while we obtain your trial in the background.";
                _onChanged?.Invoke();
                RefreshFromService();
                return;
            }

            ApplySucceeded = false;
            ApplyMessageIsError = true;
            ApplyMessage = "License Manager is in maintenance. Please try your license request at another time.";
            return;
        }

        AppNoticeWindow.Show(
            "License Manager unavailable",
            "The License Manager server is currently unavailable for routine maintenance. Please try again later or contact DALRIRIO.",
            null);
        ApplySucceeded = false;
        ApplyMessage = "The License Manager server is currently unavailable for routine maintenance. Please try again later or contact DALRIRIO.";
    }

    /// <summary>
    /// Runs the checks, confirms the server is not in maintenance, then runs checkout under a wait
    /// window; the licensing window is brought forward afterwards because the browser may have
    /// covered it.
    /// </summary>
    private async Task PayWithStripeAsync()
    {
        if (!IsCustomerEmailValid)
        {
            ApplyMessage = "Enter a valid email address.";
            ApplySucceeded = false;
            return;
        }

        if (!CanPayWithStripe)
        {
            ApplyMessage = "Complete user information before paying with Stripe.";
            ApplySucceeded = false;
            return;
        }

        if (!ConfirmCanReachLicenseManager(RequestKind))
            return;

        var wait = PleaseWaitWindow.Open("Please wait while your payment is confirmed.");
        // Yielding at render priority paints the wait window before the checkout call runs.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            await PayWithStripeCoreAsync(wait);
        }
        finally
        {
            await wait.DismissAsync();
            BringLicenseWindowForward();
        }
    }

    /// <summary>
    /// Creates a checkout for a fresh request code. It applies a key returned at once, or opens the
    /// payment page and polls until a key arrives, the payment is cancelled or closed, or time runs
    /// out.
    /// </summary>
    private async Task PayWithStripeCoreAsync(PleaseWaitWindow wait)
    {
        GenerateRequest();
        var checkout = LicenseManagerClient.CreateCheckout(RequestKind, CustomerEmail.Trim(), RequestCode);
        // A checkout without a request ID cannot be polled, so it is treated as unavailable.
        if (!checkout.Ok || string.IsNullOrWhiteSpace(checkout.RequestId))
        {
            ApplyMessage = string.IsNullOrWhiteSpace(checkout.Message)
                ? "Stripe checkout is not available."
                : checkout.Message;
            ApplySucceeded = false;
            return;
        }

        // A key in the checkout reply is applied at once without opening a browser; its success
        // text refers to joining the ten-pack.
        if (!string.IsNullOrWhiteSpace(checkout.LicenseKey))
        {
            if (!_license.ReplaceWithIssuedLicense(checkout.LicenseKey, out var applyError))
            {
                ApplySucceeded = false;
                ApplyMessage = applyError;
                BringLicenseWindowForward();
                return;
            }

            _license.CheckOnKeyClick();
            _reinstallMode = false;
            _onChanged?.Invoke();
            RefreshFromService();
            BringLicenseWindowForward();
            ApplySucceeded = _license.Status.AllowsAppUse;
            ApplyMessage = _license.Status.AllowsAppUse
                ? "This computer joined the Site 10-Pack."
                : applyError;
            return;
        }

        if (string.IsNullOrWhiteSpace(checkout.Url))
        {
            ApplyMessage = string.IsNullOrWhiteSpace(checkout.Message)
                ? "Stripe checkout is not available."
                : checkout.Message;
            ApplySucceeded = false;
            return;
        }

        // On failure the browser launcher has already put the reason in the apply message.
        if (!TryStartPaymentWindow(checkout.Url, out var paymentWindow, out var profileMarker))
        {
            ApplySucceeded = false;
            return;
        }

        // The started process is released on every way out of the wait below.
        using var startedBrowser = paymentWindow;
        ApplySucceeded = true;
        ApplyMessage = "Complete payment in your browser. This window will apply the license when Stripe confirms it.";

        var requestId = checkout.RequestId;
        var sawBrowser = false;
        var attempt = 0;
        // 720 passes of 500 ms give about six minutes before giving up.
        while (attempt < 720)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            // The earlier sighting is captured before this pass updates it, so the first time the
            // browser is seen cannot also count as closing it.
            var seenBefore = sawBrowser;
            var browserOpen = await Task.Run(() => ProfileBrowserIsOpen(profileMarker, paymentWindow));
            if (browserOpen)
                sawBrowser = true;

            // Stops when the wait window's cancel is pressed, or when a browser seen on an earlier
            // pass is gone; a browser never seen does not stop the loop.
            if (wait.CancelRequested || (seenBefore && !browserOpen))
            {
                ClosePaymentBrowsers(profileMarker, paymentWindow);
                ApplySucceeded = false;
                ApplyMessage = "Payment was not confirmed or canceled.";
                return;
            }

            // The checkout status is polled on even passes only, so about once a second while the
            // browser is checked every half second.
            if (attempt % 2 == 0)
            {
                var status = await Task.Run(() => LicenseManagerClient.GetCheckoutStatus(requestId));
                if (status.Cancelled)
                {
                    ClosePaymentBrowsers(profileMarker, paymentWindow);
                    ApplySucceeded = false;
                    ApplyMessage = "Payment was not confirmed or canceled.";
                    return;
                }
                // A key closes the payment browser first, then the key replaces the stored license
                // and the server is checked before the view refreshes.
                if (status.Ok && !string.IsNullOrWhiteSpace(status.LicenseKey))
                {
                    ClosePaymentBrowsers(profileMarker, paymentWindow);
                    if (!_license.ReplaceWithIssuedLicense(status.LicenseKey, out var applyError))
                    {
                        ApplySucceeded = false;
                        ApplyMessage = applyError;
                        BringLicenseWindowForward();
                        return;
                    }

                    _license.CheckOnKeyClick();
                    _reinstallMode = false;
                    _onChanged?.Invoke();
                    RefreshFromService();
                    BringLicenseWindowForward();
                    ApplySucceeded = _license.Status.AllowsAppUse;
                    ApplyMessage = _license.Status.AllowsAppUse
                        ? "Payment received. This computer is now licensed."
                        : applyError;
                    return;
                }
            }

            attempt++;
        }

        // Reached only when six minutes pass without a key, cancellation or closed browser.
        ApplySucceeded = false;
        ApplyMessage = "Payment was not confirmed. If you paid, click the license check after a minute.";
    }

    /// <summary>
    /// With no known browser installed, the URL opens through the shell and both outputs stay null,
    /// so the payment window cannot be tracked or closed.
    /// </summary>
    private bool TryStartPaymentWindow(string url, out Process? paymentWindow, out string? profileMarker)
    {
        paymentWindow = null;
        profileMarker = null;
        var browserPath = PaymentBrowserPath();
        if (browserPath is null)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                ApplyMessage = "Could not open Stripe: " + ex.Message;
                return false;
            }
        }

        // A marker of the prefix plus a hyphen-free GUID names a new temp profile folder; the
        // marker then appears in every browser process command line for that profile.
        profileMarker = "dalririo-retirement-pay-" + Guid.NewGuid().ToString("N");
        var profileFolder = Path.Combine(Path.GetTempPath(), profileMarker);
        Directory.CreateDirectory(profileFolder);
        try
        {
            // The separate profile starts its own browser instance instead of joining one already
            // running, and opens the page in its own window; the arguments quote the folder and
            // URL.
            var startInfo = new ProcessStartInfo
            {
                FileName = browserPath,
                Arguments = "--user-data-dir=\"" + profileFolder + "\" --new-window --app=\"" + url + "\"",
                UseShellExecute = false
            };
            paymentWindow = Process.Start(startInfo);
            return paymentWindow is not null;
        }
        catch (Exception ex)
        {
            ApplyMessage = "Could not open Stripe: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reports whether the payment browser still runs: any process carrying the marker counts, and
    /// otherwise the started process must be alive with a main window.
    /// </summary>
    private static bool ProfileBrowserIsOpen(string? marker, Process? started)
    {
        // Without a marker the shell-opened browser cannot be seen, so it always counts as open
        // and never triggers the closed-window stop.
        if (string.IsNullOrEmpty(marker))
            return true;

        // The first match is enough; it is disposed and true is returned.
        foreach (var process in FindProfileProcesses(marker))
        {
            process.Dispose();
            return true;
        }

        // Reading HasExited or MainWindowHandle can throw, and any such error counts as closed.
        try
        {
            return started is not null
                && !started.HasExited
                && started.MainWindowHandle != IntPtr.Zero;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Kills the process tree of every browser process carrying the marker, ignoring errors, then
    /// closes the process started directly and deletes the marker's temp profile folder.
    /// </summary>
    private static void ClosePaymentBrowsers(string? profileMarker, Process? started)
    {
        if (!string.IsNullOrEmpty(profileMarker))
        {
            foreach (var process in FindProfileProcesses(profileMarker))
            {
                try
                {
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        ClosePaymentWindow(started);
        if (!string.IsNullOrEmpty(profileMarker))
        {
            try
            {
                Directory.Delete(Path.Combine(Path.GetTempPath(), profileMarker), recursive: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Queries WMI for browser processes and keeps those whose command line contains the marker;
    /// any WMI failure gives an empty list.
    /// </summary>
    private static List<Process> FindProfileProcesses(string marker)
    {
        var found = new List<Process>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe' OR Name = 'chrome.exe'");
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject entry in results)
            {
                using (entry)
                {
                    var commandLine = entry["CommandLine"]?.ToString() ?? string.Empty;
                    // Command lines containing "--type=" belong to helper processes and are
                    // skipped, as is any process without the marker in its command line.
                    if (commandLine.Contains("--type=", StringComparison.OrdinalIgnoreCase)
                        || commandLine.IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    try
                    {
                        // A process that exits between the query and this lookup throws
                        // ArgumentException and is left out.
                        found.Add(Process.GetProcessById(Convert.ToInt32(entry["ProcessId"])));
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
        }
        catch
        {
        }

        return found;
    }

    /// <summary>
    /// Asks the window to close, waits 1.5 seconds, then kills the process tree; errors, for
    /// example from a process that has already exited, are ignored.
    /// </summary>
    private static void ClosePaymentWindow(Process? paymentWindow)
    {
        if (paymentWindow is null)
            return;
        try
        {
            if (!paymentWindow.HasExited)
            {
                paymentWindow.CloseMainWindow();
                if (!paymentWindow.WaitForExit(1500))
                    paymentWindow.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the first candidate path that exists, in the listed order, or null when none is
    /// installed.
    /// </summary>
    private static string? PaymentBrowserPath()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string[] candidates =
        [
            Path.Combine(programFilesX86, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(programFiles, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe")
        ];
        return Array.Find(candidates, File.Exists);
    }

    /// <summary>
    /// Finds the open licensing window, if any, and brings it to the front.
    /// </summary>
    private static void BringLicenseWindowForward()
    {
        Application.Current?.Windows.OfType<LicenseWindow>().FirstOrDefault()?.BringToFront();
    }

    /// <summary>
    /// Applies the key under a wait window, yielding first so the window paints; the apply itself
    /// runs synchronously on the UI thread.
    /// </summary>
    private async Task ApplyLicenseAsync()
    {
        var wait = PleaseWaitWindow.Open("Please wait while your license is applied.");
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            ApplyLicense();
        }
        finally
        {
            await wait.DismissAsync();
        }
    }

    /// <summary>
    /// On success it leaves reinstall mode and notifies the owner, and it refreshes in every case
    /// so the status view can appear.
    /// </summary>
    private void ApplyLicense()
    {
        ApplySucceeded = _license.TryApplyLicenseKey(LicenseKey, out var message);
        ApplyMessage = message;
        if (ApplySucceeded)
        {
            _reinstallMode = false;
            _onChanged?.Invoke();
        }
        // The refresh must come before the check below, because AllowsAppUse is read from the
        // refreshed status.
        RefreshFromService();
        // When the key made the app usable, the service's message is replaced by the new caption
        // and a note that the user can continue.
        if (ApplySucceeded && _license.Status.AllowsAppUse)
            ApplyMessage = $"{_license.Status.Caption} — you can continue.";
    }
}
