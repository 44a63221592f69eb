/*
 * Defines two internal string constants used as ban reason codes.
 */
namespace VelteLio.Host;

internal static class BanReasonCodes
{
    internal const string EmptyListEnumeration = "empty_list_enumeration";
    internal const string DownloadNotFoundEnumeration = "download_not_found_enumeration";
}
