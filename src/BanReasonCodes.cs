using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Quartz;

namespace VelteLio.Host;

/// <summary>
/// Reason codes recorded with bans, one for empty-list enumeration and one for missing downloads.
/// </summary>
internal static class BanReasonCodes
{
    internal const string EmptyListEnumeration = "empty_list_enumeration";
    internal const string DownloadNotFoundEnumeration = "download_not_found_enumeration";
}
