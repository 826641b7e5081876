/*
 * Account actions from the page: activation and recovery go through the account client, logout
 * clears the stored session, and after each change the page gets a fresh accountState message.
 */
using System.Text.Json;
using System.Windows;

namespace ZalvoBex.Windows;

public partial class MainWindow
{
    private Task SendAccountStateAsync(bool includeRecoveryCode)
    {
        // The recovery code is sent only when asked for, which happens right after activation or
        // recovery.
        var activated = credentialStore.TryLoad(out var session);
        return SendAsync("accountState", new
        {
            activated,
            accountId = activated ? session.AccountId : "",
            expiresAtMs = activated ? session.ExpiresAtMs : 0,
            recoveryCode = activated && includeRecoveryCode ? session.RecoveryCode : ""
        });
    }

    private async Task ActivateAccountAsync(JsonElement payload)
    {
        var code = ReadJsonText(payload, "code").Trim();
        // A blank code is rejected before any request is made.
        if (code.Length == 0)
        {
            await SendAsync("error", new { message = "请输入激活码" });
            return;
        }
        await ReportAccountResultAsync(await accountClient.ActivateAsync(code));
    }

    private async Task RecoverAccountAsync(JsonElement payload) =>
        await ReportAccountResultAsync(await accountClient.RecoverAsync(ReadJsonText(payload, "code").Trim()));

    private async Task ReportAccountResultAsync(string? error)
    {
        // A null error means the session was saved; the state is resent either way.
        await SendAsync(error is null ? "toast" : "error", new { message = error ?? "账号已激活。" });
        await SendAccountStateAsync(true);
    }

    private async Task LogoutAccountAsync()
    {
        credentialStore.Clear();
        await SendAccountStateAsync(false);
    }

    private async Task CopyAccountRecoveryCodeAsync(JsonElement payload)
    {
        var stored = credentialStore.TryLoad(out var session) ? session.RecoveryCode : "";
        // A code sent by the page is tried first, with the stored code passed as fallback.
        var code = ReadJsonText(payload, "code").TrimOrFallback(stored);
        if (string.IsNullOrWhiteSpace(code))
        {
            await SendAsync("toast", new { message = "还没有恢复码，请先激活账号。" });
            return;
        }
        Clipboard.SetText(code);
        await SendAsync("toast", new { message = "恢复码已复制。" });
    }
}
