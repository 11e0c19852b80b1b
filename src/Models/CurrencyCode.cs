namespace Galviren.Devices.PayOnepos.Models
{
    /// <summary>
    /// Values are ISO 4217 numeric codes and go on the wire as they are, so they must not be
    /// renumbered.
    /// </summary>
    internal enum CurrencyCode
    {
        // Minimal set of currencies used in the system
        EUR = 978,
        CZK = 203,
        PLN = 985,
        HUF = 348,
    }
}
