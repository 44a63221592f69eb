using System.Net.Sockets;
using Microsoft.AspNetCore.Connections;

namespace VelteLio.Host;

/// <summary>
/// Pure exception-to-telemetry mapping for streaming responses (unit-test friendly, no ASP.NET pipeline).
/// </summary>
public static class DownloadTransferOutcomeClassifier
{
    /// <summary>
    /// Non-cancellation faults while streaming the response body.
    /// Premature client disconnects map to <see cref="DownloadOutcome.PartialTransfer"/>; anything else is <see cref="DownloadOutcome.ServerError"/>.
    /// </summary>
    public static DownloadOutcome ClassifyTransferFault(Exception exception)
    {
        // Cancellation is not handled here; callers are expected to classify it separately before
        // calling this.
        return IsPrematureClientClose(exception)
            ? DownloadOutcome.PartialTransfer
            : DownloadOutcome.ServerError;
    }

    /// <summary>Peer closed or reset before EOF / send completion (common with download managers and mobile).</summary>
    public static bool IsPrematureClientClose(Exception exception)
    {
        // The whole InnerException chain is walked, because Kestrel and stream wrappers often nest
        // the socket error.
        for (Exception? ex = exception; ex is not null; ex = ex.InnerException)
        {
            if (ex is ConnectionResetException)
            {
                return true;
            }

            if (ex is not SocketException se)
            {
                continue;
            }

            switch (se.SocketErrorCode)
            {
                case SocketError.ConnectionReset:
                case SocketError.ConnectionAborted:
                // Shutdown is counted as a client close too, since the send side was closed before
                // the transfer finished.
                case SocketError.Shutdown:
                    return true;
            }
        }

        return false;
    }
}
