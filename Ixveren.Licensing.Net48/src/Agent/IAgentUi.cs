/*
 * The agent's user interface: an async login prompt that returns an answer, a refusal message, a
 * countdown that also receives a Task<bool> named saved, a locked text and a plain message.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Ixveren.Licensing.Net48.Agent;

public interface IAgentUi
{
    Task<LoginAnswer> AskLoginAsync(LoginRequest request, CancellationToken cancellationToken);

    Task ShowRefusalAsync(string message, CancellationToken cancellationToken);

    Task ShowCountdownAsync(string text, int seconds, Task<bool> saved, CancellationToken cancellationToken);

    void ShowLocked(string text);

    void Show(string what);
}
