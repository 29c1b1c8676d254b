using System.IO;
using Renci.SshNet;

namespace TelvoMex.Core.Tools;

/// <summary>
/// The shipped SCP transport — <c>ssh.net</c> 2025.1.0, the same library DEC-040 adopted
/// for the device link, so this adds no package. A fresh connection per
/// transfer (the safe default DEC-029 names); the read path is the open question DEC-030
/// leaves, and if <c>scp -f</c> proves awkward against the switch the answer is another
/// <see cref="ICiscoFileTransfer"/> behind the same interface, not a change here.
///
/// Never logs credentials or a local path.
/// </summary>
public sealed class SshNetScpFileTransfer : ICiscoFileTransfer
{
    /// <summary>
    /// Bound on the SSH connect handshake. Applied as <c>ConnectionInfo.Timeout</c>.
    /// <c>ScpClient.Download</c> itself does not observe the token
    /// once the download has started, so the connect bound matters; reading is bounded by
    /// the caller's cancellation token.
    /// </summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Returns the bytes written, measured as the change in destination.Position, so the stream
    /// must expose Position. For example, a stream at 100 that ends at 4196 gives 4096.
    /// </summary>
    public async Task<long> DownloadAsync(
        string host,
        int port,
        string username,
        string password,
        string remotePath,
        Stream destination,
        CancellationToken ct)
    {
        // ScpClient.Download is a synchronous library call that neither observes the
        // token nor disposes the stream it is handed; both are the caller's job. The
        // download runs on a background task, and the cancellation registration tears
        // the SCP client down, which makes that background task observe the cancellation.
        ArgumentNullException.ThrowIfNull(destination);

        // With RemotePathTransformation.None the remote path is sent exactly as given, with no
        // quoting.
        using var client = new ScpClient(host, port, username, password, RemotePathTransformation.None);
        client.ConnectionInfo.Timeout = ConnectTimeout;

        // This is declared after the client, so it is disposed first and its callback cannot run
        // against a disposed client.
        using var connectTokenRegistration = ct.Register(() =>
        {
            // Disconnect makes an in-flight Download throw SshConnectionException,
            // which the ViewModel maps to its disconnect path.
            try { client.Disconnect(); } catch { /* already torn down */ }
        });

        await client.ConnectAsync(ct).ConfigureAwait(false);
        var started = destination.Position;

        // The token only keeps Task.Run from starting the work; once Download runs, only the
        // Disconnect callback ends it early.
        await Task.Run(() => client.Download(remotePath, destination), ct).ConfigureAwait(false);

        return destination.Position - started;
    }
}
