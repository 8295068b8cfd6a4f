using System.Security.Cryptography;
using System.Text;

namespace ControllerMapper.Licensing;

public static class MachineFingerprint
{
    public static string Current { get; } = Compute();

    private static string Compute()
    {
        string enchanted;
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the same MachineGuid
            // as a 64-bit one.
            using var enchantedKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // If the key or value is absent, or access fails, the machine name is hashed instead,
            // so the result changes if the computer is renamed.
            enchanted = enchantedKey?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                         or UnauthorizedAccessException
                                         or System.IO.IOException)
        {
            enchanted = Environment.MachineName;
        }

        // The fixed prefix makes this hash differ from any plain hash of the same GUID.
        var enchantedBytes = Encoding.UTF8.GetBytes("nebula-machine|" + enchanted);
        var enchantedHash = SHA256.HashData(enchantedBytes);
        var enchantedBase64 = Convert.ToBase64String(enchantedHash);
        // Base64 of a 32-byte SHA-256 hash is 44 characters; the URL-safe form keeps the first 16,
        // so the identifier is always 16 characters.
        return enchantedBase64.TrimEnd('=').Replace('+', '-').Replace('/', '_')[..16];
    }
}
