namespace TelvoMex.Core.Probing;

/// <summary>
/// Single MPLS label entry per RFC 4950.
/// </summary>
/// <param name="Label">20-bit MPLS label value.</param>
/// <param name="Exp">3-bit Experimental field (traffic class).</param>
/// <param name="BottomOfStack">True if this is the bottom label in the stack (S=1).</param>
/// <param name="Ttl">MPLS-layer TTL.</param>
public readonly record struct MplsLabel(int Label, int Exp, bool BottomOfStack, int Ttl);
