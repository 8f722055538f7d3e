/*
 * Names nine licence states; Unknown, listed first, is the default zero value.
 */
namespace AutocadMcpAi.Licensing;

public enum LicenceState
{
    Unknown,
    Trial,
    Active,
    Grace,
    Expired,
    Revoked,
    DeviceLimit,
    NotFound,
    NeedsOnline,
}
