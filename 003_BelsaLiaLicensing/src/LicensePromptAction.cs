namespace BelsaLia.Licensing;

/// <summary>
/// High-level outcomes the gate can show when licensing is blocking.
/// </summary>
public enum LicensePromptAction
{
    /// <summary>
    /// Each value is one choice the gate can offer while licensing blocks the app.
    /// </summary>
    Exit,
    Retry,
    Activate,
    OpenPricing,
    UpdateNow
}
