namespace TelvoMex.Core.Asn;

/// <summary>The one rendering for a numbered holder: <c>AS13335 — CLOUDFLARENET</c>, or the bare number where no name is known.</summary>
public static class AsnLabel
{
    public static string Format(int asn, string? asName)
        => string.IsNullOrWhiteSpace(asName) ? $"AS{asn}" : $"AS{asn} — {asName}";
}
