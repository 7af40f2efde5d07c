/*
 * Holds the fields of one license as plain strings, each defaulting to empty rather than null.
 * Nothing in this class checks, parses or validates them.
 */
namespace JalsaVel.Core.Licensing;

internal sealed class LicenseData
{
    public string ProductId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string HardwareId { get; set; } = string.Empty;
    public string Edition { get; set; } = string.Empty;
    public string MinimumVersion { get; set; } = string.Empty;
    public string IssuedUtc { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
}
