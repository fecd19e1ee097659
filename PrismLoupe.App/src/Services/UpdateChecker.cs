/*
 * Asks the update server for the latest published version. The address is the app config value
 * PrismLoupe.UpdateUrl (runtimeconfig.json beside the program), and the server answers with JSON
 * such as {"version":"1.4.0"}.
 */
using System.Net.Http;
using System.Text.Json;

namespace PrismLoupe.App.Services;

public static class UpdateChecker
{
    public static HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// A missing setting, a non-success status or an answer without a readable version throws
    /// HttpRequestException, JsonException or InvalidDataException.
    /// </summary>
    public static async Task<Version> GetLatestAsync(HttpClient client)
    {
        var address = AppContext.GetData("PrismLoupe.UpdateUrl") as string
            ?? throw new InvalidDataException("未配置更新地址 PrismLoupe.UpdateUrl。");
        using var response = await client.GetAsync(address).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        return json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("version", out var value)
            && value.ValueKind == JsonValueKind.String && Version.TryParse(value.GetString(), out var version)
            ? version : throw new InvalidDataException("更新服务器的回答里没有版本号。");
    }
}
