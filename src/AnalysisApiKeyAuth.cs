/*
 * Decides whether a request carries one of the configured API keys. The key comes from the
 * X-Api-Key header, or from a Bearer token in Authorization only when that header is missing or
 * empty. The provided key is then compared in fixed time against each non-empty configured key.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace VelteLio.Host;

public static class AnalysisApiKeyAuth
{
    public static bool TryValidate(HttpRequest request, string[] configuredKeys)
    {
        // With no configured keys, every request is rejected.
        if (configuredKeys.Length == 0)
        {
            return false;
        }

        string? provided = null;
        if (request.Headers.TryGetValue("X-Api-Key", out var vals))
        {
            provided = vals.FirstOrDefault();
        }

        if (string.IsNullOrEmpty(provided)
            && request.Headers.TryGetValue("Authorization", out var auth)
            && AuthenticationHeaderValue.TryParse(auth.ToString(), out AuthenticationHeaderValue? ah)
            && ah is not null
            && ah.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
        {
            provided = ah.Parameter;
        }

        if (string.IsNullOrEmpty(provided))
        {
            return false;
        }

        ReadOnlySpan<byte> p = Encoding.UTF8.GetBytes(provided);
        foreach (string candidate in configuredKeys)
        {
            if (string.IsNullOrEmpty(candidate))
            {
                continue;
            }

            ReadOnlySpan<byte> c = Encoding.UTF8.GetBytes(candidate);
            // FixedTimeEquals is only reached for equal lengths, so a match needs identical UTF-8
            // bytes.
            if (p.Length == c.Length && CryptographicOperations.FixedTimeEquals(p, c))
            {
                return true;
            }
        }

        return false;
    }
}
