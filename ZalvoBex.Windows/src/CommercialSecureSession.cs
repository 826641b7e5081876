/*
 * An account session as saved by the credential store, with its expiry in milliseconds.
 */
namespace ZalvoBex.Windows;

internal sealed record CommercialSecureSession(string AccountId, string AccessToken, string RecoveryCode, long ExpiresAtMs);
