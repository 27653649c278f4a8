using System;

namespace Ixveren.Licensing.Net48.Agent;

/// <summary>
/// The product's read of "the licence now", one shape no matter the delivery mode.
/// </summary>
public sealed record HostView(
    HostMode Mode,
    AgentStatus OnlineStatus,
    string? EndingReason,
    string? Email,
    string? DongleHid,
    DateTime? LicenceValidTo,
    DateTimeOffset? OfflineValidTo,
    bool OfflineInstitutional,
    DateTimeOffset? DongleValidTo);
