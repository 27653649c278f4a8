/*
 * Host modes; TrayStatus.From treats Starting and Online alike as online.
 */
namespace Ixveren.Licensing.Net48.Agent;

public enum HostMode
{
    Starting,
    Online,
    Offline,
    Dongle,
}
