/*
 * Holds vault fields: PIN policy version (default 1), salts, and the master key encrypted by PIN
 * and by recovery.
 */
namespace Backend.Services;

public class VaultData
{
    public int PinPolicyVersion { get; set; } = 1;
    public string Salt { get; set; } = "";
    public string EncryptedMasterKeyByPin { get; set; } = "";

    // Recovery (optional)
    public string RecoverySalt { get; set; } = "";
    public string EncryptedMasterKeyByRecovery { get; set; } = "";
}
