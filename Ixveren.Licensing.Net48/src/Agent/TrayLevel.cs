/*
 * Tray icon severity as chosen by TrayStatus.From: ok, warn or danger.
 */
namespace Ixveren.Licensing.Net48.Agent;

public enum TrayLevel
{
    Ok,
    Warn,
    Danger,
}
