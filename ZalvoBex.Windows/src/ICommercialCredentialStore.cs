/*
 * Contract for loading, saving and clearing a stored commercial secure session.
 */
namespace ZalvoBex.Windows;

internal interface ICommercialCredentialStore
{
    bool TryLoad(out CommercialSecureSession session);

    void Save(CommercialSecureSession session);

    void Clear();
}
