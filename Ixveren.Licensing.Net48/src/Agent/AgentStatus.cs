/*
 * Agent states; TrayStatus.From warns, while online, on every non-Active value.
 */
namespace Ixveren.Licensing.Net48.Agent;

public enum AgentStatus
{
    NotStarted,
    SignInRequired,
    ServerUnreachable,
    Active,
    Reconnecting,
    Refused,
    Ended,
    Stopped,
}
