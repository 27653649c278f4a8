/*
 * Asynchronously acquires, with cancellation, a handle returned as an IDisposable for the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixveren.Licensing.Net48.Agent;

public interface IStoredLoginLock
{
    Task<IDisposable> AcquireAsync(CancellationToken cancellationToken);
}
