namespace TelvoMex.Core.Models;

/// <summary>
/// The start of an ECMP diamond: the last router before the branches of a fork, seen as the
/// responder one TTL ahead of the fork point in a cycle that went on into a branch.
/// </summary>
/// <param name="Ttl">TTL at which this router answered (the fork point's TTL minus one).</param>
/// <param name="SourceIp">Address of the router the branches fan out from.</param>
public sealed record StartVertex(int Ttl, string SourceIp);
