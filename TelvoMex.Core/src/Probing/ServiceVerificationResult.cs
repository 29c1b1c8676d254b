using System;

namespace TelvoMex.Core.Probing;

/// <summary>DTO result from descending into a matching service.</summary>
public record ServiceVerificationResult(
	TlsCertInfo? Tls,
	HttpStatusInfo? Http,
	string? Banner,
	ServiceHealth Status);

/// <summary>TLS certificate info distilled for the UI.</summary>
public record TlsCertInfo(
	string Subject,
	string Issuer,
	DateTimeOffset Expiry,
	bool ChainValid,
	int DaysUntilExpiry,
	string? Sans = null);

/// <summary>HTTP response metadata.</summary>
public record HttpStatusInfo(
	int StatusCode,
	string? Server,
	bool IsSuccess)
{
	/// <summary>
	/// The whole 3xx range, e.g. 304 counts and 400 does not; independent of IsSuccess.
	/// </summary>
	public bool IsRedirect => StatusCode is >= 300 and < 400;
}
