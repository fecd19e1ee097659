/*
 * Backs the about page. It exposes product, version and runtime diagnostics text, plus a command
 * that compares the latest published version from UpdateChecker with this assembly's version. A
 * second command opens the download page only after such a check has found a newer version.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrismLoupe.App.Services;

namespace PrismLoupe.App.ViewModels;

/// <summary>Checks for updates and shows diagnostics.</summary>
public sealed partial class AboutViewModel : ObservableObject
{
    private readonly HttpClient _client;

    /// <summary>
    /// The parameterless constructor uses the shared UpdateChecker client; the internal one lets a
    /// different HttpClient be supplied.
    /// </summary>
    public AboutViewModel() : this(UpdateChecker.Client) { }

    internal AboutViewModel(HttpClient client) => _client = client;

    public string Product => "PrismLoupe";
    /// <summary>
    /// Keeps three version components (major.minor.build) and drops the revision.
    /// </summary>
    public string Version => Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
    public string Author => "Jane Doe";
    public string Email => "author@mail.example";
    public string Copyright => "© 2026 Jane Doe. All rights reserved.";
    public string Diagnostics =>
        $"PrismLoupe {Version}{Environment.NewLine}" +
        $".NET {Environment.Version}{Environment.NewLine}" +
        $"{Environment.OSVersion}{Environment.NewLine}" +
        $"{(Environment.Is64BitProcess ? "64-bit" : "32-bit")}{Environment.NewLine}" +
        $"CPU: {Environment.ProcessorCount}";
    [ObservableProperty]
    private string _updateStatus = "可在设置中开启启动检查。";
    [ObservableProperty] private bool _updateAvailable;

    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        UpdateStatus = "正在检查更新…";
        try
        {
            var latest = await UpdateChecker.GetLatestAsync(_client);
            // The newer-version test uses System.Version ordering, comparing component by
            // component.
            UpdateAvailable = latest > System.Version.Parse(Version);
            UpdateStatus = UpdateAvailable ? $"发现新版本 v{latest}" : "已是最新版本";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException
            or InvalidDataException or System.Text.Json.JsonException)
        {
            UpdateStatus = "暂时无法检查更新，请稍后重试。";
        }
    }

    [RelayCommand]
    private void OpenDownload()
    {
        // Does nothing until a check has found a newer version.
        if (!UpdateAvailable)
            return;
        try
        {
            // Always our own release page — never a network-supplied URL.
            Process.Start(new ProcessStartInfo("https://downloads.example/download.html") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // When the shell cannot launch a browser, the status shows the address to open by
            // hand.
            UpdateStatus = "请用浏览器打开 downloads.example/download.html";
        }
    }
}
