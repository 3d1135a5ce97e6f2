/*
 * Declares an awaitable wait of a given length that a cancellation token can end early.
 */
namespace VelroNo.Agent;

using System;
using System.Threading;
using System.Threading.Tasks;

internal interface IRetryDelay
{
    Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken);
}
