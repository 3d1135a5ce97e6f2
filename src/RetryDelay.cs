/*
 * Implements IRetryDelay with Task.Delay, so cancelling the token ends the wait by throwing.
 */
namespace VelroNo.Agent;

internal sealed class RetryDelay : IRetryDelay
{
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        Task.Delay(delay, cancellationToken);
}
