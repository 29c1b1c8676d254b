/*
 * Declares a record pairing an autonomous system number with its name.
 */
using System.Net.Sockets;
using TelvoMex.Core.Settings;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Asn;

public record AsnResult(int Asn, string AsName);
