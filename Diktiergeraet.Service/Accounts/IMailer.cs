namespace Diktiergeraet.Service.Accounts;

/// <summary>Sends account emails.</summary>
internal interface IMailer
{
    /// <summary>Whether sends can succeed.</summary>
    bool IsAvailable { get; }

    /// <summary>Sends a sign-in code to the given address.</summary>
    Task SendCodeAsync(string email, string code, CancellationToken cancellationToken);
}
