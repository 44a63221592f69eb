/*
 * Adds middleware that stops requests from a client IP with an active ban, answering 403 with a
 * plain-text body. Other requests continue down the pipeline. The ban details returned by the
 * lookup are discarded.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VelteLio.Host;

internal static class BanGateMiddlewareExtensions
{
    internal static IApplicationBuilder UseBanGate(this IApplicationBuilder app)
    {
        return app.Use(
            async (HttpContext context, RequestDelegate next) =>
            {
                DownloadsTelemetryService telemetry = context.RequestServices.GetRequiredService<DownloadsTelemetryService>();
                string ip = ClientIpResolver.GetClientIp(context);
                if (telemetry.TryIsBanned(ip, out JsonElement _))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response
                        .WriteAsync("Forbidden (ban active).\n", context.RequestAborted)
                        .ConfigureAwait(false);
                    // Returning without calling next ends the pipeline for this request.
                    return;
                }

                await next(context).ConfigureAwait(false);
            });
    }
}
