using System;
using System.Threading;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Api;
using Ixveren.Licensing.Net48.Crypto;
using Ixveren.Licensing.Net48.Machine;
using Ixveren.Licensing.Net48.Storage;
using Ixveren.Licensing.Net48.Tokens;

namespace Ixveren.Licensing.Net48.Agent;

/// <summary>The offline licence (or activation window) lifecycle: issue, import, periodic return,
/// expiry and drop.</summary>
public sealed class OfflineAgent
{
    public static readonly TimeSpan ReturnInterval = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

    /// <summary>The bound on the return attempted at startup.</summary>
    public static readonly TimeSpan StartupReturnTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Slack allowed before the clock is judged to have been set back.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    private const string IssuePath = "api/v1/client/offline/issue";
    private const string ReturnPath = "api/v1/client/offline/return";
    private const string StatusPath = "api/v1/client/offline/status";

    private readonly AgentOptions options;
    private readonly LicensingTransport transport;
    private readonly ProtectedFile licenceFile;
    private readonly ProtectedFile guardFile;
    private readonly TokenVerifier verifier;
    private readonly MachineIdentity machine;
    private readonly IAgentClock clock;
    private TimeSpan lastReturnAttempt;

    public OfflineAgent(
        AgentOptions options,
        LicensingTransport transport,
        ProtectedFile licenceFile,
        ProtectedFile guardFile,
        TokenVerifier verifier,
        MachineIdentity machine,
        IAgentClock? clock = null)
    {
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        this.licenceFile = licenceFile ?? throw new ArgumentNullException(nameof(licenceFile));
        this.guardFile = guardFile ?? throw new ArgumentNullException(nameof(guardFile));
        this.verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        this.machine = machine ?? throw new ArgumentNullException(nameof(machine));
        this.clock = clock ?? SystemAgentClock.Instance;
    }

    /// <summary>The licence currently held, or null once it has been returned/expired/dropped.</summary>
    public OfflineLicence? Current { get; private set; }

    /// <summary>The guard, or a fresh one when the file cannot be read.</summary>
    public OfflineGuard Guard => guardFile.Read<OfflineGuard>() ?? new OfflineGuard();

    /// <summary>
    /// The interval the host's tick loop should use — the check interval, shortened to the licence's
    /// expiry or the next return attempt when either falls sooner.
    /// </summary>
    public TimeSpan NextDelay
    {
        get
        {
            var delay = CheckInterval;
            var licence = Current;
            if (licence is not null)
            {
                var untilExpiry = licence.ValidTo - clock.UtcNow;
                delay = untilExpiry < delay ? untilExpiry : delay;
            }

            // Monotonic time is used here so that wall-clock changes cannot stretch or shrink the
            // return cadence. Example: 3 minutes after the last attempt, this gives 2 minutes.
            var untilReturn = ReturnInterval - (clock.Monotonic - lastReturnAttempt);
            delay = untilReturn < delay ? untilReturn : delay;
            // The delay is clamped at zero because an expired licence or an overdue return yields
            // a negative span, and a negative delay would not be a usable wait for a tick loop.
            return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        }
    }

    /// <summary>
    /// Startup check: reload a held licence and try to return it within a short bound. A confirmed
    /// return drops it; otherwise it is held and checked against the clock and its expiry.
    /// Null when no licence is held.
    /// </summary>
    public async Task<OfflineCheck?> StartAsync(CancellationToken cancellationToken)
    {
        // An absent or unreadable store means no licence is held, so startup reports nothing.
        var stored = licenceFile.Read<StoredOffline>();
        if (stored is null)
        {
            return null;
        }

        OfflineLicence licence;
        try
        {
            licence = OfflineTokens.FromStored(verifier, stored.Licence, machine.MachineClaim, machine.MachineId, options.SoftwareId, options.EditionId);
        }
        catch (TokenRejectedException)
        {
            // A licence that no longer verifies for this machine and product is discarded rather
            // than kept.
            licenceFile.Delete();
            return null;
        }

        var guard = Guard;
        // A licence whose nonce was already spent was dropped before, so a restored copy of the
        // file is refused rather than revived.
        if (guard.UsedNonces.Contains(licence.Nonce))
        {
            licenceFile.Delete();
            return null;
        }

        // The linked source keeps the caller's cancellation and adds the 5-second bound, so an
        // unreachable server cannot hold up startup.
        using (var quick = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            quick.CancelAfter(StartupReturnTimeout);
            if (await TryReturnAsync(licence, quick.Token).ConfigureAwait(false))
            {
                Drop(licence);
                return null;
            }
        }

        // The attempt is stamped only after a failed return, so the periodic return waits a full
        // interval from startup before trying again.
        lastReturnAttempt = clock.Monotonic;
        // Raising the mark to the issue time first means a clock set earlier than issuance is
        // caught even on a fresh guard.
        guard.Raise(licence.IssuedAt);
        Current = licence;
        var now = clock.UtcNow;
        if (IsClockSetBack(guard, now))
        {
            // The raised mark is saved without moving it to now, so the setback is still detected
            // on the next check.
            guardFile.Write(guard);
            return OfflineCheck.ClockSetBack;
        }

        if (now >= licence.ValidTo)
        {
            Drop(licence);
            return null;
        }

        guard.Raise(now);
        guardFile.Write(guard);
        return OfflineCheck.Ok;
    }

    /// <summary>Requests an offline licence for the given number of days under the session and stores it.</summary>
    public async Task<LicensingError?> IssueAsync(LicenceToken session, int days, CancellationToken cancellationToken)
    {
        if (session is null)
        {
            return LicensingError.Client("session_required");
        }

        // Only one offline licence or window is held at a time; it has to be returned or dropped
        // before another is issued.
        if (Current is not null)
        {
            return LicensingError.Client("offline_already_active");
        }

        var result = await transport.PostAsync<OfflineLicenceGrant>(
            IssuePath,
            new OfflineIssueRequest { Days = days },
            session.Raw,
            cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            return result.Error;
        }

        OfflineLicence licence;
        try
        {
            licence = OfflineTokens.SelfService(verifier, result.Value!.OfflineLicence, machine.MachineClaim, options.SoftwareId, options.EditionId);
        }
        catch (TokenRejectedException)
        {
            return LicensingError.Client("invalid_server_response");
        }

        var guard = Guard;
        // The mark is raised to the issue time so that a clock set back before issuance is
        // detected on later checks.
        guard.Raise(licence.IssuedAt);
        licenceFile.Write(new StoredOffline { Licence = licence.Stored });
        guardFile.Write(guard);
        Current = licence;
        lastReturnAttempt = clock.Monotonic;
        return null;
    }

    /// <summary>
    /// Mints the string a locked-down machine's administrator hands over out of band. The challenge
    /// is random and made once; asking again returns the same code until an activation consumes it.
    /// </summary>
    public string CreateMachineCode()
    {
        var guard = Guard;
        // The challenge is reused while either pending field is set, so handing the same code out
        // again does not make earlier requests stale.
        if (guard.PendingNonce is null || guard.PendingRequestDate is null)
        {
            var challenge = new byte[4];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                random.GetBytes(challenge);
            }

            guard.PendingNonce = Hex.Lower(challenge);
            // This stores a local calendar date, not an instant, so the code reflects the day on
            // the administrator's machine.
            guard.PendingRequestDate = clock.UtcNow.ToLocalTime().Date;
            guardFile.Write(guard);
        }

        return MachineCodes.Format(options.SoftwareId, options.EditionId, machine.MachineId, Hex.Parse(guard.PendingNonce), guard.PendingRequestDate.Value);
    }

    /// <summary>Imports an activation given as text.</summary>
    public LicensingError? ImportActivation(string? text)
    {
        var bytes = Crockford.ActivationFromText(text);
        return bytes is null ? LicensingError.Client("activation_invalid") : ImportActivation(bytes);
    }

    /// <summary>
    /// Accepts an activation window for this machine. It must verify, name this machine and this
    /// product, and carry the nonce of the pending request; an unrequested activation is refused.
    /// </summary>
    public LicensingError? ImportActivation(byte[]? activation)
    {
        if (Current is not null)
        {
            return LicensingError.Client("activation_offline_active");
        }

        OfflineLicence window;
        OfflineGuard guard;
        try
        {
            window = OfflineTokens.Institutional(verifier, activation, machine.MachineId, options.SoftwareId, options.EditionId);
        }
        catch (TokenRejectedException rejection)
        {
            return LicensingError.Client(rejection.Reason switch
            {
                "kid" => "activation_unknown_key",
                "machine" => "activation_wrong_machine",
                "software" or "edition" => "activation_wrong_product",
                _ => "activation_invalid",
            });
        }

        guard = Guard;
        if (guard.UsedNonces.Contains(window.Nonce))
        {
            return LicensingError.Client("activation_already_used");
        }

        // Institutional nonces carry the "inst:" prefix, so the pending challenge must match
        // exactly, and only one request can be satisfied. An activation minted for another
        // request, or with no request pending, is refused.
        if (guard.PendingNonce is null || "inst:" + guard.PendingNonce != window.Nonce)
        {
            return LicensingError.Client("activation_not_requested");
        }

        if (clock.UtcNow >= window.ValidTo)
        {
            return LicensingError.Client("activation_expired");
        }

        // The pending request is cleared before the window is stored, so the same machine code
        // cannot be used for a second activation.
        guard.PendingNonce = null;
        guard.PendingRequestDate = null;
        guard.Raise(window.IssuedAt);
        licenceFile.Write(new StoredOffline { Licence = window.Stored });
        guardFile.Write(guard);
        Current = window;
        lastReturnAttempt = clock.Monotonic;
        return null;
    }

    /// <summary>
    /// One tick of the offline duty: periodically (or when asked) attempt the return, then check the
    /// clock and the licence's expiry.
    /// </summary>
    public async Task<OfflineCheck> TickAsync(bool returnNow, CancellationToken cancellationToken)
    {
        var licence = Current;
        if (licence is null)
        {
            // Nothing held — nothing to do.
            return OfflineCheck.Returned;
        }

        // Passing returnNow forces an attempt off-schedule. The timestamp is set before the call
        // so that a failed return still waits a full interval.
        if (returnNow || clock.Monotonic - lastReturnAttempt >= ReturnInterval)
        {
            lastReturnAttempt = clock.Monotonic;
            if (await TryReturnAsync(licence, cancellationToken).ConfigureAwait(false))
            {
                Drop(licence);
                return OfflineCheck.Returned;
            }
        }

        var guard = Guard;
        var now = clock.UtcNow;
        // A setback returns without writing the guard and without dropping, so the licence stays
        // held while the clock is wrong.
        if (IsClockSetBack(guard, now))
        {
            return OfflineCheck.ClockSetBack;
        }

        if (now >= licence.ValidTo)
        {
            Drop(licence);
            return OfflineCheck.Expired;
        }

        guard.Raise(now);
        guardFile.Write(guard);
        return OfflineCheck.Ok;
    }

    /// <summary>
    /// Time going backwards past the tolerance, judged against the guard's high-water mark.
    /// A guard with no mark never fires.
    /// </summary>
    private static bool IsClockSetBack(OfflineGuard guard, DateTimeOffset now)
    {
        // Example: with a mark of 12:00, a reading of 11:56 passes, while 11:54 counts as set
        // back.
        return guard.HighWaterMark is { } mark && now < mark - ClockTolerance;
    }

    /// <summary>
    /// Tries to return the held offline licence at the server. <b>True = safe to drop:</b> the return
    /// was confirmed, the server rejects the licence as unknown or invalid, or (for an institutional
    /// window) the server reports it cancelled. Any other failure reads false.
    /// </summary>
    private async Task<bool> TryReturnAsync(OfflineLicence licence, CancellationToken cancellationToken)
    {
        try
        {
            // An institutional window cannot be handed back. It is treated as returnable only once
            // the server reports it cancelled; any other state keeps it.
            if (licence.Institutional)
            {
                var status = await transport.PostAsync<OfflineStatusResponse>(
                    StatusPath,
                    new OfflineStatusRequest { Activation = Crockford.ActivationToText(licence.ActivationBytes!) },
                    null,
                    cancellationToken).ConfigureAwait(false);
                return status.IsSuccess && status.Value!.State == OfflineStatusResponseState.Cancelled;
            }

            var result = await transport.PostAsync<OfflineReturnResponse>(
                ReturnPath,
                new OfflineReturnRequest { OfflineLicence = licence.Stored },
                null,
                cancellationToken).ConfigureAwait(false);
            // An "unknown" or "validation failed" response means the server holds no live record
            // of this licence, so dropping it locally loses nothing.
            return result.IsSuccess || result.Error?.Code is "offline_unknown" or "validation_failed";
        }
        catch (OperationCanceledException) when (!cancellationToken.CanBeCanceled || cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    private void Drop(OfflineLicence licence)
    {
        // The nonce is recorded as spent and the guard saved before the licence file is deleted.
        // If the process stops in between, the leftover file is refused as already used on reload.
        var guard = Guard;
        guard.Raise(licence.IssuedAt);
        guard.UseNonce(licence.Nonce);
        guardFile.Write(guard);
        licenceFile.Delete();
        Current = null;
    }
}
