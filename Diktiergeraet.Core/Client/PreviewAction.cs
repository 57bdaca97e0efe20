namespace Diktiergeraet.Core.Client;

/// <summary>The action a Preview panel's button performs.</summary>
public enum PreviewAction
{
    /// <summary>No button is shown.</summary>
    None,

    /// <summary>Upload the remembered recording again.</summary>
    Retry,

    /// <summary>Start the sign-in flow.</summary>
    SignIn,

    /// <summary>Open the account area.</summary>
    ViewAccount,

    /// <summary>Open the client settings window.</summary>
    OpenSettings,

    /// <summary>Place the delivered text on the clipboard.</summary>
    Copy,
}
