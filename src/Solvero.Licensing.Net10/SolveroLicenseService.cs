/*
 * Provides the desktop side of a licensing client: settings read from an XML file, types for the
 * JSON replies of the check and order endpoints, modal prompts for an account code or a
 * receipt/order number, and a dialog that downloads an update installer and checks its SHA-256.
 * SolveroLicenseOptions.Load resolves the file, reads the root's child elements, then Normalize
 * fills in defaults and insists on a ProductId. FromServer copies a check reply into
 * SolveroLicenseResult and turns null strings into empty ones. The download dialog starts work
 * when it loads and writes to a ".download" file while hashing. It renames that file to
 * InstallerPath only after the hash matches, and callers read DialogResult, InstallerPath and
 * ErrorMessage once it closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Management;

namespace Solvero.Licensing.Net10;

/// <summary>
/// Modal window that does all its work in the Loaded handler. Every outcome sets DialogResult, so
/// it must be shown with ShowDialog. DialogResult is true only when the downloaded bytes hash to
/// _expectedHash.
/// </summary>
internal sealed class SolveroUpdateDownloadDialog : Window
{
    private readonly Uri _updateUri;
    /// <summary>
    /// Compared case-insensitively with the uppercase hex from Convert.ToHexString, so lower- or
    /// uppercase hex both match, but any prefix or separators make verification fail.
    /// </summary>
    private readonly string _expectedHash;
    /// <summary>
    /// The Cancel button, the Closing handler and every awaited download step share this one
    /// source, so any of them stops the transfer.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private readonly TextBlock _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _cancelButton;
    /// <summary>
    /// Read by the Closing handler: while it is false, a close attempt becomes a cancellation
    /// instead.
    /// </summary>
    private bool _downloadFinished;
    /// <summary>
    /// Stays empty on success and on user cancellation, so a false DialogResult with an empty
    /// message means cancelled and a non-empty one means failed.
    /// </summary>
    public string ErrorMessage { get; private set; } = "";

    public SolveroUpdateDownloadDialog(
        Uri updateUri,
        string expectedHash,
        string productId,
        string latestVersion,
        string appName)
    {
        _updateUri = updateUri;
        _expectedHash = expectedHash;
        Title = appName + " Update";
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        Width = 540;
        Height = 175;

        _statusLabel = new TextBlock { Text = "Preparing download..." };
        _progressBar = new ProgressBar
        {
            Height = 22,
            Minimum = 0,
            Maximum = 100,
            IsIndeterminate = true
        };
        _cancelButton = new Button
        {
            Content = "Cancel",
            Width = 100,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _cancelButton.Click += (_, _) => _cancellation.Cancel();

        Grid content = new() { Margin = new Thickness(20) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_statusLabel, 0);
        Grid.SetRow(_progressBar, 2);
        Grid.SetRow(_cancelButton, 4);
        content.Children.Add(_statusLabel);
        content.Children.Add(_progressBar);
        content.Children.Add(_cancelButton);
        Content = content;

        // Blank ids fall back to appName or "latest" before sanitizing. For example, product
        // "Acme:Pro" with version "2.1" gives folder Updates\Acme_Pro and file
        // "Acme_Pro-2.1-setup.exe".
        string safeProduct = SanitizeFilePart(string.IsNullOrWhiteSpace(productId) ? appName : productId);
        string safeVersion = SanitizeFilePart(string.IsNullOrWhiteSpace(latestVersion) ? "latest" : latestVersion);
        string updateFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SOLVERO Licensing",
            "Updates",
            safeProduct);
        // Runs in the constructor, so a folder that cannot be created throws before the window
        // ever shows. A folder that already exists is left as is.
        Directory.CreateDirectory(updateFolder);
        InstallerPath = Path.Combine(updateFolder, $"{safeProduct}-{safeVersion}-setup.exe");

        // The download starts on Loaded, after the window is visible, so progress updates have
        // something to draw on.
        Loaded += DownloadDialogShown;
        Closing += DownloadDialogClosing;
    }

    public string InstallerPath { get; }

    /// <summary>
    /// The download code sets _downloadFinished before it closes the window, so its own closes pass
    /// this check, while earlier user closes are vetoed.
    /// </summary>
    private void DownloadDialogClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_downloadFinished)
        {
            // Closing while the download runs only cancels it; the dialog closes once cleanup is done.
            _cancellation.Cancel();
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Each path, whether success, user cancel or any other exception, sets DialogResult and calls
    /// Close, so the modal loop ends. Awaits here resume on the UI thread, which is what allows the
    /// controls to be updated inside the loop.
    /// </summary>
    private async void DownloadDialogShown(object? sender, EventArgs e)
    {
        // A partial or unverified download is only ever written to this side file, never under
        // InstallerPath.
        string partialPath = InstallerPath + ".download";
        try
        {
            TryDelete(partialPath);
            _statusLabel.Text = "Downloading update...";

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed through
            // the loop below instead of being buffered in memory first.
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            using HttpResponseMessage response = await client.GetAsync(
                _updateUri,
                HttpCompletionOption.ResponseHeadersRead,
                _cancellation.Token);
            // A non-success status throws HttpRequestException, which the general catch reports in
            // ErrorMessage.
            response.EnsureSuccessStatusCode();

            // The length may be missing or zero, for example with chunked replies. The bar then
            // stays indeterminate and no percentage is shown.
            long? totalBytes = response.Content.Headers.ContentLength;
            if (totalBytes is > 0)
            {
                _progressBar.IsIndeterminate = false;
                _progressBar.Value = 0;
            }

            string actualHashText;
            // Both streams are disposed when this block ends, which releases the FileShare.None
            // handle before File.Move, the move from partialPath to InstallerPath, further down.
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                await using Stream input = await response.Content.ReadAsStreamAsync(_cancellation.Token);
                await using FileStream output = new(
                    partialPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 128 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);

                byte[] buffer = new byte[128 * 1024];
                long downloadedBytes = 0;
                while (true)
                {
                    int bytesRead = await input.ReadAsync(buffer, _cancellation.Token);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    // The same bytes are written and then hashed, so the hash covers exactly what
                    // lands on disk.
                    await output.WriteAsync(buffer.AsMemory(0, bytesRead), _cancellation.Token);
                    hash.AppendData(buffer, 0, bytesRead);
                    downloadedBytes += bytesRead;

                    if (totalBytes is > 0)
                    {
                        // Integer percent: 3,500,000 of 10,000,000 bytes gives 350,000,000 /
                        // 10,000,000 = 35. The clamp holds the value at 100 if the server sends
                        // more than Content-Length announced.
                        int percent = (int)Math.Clamp(downloadedBytes * 100 / totalBytes.Value, 0, 100);
                        _progressBar.Value = percent;
                        _statusLabel.Text = $"Downloading update... {percent}%";
                    }
                }

                await output.FlushAsync(_cancellation.Token);
                byte[] actualHash = hash.GetHashAndReset();
                actualHashText = Convert.ToHexString(actualHash);
            }

            // A mismatch throws into the general catch, which deletes the partial file and puts
            // this text into ErrorMessage.
            if (!string.Equals(actualHashText, _expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The downloaded update did not match the published SHA-256 value. The file was deleted and will not be installed.");
            }

            _statusLabel.Text = "Download verified. Starting installer...";
            _progressBar.IsIndeterminate = false;
            _progressBar.Value = 100;
            // File.Move without overwrite throws if the target exists, so an older installer is
            // removed first. If that delete silently fails, the move throws and the general catch
            // reports it.
            TryDelete(InstallerPath);
            File.Move(partialPath, InstallerPath);

            // Setting DialogResult already begins closing the window and fires Closing, so the
            // flag has to be true before it.
            _downloadFinished = true;
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            TryDelete(partialPath);
            _downloadFinished = true;
            DialogResult = false;
            Close();
        }
        catch (Exception ex)
        {
            TryDelete(partialPath);
            ErrorMessage = "The update could not be downloaded and verified.\r\n\r\n" + ex.Message;
            _downloadFinished = true;
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Replaces each character that is not allowed in a file name with '_' and trims the result.
    /// Null, or a result that is blank, becomes "Update". For example, "  " gives "Update" and
    /// "A&lt;B" gives "A_B".
    /// </summary>
    private static string SanitizeFilePart(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string cleaned = new(
            (value ?? "Update")
            .Select(c => invalid.Contains(c) ? '_' : c)
            .ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? "Update" : cleaned.Trim();
    }

    /// <summary>
    /// Missing files are skipped and delete failures are swallowed, so calling this from the catch
    /// blocks cannot throw again.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup is best-effort; the next update attempt removes stale files.
        }
    }
}

/// <summary>
/// Settings either filled by Load or set by a caller who then calls Normalize, which applies
/// defaults and the ProductId check.
/// </summary>
public sealed class SolveroLicenseOptions
{
    public string ApiUrl { get; set; } = "";
    public string EtsyOrderApiUrl { get; set; } = "";
    public string ActivationMode { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string AccountCode { get; set; } = "";
    public string InstalledVersion { get; set; } = "";
    public string AppName { get; set; } = "";
    public bool RequireAccountCode { get; set; } = true;

    /// <summary>
    /// The match ignores case. Any other value, including the default "OnlineAccount", counts as
    /// not receipt mode.
    /// </summary>
    public bool IsEtsyReceiptMode =>
        string.Equals(ActivationMode, "EtsyReceipt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A relative name resolves against AppContext.BaseDirectory, not the current directory. Only
    /// direct children of the root are read, and the root's own name is not checked. Malformed XML
    /// throws from XDocument.Load.
    /// </summary>
    public static SolveroLicenseOptions Load(string configFileName)
    {
        string path = Path.IsPathRooted(configFileName)
            ? configFileName
            : Path.Combine(AppContext.BaseDirectory, configFileName);

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The SOLVERO license settings file was not found.", path);
        }

        XDocument document = XDocument.Load(path);
        XElement root = document.Root
            ?? throw new InvalidOperationException("The SOLVERO license settings file is empty.");

        return new SolveroLicenseOptions
        {
            ApiUrl = Read(root, "ApiUrl"),
            EtsyOrderApiUrl = Read(root, "EtsyOrderApiUrl"),
            ActivationMode = Read(root, "ActivationMode"),
            ProductId = Read(root, "ProductId"),
            AccountCode = Read(root, "AccountCode"),
            InstalledVersion = Read(root, "InstalledVersion"),
            AppName = Read(root, "AppName"),
            RequireAccountCode = ReadBool(root, "RequireAccountCode", true)
        }.Normalize();
    }

    /// <summary>
    /// Changes this instance in place and returns it for chaining. Blank URLs, mode and version get
    /// defaults, and the other strings are trimmed. RequireAccountCode is left untouched.
    /// </summary>
    public SolveroLicenseOptions Normalize()
    {
        ApiUrl = string.IsNullOrWhiteSpace(ApiUrl)
            ? "https://license.example/license-api/check.php"
            : ApiUrl.Trim();
        EtsyOrderApiUrl = string.IsNullOrWhiteSpace(EtsyOrderApiUrl)
            ? "https://license.example/license-api/etsy_order.php"
            : EtsyOrderApiUrl.Trim();
        ActivationMode = string.IsNullOrWhiteSpace(ActivationMode)
            ? "OnlineAccount"
            : ActivationMode.Trim();
        // The ?. guards against callers assigning null, which the non-nullable property does not
        // stop at runtime.
        ProductId = ProductId?.Trim() ?? "";
        AccountCode = AccountCode?.Trim() ?? "";
        InstalledVersion = string.IsNullOrWhiteSpace(InstalledVersion) ? "1.0.0.0" : InstalledVersion.Trim();
        // ProductId is trimmed above before it serves as the fallback, and the check below rejects
        // a blank one, so AppName cannot end up blank here.
        AppName = string.IsNullOrWhiteSpace(AppName) ? ProductId : AppName.Trim();

        if (string.IsNullOrWhiteSpace(ProductId))
        {
            throw new InvalidOperationException("The SOLVERO license settings must include a ProductId.");
        }

        return this;
    }

    /// <summary>
    /// A missing element casts to null and becomes "". Otherwise the element's trimmed text is
    /// returned.
    /// </summary>
    private static string Read(XElement root, string name) =>
        ((string?)root.Element(name) ?? "").Trim();

    /// <summary>
    /// Only "true", in any case, gives true. A missing or blank value gives defaultValue, and any
    /// other text such as "1" or "yes" gives false.
    /// </summary>
    private static bool ReadBool(XElement root, string name, bool defaultValue)
    {
        string value = Read(root, name);
        return string.IsNullOrWhiteSpace(value)
            ? defaultValue
            : value.Equals("true", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// The outcome handed to callers. Denied builds a refusal with every other field at its default.
/// </summary>
public sealed class SolveroLicenseResult
{
    public bool Allowed { get; set; }
    public string Message { get; set; } = "";
    public string AccountCode { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public bool ContentEnabled { get; set; }
    public bool UpdatesEnabled { get; set; }
    public bool UpdateAvailable { get; set; }
    public string LatestVersion { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    public string UpdateSha256 { get; set; } = "";

    public static SolveroLicenseResult Denied(string message) =>
        new() { Allowed = false, Message = message };

    /// <summary>
    /// Null strings become "", while booleans are copied as received.
    /// </summary>
    internal static SolveroLicenseResult FromServer(SolveroCheckResponse response) =>
        new()
        {
            Allowed = response.Ok,
            Message = response.Message ?? "",
            AccountCode = response.AccountCode ?? "",
            ProductId = response.ProductId ?? "",
            ProductName = response.ProductName ?? "",
            LatestVersion = response.LatestVersion ?? "",
            UpdateUrl = response.UpdateUrl ?? "",
            UpdateSha256 = response.UpdateSha256 ?? "",
            ContentEnabled = response.ContentEnabled,
            UpdatesEnabled = response.UpdatesEnabled,
            UpdateAvailable = response.UpdateAvailable
        };
}

/// <summary>
/// Shape of the check endpoint's JSON, with snake_case names mapped by attribute. Absent booleans
/// deserialize as false.
/// </summary>
internal sealed class SolveroCheckResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("account_code")] public string? AccountCode { get; set; }
    [JsonPropertyName("product_id")] public string? ProductId { get; set; }
    [JsonPropertyName("product_name")] public string? ProductName { get; set; }
    [JsonPropertyName("content_enabled")] public bool ContentEnabled { get; set; }
    [JsonPropertyName("updates_enabled")] public bool UpdatesEnabled { get; set; }
    [JsonPropertyName("update_available")] public bool UpdateAvailable { get; set; }
    [JsonPropertyName("latest_version")] public string? LatestVersion { get; set; }
    [JsonPropertyName("update_url")] public string? UpdateUrl { get; set; }
    [JsonPropertyName("update_sha256")] public string? UpdateSha256 { get; set; }
}

/// <summary>
/// Shape of the order endpoint's JSON. Absent counts deserialize as 0.
/// </summary>
internal sealed class SolveroEtsyOrderResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("product_id")] public string? ProductId { get; set; }
    [JsonPropertyName("activation_count")] public int ActivationCount { get; set; }
    [JsonPropertyName("max_activations")] public int MaxActivations { get; set; }
}

/// <summary>
/// Modal prompt. AccountCode should be read only after ShowDialog returns true.
/// </summary>
internal sealed class AccountCodeDialog : Window
{
    public string AccountCode => _accountCode.Text.Trim();
    private readonly TextBox _accountCode = new();

    public AccountCodeDialog(SolveroLicenseOptions options)
    {
        Title = "Activate " + options.AppName;
        Width = 460;
        Height = 210;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;

        var label = new TextBlock
        {
            Text = "Enter your SOLVERO account code to activate " + options.AppName + "."
        };
        // Typed letters are converted to uppercase as they are entered.
        _accountCode.CharacterCasing = CharacterCasing.Upper;
        _accountCode.Height = 30;

        var ok = new Button
        {
            Content = "Activate",
            Width = 85,
            Height = 32,
            IsDefault = true
        };
        // A blank entry shows a warning and keeps the dialog open. Setting DialogResult to true
        // closes it.
        ok.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(AccountCode))
            {
                MessageBox.Show(this, "Enter the account code.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        };

        // IsCancel lets Escape trigger this button, and setting DialogResult to false closes the
        // dialog.
        var cancel = new Button
        {
            Content = "Cancel",
            Width = 85,
            Height = 32,
            IsCancel = true
        };
        cancel.Click += (_, _) => DialogResult = false;

        Content = BuildActivationLayout(label, _accountCode, ok, cancel);
    }

    /// <summary>
    /// Shared by both activation dialogs. Label, input and buttons go in rows 0, 2 and 4, with rows
    /// 1 and 3 as fixed gaps. It also sets the margin on the passed ok button.
    /// </summary>
    internal static Grid BuildActivationLayout(TextBlock label, TextBox input, Button ok, Button cancel)
    {
        var grid = new Grid { Margin = new Thickness(18) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        ok.Margin = new Thickness(0, 0, 10, 0);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        Grid.SetRow(label, 0);
        Grid.SetRow(input, 2);
        Grid.SetRow(buttons, 4);
        grid.Children.Add(label);
        grid.Children.Add(input);
        grid.Children.Add(buttons);

        return grid;
    }
}

/// <summary>
/// Same flow as AccountCodeDialog, but it asks for a receipt/order number and can show a reason
/// under the prompt.
/// </summary>
internal sealed class EtsyReceiptDialog : Window
{
    public string OrderNumber => _orderNumber.Text.Trim();
    private readonly TextBox _orderNumber = new();

    public EtsyReceiptDialog(SolveroLicenseOptions options, string reason)
    {
        Title = "Activate " + options.AppName;
        Width = 500;
        Height = 235;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;

        var label = new TextBlock
        {
            Text = "Enter your Etsy receipt/order number to activate " + options.AppName + ".",
            TextWrapping = TextWrapping.Wrap
        };
        // A blank reason leaves only the prompt. Otherwise the reason goes on its own line below
        // it.
        if (!string.IsNullOrWhiteSpace(reason))
        {
            label.Text += "\r\n" + reason;
        }
        _orderNumber.Height = 30;

        var ok = new Button
        {
            Content = "Activate",
            Width = 85,
            Height = 32,
            IsDefault = true
        };
        ok.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(OrderNumber))
            {
                MessageBox.Show(this, "Enter the Etsy receipt/order number.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        };

        var cancel = new Button
        {
            Content = "Cancel",
            Width = 85,
            Height = 32,
            IsCancel = true
        };
        cancel.Click += (_, _) => DialogResult = false;

        Content = AccountCodeDialog.BuildActivationLayout(label, _orderNumber, ok, cancel);
    }
}
