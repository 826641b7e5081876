using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalvoBex.Windows;

/// <summary>
/// Talks to the account service at LIVECOACH_ACCOUNT_URL; a session it grants is saved in the store.
/// </summary>
internal sealed class CommercialAccountClient(HttpClient client, ICommercialCredentialStore store, string? accountUrl)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public Task<string?> ActivateAsync(string code) => PostAsync("activate", new { activation_code = code });

    public Task<string?> RecoverAsync(string code) => PostAsync("recover", new { recovery_code = code });

    /// <summary>
    /// Returns null when a session was saved, else the error to show.
    /// </summary>
    private async Task<string?> PostAsync(string action, object body)
    {
        if (string.IsNullOrWhiteSpace(accountUrl)) return "账号服务未配置";
        using var response = await client.PostAsJsonAsync($"{accountUrl.TrimEnd('/')}/api/account/{action}", body);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                if (JsonFields.Field(document.RootElement, "error") is { ValueKind: JsonValueKind.String } error) return error.GetString();
            }
            catch (JsonException)
            {
            }
            return $"账号服务拒绝了请求（{(int)response.StatusCode}）";
        }
        store.Save(JsonSerializer.Deserialize<CommercialSecureSession>(text, Options)!);
        return null;
    }
}
