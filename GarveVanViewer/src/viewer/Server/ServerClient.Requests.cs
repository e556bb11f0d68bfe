namespace Viewer;

using System.IO;
using Shared;

public sealed partial class ServerClient
{
    /// <summary>
    /// Sends one request and waits for its reply. Requests are serialized by
    /// <see cref="_requestLock"/>; the reply comes back through <see cref="_pending"/> from the
    /// read loop, which the first request starts.
    /// </summary>
    private async Task<T> RequestAsync<T>(ControlMessage request, CancellationToken ct) where T : ControlMessage
    {
        await _requestLock.WaitAsync(ct);
        try
        {
            // The read loop starts only once per client, on the first request. Pushed alarms
            // therefore flow only after a first request, such as ListAlarmsAsync.
            if (Interlocked.Exchange(ref _readerStarted, 1) == 0)
            {
                _ = Task.Run(ReadLoopAsync, CancellationToken.None);
            }

            var pending = new TaskCompletionSource<ControlMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            Interlocked.Exchange(ref _pending, pending);
            // The read loop records the error before it fails the pending reply: checking after
            // publishing ours means a drop is never missed.
            if (_closedError is { } closed)
            {
                throw closed;
            }

            await _channel.SendAsync(request, ct);
            // This fails after RequestTimeout (30 s) or on cancellation, and the finally block
            // still releases the lock.
            var reply = await pending.Task.WaitAsync(RequestTimeout, ct);
            // A reply of the wrong message type surfaces as InvalidDataException.
            return reply as T ?? throw new InvalidDataException("Beklenmeyen yanıt: " + reply.GetType().Name);
        }
        finally
        {
            // Cleared so the read loop stops delivering replies to this request.
            Interlocked.Exchange(ref _pending, null);
            _requestLock.Release();
        }
    }
}
