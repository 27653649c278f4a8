/*
 * Offline check results: ok, clock set back, expired or returned.
 */
namespace Ixveren.Licensing.Net48.Agent;

public enum OfflineCheck
{
    Ok,
    ClockSetBack,
    Expired,
    Returned,
}
