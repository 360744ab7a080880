namespace BelsaLia.Licensing;

/// <summary>
/// High-level outcomes the gate can show when licensing is blocking, one value per choice the
/// prompt offers.
/// </summary>
public enum LicensePromptAction
{
    Exit,
    Retry,
    Activate,
    OpenPricing,
    UpdateNow
}
