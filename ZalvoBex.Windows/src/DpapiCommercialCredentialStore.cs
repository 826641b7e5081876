/*
 * Keeps one account session on disk encrypted with Windows DPAPI for the current user; Save writes
 * it, TryLoad decrypts and parses it, and Clear deletes the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using LiveCoachAnchorClient.Services;

namespace ZalvoBex.Windows;

/// <summary>
/// session.bin in the data folder: the session as JSON, protected for the current Windows user.
/// </summary>
internal sealed class DpapiCommercialCredentialStore : ICommercialCredentialStore
{
    private static readonly string FilePath = Path.Combine(AnchorProfileStore.DataFolder, "session.bin");

    public bool TryLoad(out CommercialSecureSession session)
    {
        // On false, session is null despite its type, so read it only after a true result.
        session = null!;
        try
        {
            if (!File.Exists(FilePath)) return false;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            // Default serializer options on both sides, so names match what Save wrote.
            session = JsonSerializer.Deserialize<CommercialSecureSession>(json)!;
            return session is not null;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            // A file from another user or machine fails to decrypt and reads as no session.
            return false;
        }
    }

    public void Save(CommercialSecureSession session)
    {
        Directory.CreateDirectory(AnchorProfileStore.DataFolder);
        File.WriteAllBytes(FilePath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), null, DataProtectionScope.CurrentUser));
    }

    public void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
