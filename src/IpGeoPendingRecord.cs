/*
 * Declares an immutable record holding one IP's pending flag, resolved country, source and
 * resolution time.
 */
namespace VelteLio.Host;

internal sealed record IpGeoPendingRecord(string ip, bool pending, string? countryIso2, string source, DateTime? resolvedUtc);
