/*
 * Debug logging counts as on whenever the diagnostics report an end time.
 */
namespace NormeTix {
    internal sealed partial class WpfAgentUi {
        private bool DebugIsOn() => diagnostics.DebugUntil() != null;
    }
}
