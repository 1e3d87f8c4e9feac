/*
 * Runs the licensing code as the app joins it: LicenseService over the codec, the per-user store
 * (pointed at a temporary folder) and the manager client, which talks to the License Manager
 * stand-in started on a free loopback port. Tests share static settings, so they run one at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DALRIRIO.Licensing;
using DALRIRIO.LicenseManagerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Licensing.Tests;

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose after it, so every test gets its own
/// data folder, its own running manager and freshly set static settings.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// The folder name is unique per instance, and the folder is removed with everything in it in
    /// Dispose.
    /// </summary>
    private readonly string _dataDirectory = Directory.CreateTempSubdirectory("licensing-tests-").FullName;
    /// <summary>
    /// FreePort runs during field initialization, before the constructor body, so the port is
    /// already chosen when Start is called.
    /// </summary>
    private readonly LicenseManagerServer _manager = new(FreePort());

    public LicensingTests()
    {
        // LicenseInstall's settings are static, and they are one reason parallel test runs are
        // turned off for the assembly.
        LicenseInstall.DataDirectory = _dataDirectory;
        LicenseInstall.RegistryKeyPath = @"Software\DALRIRIO\LicensingTests";
        _manager.Start();
        // Set after Start, so the client reads the BaseUrl of a server that is already listening.
        Environment.SetEnvironmentVariable(LicenseContacts.BaseUrlSetting, _manager.BaseUrl);
    }

    public void Dispose()
    {
        // Clears whatever a test stored, so the next test again starts with no stored license.
        new HkcuLicenseStore().Clear();
        // Passing null removes the variable, so nothing later reads the address of the stopped
        // server.
        Environment.SetEnvironmentVariable(LicenseContacts.BaseUrlSetting, null);
        _manager.Dispose();
        Directory.Delete(_dataDirectory, recursive: true);
    }

    /// <summary>
    /// Binding to port 0 makes the system pick an unused loopback port. The listener is stopped at
    /// once so the port is free for the server, or, in the unreachable test, left with nothing
    /// listening on it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // The chosen port is only known after Start, read from LocalEndpoint cast to IPEndPoint.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static LicenseCustomerInfo Customer() => new() { Email = "ann.lee@example.com", FullName = "Ann Lee" };

    [Fact]
    public void StartupWithoutStoredLicenseIsLocked()
    {
        var service = new LicenseService("MediaExplorer");
        // Cleared after the service is built, so only calls made by CheckAndSynchronize are
        // logged, and Assert.Single then demands exactly one.
        LmCallLog.Clear();

        var status = service.CheckAndSynchronize();

        Assert.Equal(LicenseUiKind.Locked, status.UiKind);
        Assert.False(status.AllowsAppUse);
        Assert.False(service.HasStoredLicense);
        // The manager understood the check (a body it cannot parse gets 400) and found no key.
        Assert.StartsWith("200", Assert.Single(LmCallLog.Snapshot()).Status);
    }

    [Fact]
    public void PastedKeyIsRefused()
    {
        var service = new LicenseService("MediaExplorer");
        var payload = new LicensePayload
        {
            Kind = LicenseKind.Perpetual,
            ApplicationName = "MediaExplorer",
            MachineId = service.MachineId,
            IssuedUtc = DateTimeOffset.UtcNow
        };
        // Signed with a key made here, which is not the issuer's.
        using var notIssuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var body = JsonSerializer.SerializeToUtf8Bytes(payload);
        // The token is base64url(JSON payload) + "." + base64url(ECDSA P-256 SHA-256 signature).
        // Machine and application match this service, and the expected message is the issuer one,
        // not a mismatch.
        var token = Base64Url(body) + "." + Base64Url(notIssuer.SignData(body, HashAlgorithmName.SHA256));

        Assert.False(service.TryApplyLicenseKey(token, out var message));
        Assert.Equal("This license key was not issued by DALRIRIO.", message);
        // A string that is not in token form gets the generic invalid message instead of the
        // issuer message.
        Assert.False(service.TryApplyLicenseKey("not a key", out message));
        Assert.Equal("License key is invalid.", message);
        Assert.False(service.Status.AllowsAppUse);
        Assert.False(new HkcuLicenseStore().Exists());
    }

    /// <summary>
    /// Standard Base64 with the padding stripped and + and / replaced, for example "ab+/cw=="
    /// becomes "ab-_cw".
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void SubmittedRequestIsRefusedAndLogged()
    {
        var service = new LicenseService("MediaExplorer");
        // Cleared after construction, so the single logged call is the submission itself.
        LmCallLog.Clear();

        var result = service.SubmitCurrentRequest(LicenseKind.SingleComputerFreeTrial, 1, Customer());

        Assert.False(result.Ok);
        Assert.True(string.IsNullOrEmpty(result.LicenseKey));
        Assert.False(service.Status.AllowsAppUse);
        var call = Assert.Single(LmCallLog.Snapshot());
        Assert.Equal("SubmitRequest", call.Function);
        Assert.Equal(_manager.BaseUrl + "/requests", call.Url);
        // A 200 status together with Ok false means the manager answered the request and still
        // issued no key.
        Assert.StartsWith("200", call.Status);
    }

    [Fact]
    public void EvaluateLocksOrExpiresKeysThatDoNotFit()
    {
        var now = DateTimeOffset.UtcNow;
        LicensePayload Payload(string machine, string app, DateTimeOffset? expires) => new()
        {
            Kind = LicenseKind.Year, MachineId = machine, ApplicationName = app,
            IssuedUtc = now.AddDays(-10), ExpiresUtc = expires
        };

        var expired = LicenseCodec.Evaluate(Payload("M1", "MediaExplorer", now.AddSeconds(-1)), "M1", now, "MediaExplorer");
        var otherMachine = LicenseCodec.Evaluate(Payload("M2", "MediaExplorer", now.AddDays(5)), "M1", now, "MediaExplorer");
        var otherApp = LicenseCodec.Evaluate(Payload("M1", "Other App", now.AddDays(5)), "M1", now, "MediaExplorer");
        // Machine ID and application name are given in lower case here, so a fitting result
        // requires both comparisons to ignore case.
        var fitting = LicenseCodec.Evaluate(Payload("m1", "mediaexplorer", now.AddDays(5)), "M1", now, "MediaExplorer");

        // Expiry one second before now is reported as Expired, while the two mismatches are
        // reported as Locked with their reason in Detail.
        Assert.Equal(LicenseUiKind.Expired, expired.UiKind);
        Assert.Equal(LicenseUiKind.Locked, otherMachine.UiKind);
        Assert.Contains("different machine", otherMachine.Detail);
        Assert.Equal(LicenseUiKind.Locked, otherApp.UiKind);
        Assert.Contains("Other App", otherApp.Detail);
        Assert.All(new[] { expired, otherMachine, otherApp }, s => Assert.False(s.AllowsAppUse));
        Assert.True(fitting.AllowsAppUse);
    }

    [Fact]
    public void StoredLicenseOpensOnlyWithItsMachineId()
    {
        var store = new HkcuLicenseStore();
        store.Write(LicenseCodec.EncryptForStorage("token-text", "MACHINE-A"));

        var blob = store.Read()!;

        Assert.True(LicenseCodec.TryDecryptFromStorage(blob, "MACHINE-A", out var token));
        Assert.Equal("token-text", token);
        // Encrypting the same token for the same machine ID again must give the identical blob.
        Assert.Equal(blob, LicenseCodec.EncryptForStorage("token-text", "MACHINE-A"));
        // With another machine ID the decryption returns false instead of throwing.
        Assert.False(LicenseCodec.TryDecryptFromStorage(blob, "MACHINE-B", out _));
    }

    [Fact]
    public void RequestCodeAndMailtoCarryTheRequest()
    {
        var service = new LicenseService("MediaExplorer");

        var code = service.CreateRequestCode(LicenseKind.SiteLicense, 12, "ann.lee@example.com", Customer());
        var mailto = LicenseCodec.BuildMailtoUri("MediaExplorer", LicenseKind.SiteLicense, code, "1.2.3", 12);

        // The request code is Base64 of JSON with camelCase names. The kind is written as the enum
        // name, so Enum.Parse turns it back into the value.
        var request = JsonDocument.Parse(Convert.FromBase64String(code)).RootElement;
        Assert.Equal(service.MachineId, request.GetProperty("machineId").GetString());
        Assert.Equal("MediaExplorer", request.GetProperty("application").GetString());
        Assert.Equal(12, request.GetProperty("seats").GetInt32());
        Assert.Equal("ann.lee@example.com", request.GetProperty("email").GetString());
        Assert.Equal(LicenseKind.SiteLicense, Enum.Parse<LicenseKind>(request.GetProperty("kind").GetString()!));
        Assert.StartsWith("mailto:support@vendor.example?subject=", mailto);
        // Everything after "&body=" (6 characters) is unescaped. The body must show the kind as
        // "Site License" with a space and end with the request code itself.
        var body = Uri.UnescapeDataString(mailto[(mailto.IndexOf("&body=") + 6)..]);
        Assert.Contains("License type: Site License", body);
        Assert.Contains("Seat count: 12", body);
        Assert.EndsWith(code, body);
    }

    [Fact]
    public async Task PayStaysDisabledUntilTheAddressIsValidated()
    {
        var view = new LicenseViewModel(new LicenseService("MediaExplorer"))
        {
            RequestKind = LicenseKind.SingleComputerYear, CustomerEmail = "ann.lee@example.com", FullName = "Ann Lee",
            Address = "12 Main St", City = "Springfield", State = "CA", Zip = "90210"
        };

        view.ValidateAddressCommand.Execute(null);
        // Polls up to 200 times at 25 ms, about 5 seconds, and treats the command becoming
        // executable again as validation finished. If that never happens the loop still ends and
        // the assertions run.
        for (var i = 0; i < 200 && !view.ValidateAddressCommand.CanExecute(null); i++)
            await Task.Delay(25);

        // The stand-in calculates no tax, so the address stays unvalidated.
        Assert.True(view.ShowPaySection && view.HasRequiredUserInfo && view.RequestCode.Length > 0);
        Assert.False(view.AddressValidated);
        Assert.False(view.PayWithStripeCommand.CanExecute(null));
    }

    [Fact]
    public void UnreachableManagerReadsAsUnreachable()
    {
        // FreePort leaves no listener on the returned port, so every call made to this address
        // fails to connect. Dispose clears the variable afterwards.
        Environment.SetEnvironmentVariable(LicenseContacts.BaseUrlSetting, $"http://127.0.0.1:{FreePort()}");

        Assert.True(LicenseManagerClient.Validate("MediaExplorer", "M1", null).Unreachable);
        Assert.False(LicenseManagerClient.Probe().Reachable);
        // A submission that cannot connect reports "unreachable" as its code instead of throwing,
        // and the call log records the same status.
        Assert.Equal("unreachable", LicenseManagerClient.SubmitRequest("code", null, null, null).Code);
        Assert.Equal("unreachable", LmCallLog.Snapshot()[0].Status);
    }
}
