namespace Diktiergeraet.Service.Security;

/// <summary>Protects secrets the service stores.</summary>
public interface ISecretProtector
{
    /// <summary>
    /// Tells whether Protect and Unprotect can be used at all in the current setup.
    /// </summary>
    bool CanProtect { get; }

    byte[] Protect(byte[] plain);

    byte[] Unprotect(byte[] stored);
}
