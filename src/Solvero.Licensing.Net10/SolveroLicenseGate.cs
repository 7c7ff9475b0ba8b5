/*
 * Gates application start-up behind a license check with two modes chosen by the options: an
 * online account code checked against a web API, or an order number activated once through a
 * second API and then accepted from an encrypted local file. Account mode first looks for a saved
 * activation on this machine and calls the API only when none matches. A successful call writes an
 * account file and a last-check file, each to a per-user folder and a shared legacy folder, and
 * those files later let the program start offline. Once a license is allowed, the same check API
 * is queried for update details. A given product, version and URL is offered at most once per
 * process, needs a valid SHA-256 value before download, and its installer is started elevated
 * before the process exits. Machine identity comes from two hashes, one of the processor ID and
 * MAC address and one of the Windows MachineGuid, and cached account records accept either.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Solvero.Licensing.Net10;

public static class SolveroLicenseGate
{
    /// <summary>
    /// Keys of updates already offered in this process, built as product|version|URL and compared
    /// case-insensitively. An entry is added before the user answers, so a declined offer is not
    /// asked again until restart. This static state is shared by every caller and has no locking.
    /// </summary>
    private static readonly HashSet<string> OfferedUpdates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When non-null, replaces the default update-discovery log path. RecordUpdateLookup reads it
    /// on every write.
    /// </summary>
    private static string? _updateDiagnosticPathOverride;
    /// <summary>
    /// Reset to false at the start of each CheckOrExit. It is set true only when the check result
    /// already carried an update, or when the separate pre-launch update query got an Ok response.
    /// </summary>
    public static bool StartupUpdateCheckSucceeded { get; private set; }

    /// <summary>
    /// Loads options from the named config file and runs the full gate. A load failure throws here,
    /// outside the message-box handling of the overload below.
    /// </summary>
    public static void CheckOrExit(string configFileName = "solvero-online.xml")
    {
        CheckOrExit(SolveroLicenseOptions.Load(configFileName));
    }

    /// <summary>
    /// Top-level start-up call. It returns only when the license is allowed; otherwise it shows a
    /// message box and terminates the process. Exit code 100 follows a denied license, and 101
    /// follows any exception that escaped the check, including HTTP failures other than the two
    /// types CheckOnlineAccount handles.
    /// </summary>
    public static void CheckOrExit(SolveroLicenseOptions options)
    {
        StartupUpdateCheckSucceeded = false;
        try
        {
            var result = Check(options);
            if (result.Allowed)
            {
                // Update handling works on options.Normalize() because the normalized value inside
                // Check is not returned to this method.
                var normalized = options.Normalize();
                // When the result already reports an update, the notice is shown from it directly.
                // Otherwise one more API call with a 4-second timeout is made just for update
                // details, and its failure never blocks start-up.
                if (result.UpdateAvailable)
                {
                    StartupUpdateCheckSucceeded = true;
                    ShowUpdateNoticeIfNeeded(normalized, result);
                }
                else
                {
                    CheckForUpdateBeforeLaunch(normalized);
                }
                return;
            }

            // Denied results carry the user-facing reason in Message.
            System.Windows.MessageBox.Show(result.Message, options.AppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            Environment.Exit(100);
        }
        catch (Exception ex)
        {
            // options can be null here when a caller passes null, so the title falls back to a
            // fixed caption.
            System.Windows.MessageBox.Show("The SOLVERO license check could not be completed.\r\n\r\n" + ex.Message, options?.AppName ?? "SOLVERO License Check", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Environment.Exit(101);
        }
    }

    /// <summary>
    /// Normalizes the options and dispatches by mode. Unlike CheckOrExit it shows no update notice,
    /// never exits the process and lets exceptions escape, though it can still show the account or
    /// order entry dialog.
    /// </summary>
    public static SolveroLicenseResult Check(SolveroLicenseOptions options)
    {
        options = options.Normalize();
        return options.IsEtsyReceiptMode
            ? CheckEtsyReceipt(options)
            : CheckOnlineAccount(options);
    }

    /// <summary>
    /// Hardware-based identifier sent to both APIs. The processor ID and primary MAC address are
    /// joined with |, blank ones are dropped, and the machine name is used only when both are
    /// blank. The upper-cased text is SHA-256 hashed and the first 32 of the 64 hex characters are
    /// kept, so the result is always 32 upper-case hex digits. For example, with no readable
    /// processor ID the hashed input is just the MAC string. Changing either piece of hardware
    /// changes the code.
    /// </summary>
    public static string GetMachineCode()
    {
        var parts = new[] { GetProcessorId(), GetPrimaryMacAddress() };
        var raw = string.Join("|", parts.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (string.IsNullOrWhiteSpace(raw))
            raw = Environment.MachineName;

        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw.ToUpperInvariant()))).Substring(0, 32);
    }

    /// <summary>
    /// Queries WMI for the first processor with a non-blank ProcessorId. Any failure yields an
    /// empty string, which GetMachineCode then skips.
    /// </summary>
    private static string GetProcessorId()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (System.Management.ManagementObject item in searcher.Get().Cast<System.Management.ManagementObject>())
            {
                var value = Convert.ToString(item["ProcessorId"]);
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Picks the MAC of an adapter that is up, not loopback and has a non-empty address. Ethernet
    /// adapters come first and ties are broken by adapter name, so the choice stays the same
    /// between runs while adapters are unchanged. PhysicalAddress.ToString gives hex digits without
    /// separators. Returns empty when no adapter qualifies or enumeration throws.
    /// </summary>
    private static string GetPrimaryMacAddress()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(network => network.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && network.OperationalStatus == OperationalStatus.Up
                    && network.GetPhysicalAddress().GetAddressBytes().Length > 0)
                .OrderBy(network => network.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .ThenBy(network => network.Name)
                .Select(network => network.GetPhysicalAddress().ToString())
                .FirstOrDefault() ?? "";
        }
        catch { return ""; }
    }

    // For a cached successful account, prefer the Windows MachineGuid from HKLM.
    // That value stays stable even when the network hardware changes.
    private static string GetStableCacheMachineCode()
    {
        // Uses the same hashing and 32-character truncation as GetMachineCode, so both kinds of
        // code can be compared against the MachineId stored in account files.
        var raw = GetWindowsMachineGuid();
        if (string.IsNullOrWhiteSpace(raw))
            raw = Environment.MachineName;
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw.ToUpperInvariant()))).Substring(0, 32);
    }

    /// <summary>
    /// Reads MachineGuid through the registry API. A missing key or value, or a read failure, gives
    /// an empty string.
    /// </summary>
    private static string GetWindowsMachineGuid()
    {
        try
        {
            return Convert.ToString(Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                null))?.Trim() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Account-mode check. A saved activation matching this product and account skips the network
    /// entirely, so the API is called only when no cache entry matches. An Ok response refreshes
    /// both cache files, while a not-Ok response denies without touching the cache. Only
    /// HttpRequestException and TaskCanceledException fall back to the cache; other exceptions
    /// propagate to the caller.
    /// </summary>
    private static SolveroLicenseResult CheckOnlineAccount(SolveroLicenseOptions options)
    {
        var accountCode = ResolveAccountCode(options);
        // Empty here means the dialog was cancelled, or no code is required and none is saved.
        if (string.IsNullOrWhiteSpace(accountCode))
            return SolveroLicenseResult.Denied("No account code was entered.");

        if (TryUseSavedOnlineActivation(options.ProductId, accountCode, out var offlineActivation))
            return offlineActivation;

        try
        {
            var response = CallCheckApi(options, accountCode);
            if (!response.Ok)
                return SolveroLicenseResult.Denied(response.Message ?? "The account is not active for this product.");

            // Saving happens only after an Ok response, so a code the server rejects is never
            // remembered for later runs.
            SaveAccountCode(options.ProductId, accountCode);
            SaveLastSuccessfulCheck(options.ProductId, accountCode, response);
            return SolveroLicenseResult.FromServer(response);
        }
        catch (HttpRequestException)
        {
            // Once an activation exists, the game is allowed to keep running offline.
            if (TryUseSavedOnlineActivation(options.ProductId, accountCode, out var offlineHttpActivation))
                return offlineHttpActivation;
            // Reached when no saved activation matches. GetFromJsonAsync also throws
            // HttpRequestException for non-success HTTP status codes, so a server error ends here
            // too.
            return SolveroLicenseResult.Denied("An internet connection is required to activate this computer the first time. After a successful activation, the game can run offline.");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so a request that runs past
            // 20 seconds takes this path and falls back the same way.
            if (TryUseSavedOnlineActivation(options.ProductId, accountCode, out var offlineTimeoutActivation))
                return offlineTimeoutActivation;
            return SolveroLicenseResult.Denied("An internet connection is required to activate this computer the first time. After a successful activation, the game can run offline.");
        }
    }

    /// <summary>
    /// Background update lookup for a running session. It returns an empty result in order mode or
    /// when no account code is configured or saved. It returns null when the server answers not-Ok
    /// or anything throws, and the server result otherwise. Each lookup that reaches the API call
    /// is logged with a session- prefix. It never prompts for an account code, and the loaded
    /// options are used without Normalize.
    /// </summary>
    public static async Task<SolveroLicenseResult?> FindAvailableUpdateAsync(string configFileName, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var options = SolveroLicenseOptions.Load(configFileName);
            if (options.IsEtsyReceiptMode)
                return new SolveroLicenseResult();

            var accountCode = string.IsNullOrWhiteSpace(options.AccountCode)
                ? LoadAccountCode(options.ProductId)
                : options.AccountCode;
            if (string.IsNullOrWhiteSpace(accountCode))
                return new SolveroLicenseResult();

            // The blocking call runs on the thread pool with an 8-second timeout. The token can
            // only stop the work from being scheduled, because the HTTP request itself receives no
            // token.
            var response = await Task.Run(() => CallCheckApi(options, accountCode, TimeSpan.FromSeconds(8)), cancellationToken);
            RecordUpdateLookup(response.Ok ? "session-success" : "session-unavailable", stopwatch.Elapsed);
            return response.Ok ? SolveroLicenseResult.FromServer(response) : null;
        }
        catch (Exception ex)
        {
            RecordUpdateLookup("session-" + ex.GetType().Name, stopwatch.Elapsed);
            return null;
        }
    }

    /// <summary>
    /// Reloads options from the config file and shares the same per-process offer set, so an update
    /// already offered at start-up is not offered again. Passing a window makes the dialogs owned
    /// by it.
    /// </summary>
    public static void ShowAvailableUpdate(string configFileName, SolveroLicenseResult result, System.Windows.Window? owner)
    {
        ShowUpdateNoticeIfNeeded(SolveroLicenseOptions.Load(configFileName), result, owner);
    }

    /// <summary>
    /// Appends one line per lookup: an ISO timestamp, the outcome and the elapsed milliseconds,
    /// such as startup-success 312ms. Once the log exceeds 64 KiB (65,536 bytes), it is moved over
    /// any existing .previous file and a new log starts, so only the current and one previous file
    /// exist. Every failure is swallowed, so logging never affects licensing.
    /// </summary>
    private static void RecordUpdateLookup(string outcome, TimeSpan elapsed)
    {
        try
        {
            var path = _updateDiagnosticPathOverride ?? Path.Combine(StoreFolder, "update-discovery.log");
            var info = new FileInfo(path);
            if (info.Exists && info.Length > 64 * 1024)
                File.Move(path, path + ".previous", true);
            File.AppendAllText(path, DateTime.UtcNow.ToString("O") + " " + outcome + " " + ((long)elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + "ms" + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Pre-launch update query after an allowed license. It skips order mode and empty account
    /// codes and uses a 4-second timeout. On an Ok response it refreshes the last-check cache
    /// before showing any notice. Failures are only logged, so a slow or unreachable server delays
    /// launch by about the timeout but never denies it.
    /// </summary>
    private static void CheckForUpdateBeforeLaunch(SolveroLicenseOptions options)
    {
        if (options.IsEtsyReceiptMode) return;
        // ResolveAccountCode can show the account dialog if a code is required and none is
        // configured or saved.
        var accountCode = ResolveAccountCode(options);
        if (string.IsNullOrWhiteSpace(accountCode)) return;

        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = CallCheckApi(options, accountCode, TimeSpan.FromSeconds(4));
            RecordUpdateLookup(response.Ok ? "startup-success" : "startup-unavailable", stopwatch.Elapsed);
            if (!response.Ok) return;
            SaveLastSuccessfulCheck(options.ProductId, accountCode, response);
            var result = SolveroLicenseResult.FromServer(response);
            StartupUpdateCheckSucceeded = true;
            // Both the flag and a URL are required, matching the guard inside
            // ShowUpdateNoticeIfNeeded.
            if (result.UpdateAvailable && !string.IsNullOrWhiteSpace(result.UpdateUrl))
                ShowUpdateNoticeIfNeeded(options, result);
        }
        catch (Exception ex)
        {
            RecordUpdateLookup("startup-" + ex.GetType().Name, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Offline path used by the online check. It succeeds when a decryptable last-check record
    /// exists for this product and account, or when an account file names this machine. The
    /// returned result carries a fixed message and no update details.
    /// </summary>
    private static bool TryUseSavedOnlineActivation(string productId, string accountCode, out SolveroLicenseResult result)
    {
        // After the machine has successfully checked once, use the stored
        // files as an offline cache for the previously activated computer.
        if (TryLoadLastSuccessfulCheck(productId, accountCode, out _))
        {
            result = CreateSavedOnlineActivation(productId, accountCode);
            return true;
        }

        // No freshness limit is used. Once the computer has successfully
        // checked this account, the stored account remains cached while that
        // same account is entered again.
        if (IsAccountCachedForMachine(productId, accountCode))
        {
            // Writes a fresh protected last-check record with empty message, version and URL
            // fields, so later runs pass the first test directly. This replaces any update details
            // stored earlier.
            SaveLastSuccessfulCheck(productId, accountCode, new SolveroCheckResponse());
            result = CreateSavedOnlineActivation(productId, accountCode);
            return true;
        }

        // Callers ignore result when false is returned, so any denied value works here.
        result = SolveroLicenseResult.Denied("");
        return false;
    }

    private static SolveroLicenseResult CreateSavedOnlineActivation(string productId, string accountCode)
    {
        return new SolveroLicenseResult
        {
            Allowed = true,
            Message = "Using the saved SOLVERO activation for this computer.",
            ProductId = productId,
            AccountCode = accountCode
        };
    }

    /// <summary>
    /// Order-number mode. A valid saved activation is returned without any network call. Otherwise
    /// its denial reason is shown in the entry dialog, the order is activated through the API, and
    /// the activation is saved. The save throws on a write failure, which reaches the handler in
    /// CheckOrExit.
    /// </summary>
    private static SolveroLicenseResult CheckEtsyReceipt(SolveroLicenseOptions options)
    {
        var existing = LoadEtsyActivation(options.ProductId);
        if (existing.Allowed) return existing;

        var dialog = new EtsyReceiptDialog(options, existing.Message);
        // ShowDialog returns bool?, so both false and null count as cancel.
        if (dialog.ShowDialog() != true)
            return SolveroLicenseResult.Denied("Activation was cancelled.");

        var response = CallEtsyOrderApi(options, dialog.OrderNumber);
        if (!response.Ok)
            return SolveroLicenseResult.Denied(response.Message ?? "This order could not be activated.");

        SaveEtsyActivation(options.ProductId, dialog.OrderNumber, response);
        // ProductId comes from the server response, not from the options.
        return new SolveroLicenseResult
        {
            Allowed = true,
            Message = response.Message ?? "Order activated.",
            ProductId = response.ProductId,
            AccountCode = dialog.OrderNumber
        };
    }

    /// <summary>
    /// Sources in order: the configured code (trimmed), then the saved code from the current or
    /// legacy account file, then the dialog only when RequireAccountCode is set. Otherwise it
    /// returns empty.
    /// </summary>
    private static string ResolveAccountCode(SolveroLicenseOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.AccountCode))
            return options.AccountCode.Trim();
        var saved = LoadAccountCode(options.ProductId);
        if (!string.IsNullOrWhiteSpace(saved)) return saved;
        if (!options.RequireAccountCode) return "";
        return AskAccountCode(options);
    }

    // The WPF dialog stands in its own method, so the check above also runs where WPF cannot load (the Linux tests).
    private static string AskAccountCode(SolveroLicenseOptions options)
    {
        var dialog = new AccountCodeDialog(options);
        return dialog.ShowDialog() == true ? dialog.AccountCode : "";
    }

    /// <summary>
    /// Default 20-second timeout for the license check itself.
    /// </summary>
    private static SolveroCheckResponse CallCheckApi(SolveroLicenseOptions options, string accountCode)
    {
        return CallCheckApi(options, accountCode, TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Sends account, product, installed version and hardware machine code as query parameters, and
    /// the app_version parameter carries options.AppName. The async JSON call is waited on
    /// synchronously, so the calling thread blocks until the call completes or times out. A null
    /// JSON body becomes a not-Ok response rather than an exception.
    /// </summary>
    private static SolveroCheckResponse CallCheckApi(SolveroLicenseOptions options, string accountCode, TimeSpan timeout)
    {
        using var client = CreateHttpClient(timeout);
        var url = AppendQuery(options.ApiUrl,
            ("account_code", accountCode),
            ("product_id", options.ProductId),
            ("installed_version", options.InstalledVersion),
            ("machine_code", GetMachineCode()),
            ("app_version", options.AppName));
        var response = client.GetFromJsonAsync<SolveroCheckResponse>(url).GetAwaiter().GetResult();
        return response ?? new SolveroCheckResponse { Ok = false, Message = "The server returned no license response." };
    }

    /// <summary>
    /// Same pattern for order activation. It sends activate=1 and the hardware machine code and
    /// uses the default 20-second timeout.
    /// </summary>
    private static SolveroEtsyOrderResponse CallEtsyOrderApi(SolveroLicenseOptions options, string orderNumber)
    {
        using var client = CreateHttpClient();
        var url = AppendQuery(options.EtsyOrderApiUrl,
            ("order_number", orderNumber),
            ("product_id", options.ProductId),
            ("machine_code", GetMachineCode()),
            ("activate", "1"));
        var response = client.GetFromJsonAsync<SolveroEtsyOrderResponse>(url).GetAwaiter().GetResult();
        return response ?? new SolveroEtsyOrderResponse { Ok = false, Message = "The server returned no order response." };
    }

    /// <summary>
    /// Each call gets a new client and handler, which the caller disposes through its using.
    /// UseProxy is false, so any system proxy setting is ignored and requests go direct.
    /// </summary>
    private static HttpClient CreateHttpClient(TimeSpan? timeout = null)
    {
        var handler = new HttpClientHandler
        {
            UseProxy = false
        };
        return new HttpClient(handler)
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// Appends URL-encoded pairs after ? or &amp;, depending on whether the URL already contains ?,
    /// and null values become empty. For example, a URL ending in /check with the pair (a, "x y")
    /// becomes /check?a=x+y, while /check?k=1 becomes /check?k=1&amp;a=x+y.
    /// </summary>
    private static string AppendQuery(string url, params (string Name, string Value)[] values)
    {
        var sb = new StringBuilder(url);
        sb.Append(url.Contains('?') ? '&' : '?');
        sb.Append(string.Join("&", values.Select(v => WebUtility.UrlEncode(v.Name) + "=" + WebUtility.UrlEncode(v.Value ?? ""))));
        return sb.ToString();
    }

    /// <summary>
    /// Per-user folder under local application data. It is created on every access so callers can
    /// write without checking that it exists.
    /// </summary>
    private static string StoreFolder
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLVERO Licensing");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    private static string AccountPath(string productId)
    {
        return Path.Combine(StoreFolder, Sanitize(productId) + ".account.xml");
    }
    /// <summary>
    /// Older shared location under the common application data folder. Account saves go to both
    /// places, and loads fall back to this one.
    /// </summary>
    private static string LegacyAccountPath(string productId)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLVERO Licensing", Sanitize(productId) + ".account.xml");
    }

    /// <summary>
    /// Order activations are stored only in the per-user folder, with no legacy copy.
    /// </summary>
    private static string EtsyPath(string productId)
    {
        return Path.Combine(StoreFolder, Sanitize(productId) + ".etsy-license.xml");
    }

    private static string LastCheckPath(string productId)
    {
        return Path.Combine(StoreFolder, Sanitize(productId) + ".last-check.xml");
    }
    /// <summary>
    /// Shared counterpart of LastCheckPath. Saves write both files, and loads try this one second.
    /// </summary>
    private static string LegacyLastCheckPath(string productId)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLVERO Licensing", Sanitize(productId) + ".last-check.xml");
    }

    /// <summary>
    /// Tries the current location first, then the legacy one. A file saved for another product
    /// counts as empty.
    /// </summary>
    private static string LoadAccountCode(string productId)
    {
        var code = LoadAccountCodeFromPath(AccountPath(productId), productId);
        return string.IsNullOrWhiteSpace(code) ? LoadAccountCodeFromPath(LegacyAccountPath(productId), productId) : code;
    }
    /// <summary>
    /// Returns the trimmed AccountCode only when the stored ProductId matches case-insensitively. A
    /// missing file or unreadable XML gives empty.
    /// </summary>
    private static string LoadAccountCodeFromPath(string path, string productId)
    {
        if (!File.Exists(path)) return "";
        try
        {
            var doc = XDocument.Load(path);
            var saved = (string?)doc.Root?.Element("ProductId") ?? "";
            var code = (string?)doc.Root?.Element("AccountCode") ?? "";
            return string.Equals(saved, productId, StringComparison.OrdinalIgnoreCase) ? code.Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Stores the code with the MachineGuid-based code, which IsAccountCachedForMachine later
    /// compares. It is written to both locations, and either write may fail silently.
    /// </summary>
    private static void SaveAccountCode(string productId, string accountCode)
    {
        var doc = new XDocument(
            new XElement("SolveroAccount",
                new XElement("ProductId", productId),
                new XElement("AccountCode", accountCode.Trim()),
                new XElement("MachineId", GetStableCacheMachineCode()),
                new XElement("SavedOnUtc", DateTime.UtcNow.ToString("O"))));
        SaveDocumentBestEffort(doc, AccountPath(productId));
        SaveDocumentBestEffort(doc, LegacyAccountPath(productId));
    }

    /// <summary>
    /// On load only ProductId, CheckedOnUtc and ProtectedData are read back. The encrypted part
    /// covers product, machine, account and this same timestamp, while the other elements are not
    /// read by any shown code.
    /// </summary>
    private static void SaveLastSuccessfulCheck(string productId, string accountCode, SolveroCheckResponse response)
    {
        var checkedOnUtc = DateTime.UtcNow;
        var doc = new XDocument(
            new XElement("SolveroLastCheck",
                new XElement("ProductId", productId),
                new XElement("Message", response.Message ?? ""),
                new XElement("LatestVersion", response.LatestVersion ?? ""),
                new XElement("UpdateUrl", response.UpdateUrl ?? ""),
                new XElement("UpdateSha256", response.UpdateSha256 ?? ""),
                new XElement("CheckedOnUtc", checkedOnUtc.ToString("O")),
                new XElement("ProtectedData", ProtectOfflineCheck(productId, accountCode, checkedOnUtc))));
        SaveDocumentBestEffort(doc, LastCheckPath(productId));
        SaveDocumentBestEffort(doc, LegacyLastCheckPath(productId));
    }

    /// <summary>
    /// Tries the current location first, then the legacy one. checkedOnUtc comes from whichever
    /// path succeeded.
    /// </summary>
    private static bool TryLoadLastSuccessfulCheck(string productId, string accountCode, out DateTime checkedOnUtc)
    {
        return TryLoadLastSuccessfulCheckFromPath(LastCheckPath(productId), productId, accountCode, out checkedOnUtc)
            || TryLoadLastSuccessfulCheckFromPath(LegacyLastCheckPath(productId), productId, accountCode, out checkedOnUtc);
    }
    /// <summary>
    /// Checks run in this order: a matching ProductId, a parseable plain CheckedOnUtc, then the
    /// protected payload. The payload is encrypted with DPAPI at machine scope, so a file copied
    /// from another computer fails to decrypt and lands in the catch. The returned time is not
    /// compared against any age limit.
    /// </summary>
    private static bool TryLoadLastSuccessfulCheckFromPath(string path, string productId, string accountCode, out DateTime checkedOnUtc)
    {
        checkedOnUtc = DateTime.MinValue;
        if (!File.Exists(path)) return false;

        try
        {
            var root = XDocument.Load(path).Root;
            if (!string.Equals((string?)root?.Element("ProductId"), productId, StringComparison.OrdinalIgnoreCase)) return false;
            if (!DateTime.TryParse((string?)root?.Element("CheckedOnUtc") ?? "", out checkedOnUtc)) return false;

            var protectedData = (string?)root?.Element("ProtectedData") ?? "";
            if (string.IsNullOrWhiteSpace(protectedData))
            {
                // Older records carry no protected data. Upgrade such a record
                // to a machine-protected one when the account is cached for
                // this machine.
                if (!IsAccountCachedForMachine(productId, accountCode)) return false;
                // On this path checkedOnUtc keeps the plain value parsed above.
                SaveLastSuccessfulCheck(productId, accountCode, new SolveroCheckResponse());
                return true;
            }

            // The entropy must match ProtectOfflineCheck exactly, including the casing of
            // productId, or Unprotect throws.
            var entropy = Encoding.UTF8.GetBytes("SOLVERO Online Account Cache|" + productId);
            var encrypted = Convert.FromBase64String(protectedData);
            var parts = Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.LocalMachine)).Split('\u001f');
            if (parts.Length != 4
                || !string.Equals(parts[0], productId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(parts[2], accountCode.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            return DateTime.TryParse(parts[3], out checkedOnUtc);
        }
        catch
        {
            checkedOnUtc = DateTime.MinValue;
            return false;
        }
    }

    /// <summary>
    /// Only access and I/O errors are swallowed, so a location the user cannot write, such as the
    /// shared legacy folder, is skipped. Other exceptions still propagate.
    /// </summary>
    private static void SaveDocumentBestEffort(XDocument document, string path)
    {
        try
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
            document.Save(path);
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
    }

    private static string ProtectOfflineCheck(string productId, string accountCode, DateTime checkedOnUtc)
    {
        var plainText = productId + "\u001f" + GetStableCacheMachineCode() + "\u001f" + accountCode.Trim() + "\u001f" + checkedOnUtc.ToUniversalTime().ToString("O");
        var entropy = Encoding.UTF8.GetBytes("SOLVERO Online Account Cache|" + productId);
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), entropy, DataProtectionScope.LocalMachine));
    }

    /// <summary>
    /// True when either account file records this product and account together with a machine ID
    /// equal to the MachineGuid code or the hardware code. Accepting both lets records written with
    /// either code still match.
    /// </summary>
    private static bool IsAccountCachedForMachine(string productId, string accountCode)
    {
        return IsAccountCachedForMachine(AccountPath(productId), productId, accountCode)
            || IsAccountCachedForMachine(LegacyAccountPath(productId), productId, accountCode);
    }
    private static bool IsAccountCachedForMachine(string path, string productId, string accountCode)
    {
        if (!File.Exists(path)) return false;
        try
        {
            var root = XDocument.Load(path).Root;
            var machine = (string?)root?.Element("MachineId") ?? "";
            var currentMachine = string.Equals(machine, GetStableCacheMachineCode(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(machine, GetMachineCode(), StringComparison.OrdinalIgnoreCase);
            return string.Equals((string?)root?.Element("ProductId"), productId, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string?)root?.Element("AccountCode"), accountCode.Trim(), StringComparison.OrdinalIgnoreCase)
                && currentMachine;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns a denial with a reason for each failure, and the order check shows that reason in
    /// its entry dialog. The decrypted payload needs at least four |-separated fields, with the
    /// product at index 0 and the plain OrderNumber element at index 2. Bad Base64, a failed
    /// decryption and malformed XML all fall into the catch.
    /// </summary>
    private static SolveroLicenseResult LoadEtsyActivation(string productId)
    {
        var path = EtsyPath(productId);
        if (!File.Exists(path)) return SolveroLicenseResult.Denied("No Etsy activation was found.");

        try
        {
            var doc = XDocument.Load(path);
            var savedProduct = (string?)doc.Root?.Element("ProductId") ?? "";
            var order = (string?)doc.Root?.Element("OrderNumber") ?? "";
            var protectedData = (string?)doc.Root?.Element("ProtectedData") ?? "";

            if (!string.Equals(savedProduct, productId, StringComparison.OrdinalIgnoreCase))
                return SolveroLicenseResult.Denied("The saved activation belongs to a different product.");

            var encrypted = Convert.FromBase64String(protectedData);
            var entropy = Encoding.UTF8.GetBytes("SOLVERO Etsy Activation|" + productId);
            var plain = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.LocalMachine);
            var parts = Encoding.UTF8.GetString(plain).Split('|');

            if (parts.Length < 4 || !string.Equals(parts[0], productId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(parts[2], order, StringComparison.OrdinalIgnoreCase))
                return SolveroLicenseResult.Denied("The saved activation is not valid.");

            return new SolveroLicenseResult { Allowed = true, Message = "Saved Etsy activation is valid.", ProductId = productId, AccountCode = order };
        }
        catch
        {
            return SolveroLicenseResult.Denied("The saved Etsy activation could not be read.");
        }
    }

    /// <summary>
    /// Stores the hardware machine code, not the MachineGuid-based one, in both the plain MachineId
    /// element and the encrypted payload. doc.Save is called directly, so a write failure throws to
    /// the caller.
    /// </summary>
    private static void SaveEtsyActivation(string productId, string orderNumber, SolveroEtsyOrderResponse response)
    {
        var machineId = GetMachineCode();
        var plainText = productId + "|" + machineId + "|" + orderNumber + "|" + DateTime.UtcNow.ToString("O");
        var entropy = Encoding.UTF8.GetBytes("SOLVERO Etsy Activation|" + productId);
        var protectedData = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), entropy, DataProtectionScope.LocalMachine));
        var doc = new XDocument(
            new XElement("SolveroEtsyActivation",
                new XElement("ProductId", productId),
                new XElement("MachineId", machineId),
                new XElement("OrderNumber", orderNumber),
                new XElement("ActivationCount", response.ActivationCount),
                new XElement("MaxActivations", response.MaxActivations),
                new XElement("ActivatedOnUtc", DateTime.UtcNow.ToString("O")),
                new XElement("ProtectedData", protectedData)));
        doc.Save(EtsyPath(productId));
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with _, so a product ID such as a/b
    /// becomes a_b. A null value becomes Product.
    /// </summary>
    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string((value ?? "Product").Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Offers an update at most once per product, version and URL in this process. After a Yes, the
    /// URL must be an absolute https URI and the SHA-256 value valid before anything is downloaded.
    /// The download dialog receives the expected hash, and its installer is started through the
    /// shell with the runas verb to request elevation. After a successful start the process exits
    /// with code 0; if elevation is refused or the start fails, a message is shown and the
    /// application keeps running.
    /// </summary>
    private static void ShowUpdateNoticeIfNeeded(SolveroLicenseOptions options, SolveroLicenseResult result, System.Windows.Window? owner = null)
    {
        if (!result.UpdateAvailable || string.IsNullOrWhiteSpace(result.UpdateUrl))
            return;

        var key = options.ProductId + "|" + result.LatestVersion + "|" + result.UpdateUrl;
        // Add returns false for a key already present, which suppresses repeats. The key stays
        // stored even if the user then answers No.
        if (!OfferedUpdates.Add(key))
            return;

        var question = "An update is available for " + options.AppName + ".\r\n\r\nInstalled version: " + options.InstalledVersion + "\r\nLatest version: " + result.LatestVersion + "\r\n\r\nDownload and install the update now?\r\n\r\nWindows will ask for permission before the installer runs.";
        var answer = owner == null
            ? System.Windows.MessageBox.Show(question, options.AppName + " Update", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information)
            : System.Windows.MessageBox.Show(owner, question, options.AppName + " Update", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
        if (answer != System.Windows.MessageBoxResult.Yes)
            return;

        // Only https is accepted; an http or relative address stops here with no download.
        if (!Uri.TryCreate(result.UpdateUrl.Trim(), UriKind.Absolute, out var updateUri)
            || !string.Equals(updateUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.MessageBox.Show("The update address is invalid. No file was downloaded.", options.AppName + " Update", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }
        var expectedSha256 = NormalizeSha256(result.UpdateSha256);
        if (expectedSha256 == null)
        {
            System.Windows.MessageBox.Show("The update cannot be installed because its SHA-256 verification value is missing or invalid.\r\n\r\nNo file was downloaded.", options.AppName + " Update", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        var dialog = new SolveroUpdateDownloadDialog(updateUri, expectedSha256, options.ProductId, result.LatestVersion, options.AppName);
        // ShowDialog() != true covers both cancel and failure, and a message is shown only when
        // the dialog set ErrorMessage.
        if (owner != null) dialog.Owner = owner;
        if (dialog.ShowDialog() != true)
        {
            if (!string.IsNullOrWhiteSpace(dialog.ErrorMessage))
                System.Windows.MessageBox.Show(dialog.ErrorMessage, options.AppName + " Update", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = dialog.InstallerPath,
                WorkingDirectory = Path.GetDirectoryName(dialog.InstallerPath) ?? AppContext.BaseDirectory,
                UseShellExecute = true,
                Verb = "runas"
            });
            Environment.Exit(0);
        }
        catch (System.ComponentModel.Win32Exception win32) when (win32.NativeErrorCode == 1223)
        {
            // 1223 is the native error code this handler treats as the user refusing the elevation
            // prompt, so the current version keeps running.
            System.Windows.MessageBox.Show("The update installation was canceled. The current version will continue to run.", options.AppName + " Update", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("The verified update was downloaded, but the installer could not be started.\r\n\r\n" + ex.Message, options.AppName + " Update", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Accepts 64 hex digits with an optional 0x prefix and surrounding whitespace, and returns
    /// them upper-case; anything else gives null. For example, 0x followed by 64 hex digits is 66
    /// characters, becomes 64 once the prefix is removed, and passes, while a 63-digit value fails.
    /// </summary>
    private static string? NormalizeSha256(string? value)
    {
        var hash = (value ?? "").Trim();
        if (hash.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            hash = hash.Substring(2);
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
            return null;
        return hash.ToUpperInvariant();
    }
}
