/*
 * Exposes the current UTC instant and a separate TimeSpan named Monotonic.
 */
using System;

namespace Ixveren.Licensing.Net48.Agent;

public interface IAgentClock
{
    DateTimeOffset UtcNow { get; }

    TimeSpan Monotonic { get; }
}
