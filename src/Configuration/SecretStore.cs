using System.Security.Cryptography;
using System.Text;

namespace TradingOverlay.Configuration;

/// <summary>Keeps a secret encrypted for the signed-in Windows account (DPAPI).</summary>
public static class SecretStore
{
    public static string Protect(string secret) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));

    /// <summary>The secret, or null when there is none or it does not decrypt for this account.</summary>
    public static string? TryUnprotect(string? protectedSecret)
    {
        if (string.IsNullOrEmpty(protectedSecret)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedSecret), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
