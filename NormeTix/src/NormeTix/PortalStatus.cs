using System;

namespace NormeTix
{
    internal static class PortalStatus
    {
        /// <summary>How long the tray waits to learn whether the portal is open.</summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    }
}
