/*
 * Sends macro sync requests to the platform's HTTPS origin, using the launcher session's cookie,
 * origin and locale headers. A null change sends a GET; a change sends a POST with the CSRF token
 * and a JSON body. A successful body is deserialized into MacroResponse, and a failure becomes a
 * MacroHttpException that carries the status, the server's error text and a retry delay.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Brivilix.Macros;

namespace ClassicUO.Network
{
    // Adapts the client stack to the network-free macro engine.
    internal sealed class MacroPlatformClient : IDisposable
    {
        private readonly PlatformSession session;
        private readonly HttpClient http;
        private readonly SystemTextMacroJson json = new();

        public MacroPlatformClient(PlatformSession platform)
        {
            // Redirects and the cookie container are off, so cookies travel only in the explicit
            // Cookie header and a 3xx reply is not followed; it goes to the failure branch below.
            http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            {
                Timeout = TimeSpan.FromSeconds(10)
            };

            session = platform;
        }

        public async Task<MacroResponse> RequestAsync(string route, MacroMutation? change, CancellationToken cancellation)
        {
            Uri uri = new(session.Origin, route);
            // The route is resolved against the origin, so an absolute route that names another
            // scheme or host, or carries user info, is rejected before any request goes out.
            if (uri.Scheme != "https" || uri.Authority != session.Origin.Authority || uri.UserInfo.Length != 0)
            {
                throw new InvalidDataException("Invalid macro service origin.");
            }

            using HttpRequestMessage request = new(change is null ? HttpMethod.Get : HttpMethod.Post, uri);
            request.Headers.TryAddWithoutValidation("Cookie", session.CookieHeader);
            request.Headers.TryAddWithoutValidation("Origin", session.Origin.GetLeftPart(UriPartial.Authority));
            request.Headers.TryAddWithoutValidation("X-Display-Language", session.Locale);

            if (change is not null)
            {
                request.Headers.TryAddWithoutValidation("X-CSRF-Token", session.MacroCsrf);
                request.Content = new StringContent(json.Serialize(change), Encoding.UTF8, "application/json");
            }

            using HttpResponseMessage response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
            // A body longer than 2,097,152 characters is refused before any JSON parsing.
            if (body.Length > 2 * 1024 * 1024)
            {
                throw new InvalidDataException("Macro response is too large.");
            }

            if (!response.IsSuccessStatusCode)
            {
                string? message = "Macro request failed.";

                // When the server sends a string "error" field, it replaces the generic message; a
                // non-JSON body keeps the default.
                try
                {
                    using JsonDocument document = JsonDocument.Parse(body);
                    if (document.RootElement.ValueKind == JsonValueKind.Object &&
                        document.RootElement.TryGetProperty("error", out JsonElement error) &&
                        error.ValueKind == JsonValueKind.String)
                    {
                        message = error.GetString();
                    }
                }
                catch (JsonException)
                {
                }

                // Retry delay in seconds: a Retry-After delta is raised to at least 1 (for example
                // 0 s becomes 1), and a missing or date-form header gives 2.
                int retry = response.Headers.RetryAfter?.Delta.HasValue == true
                    ? Math.Max(1, (int)response.Headers.RetryAfter.Delta.Value.TotalSeconds)
                    : 2;

                throw new MacroHttpException((int)response.StatusCode, message, retry);
            }

            return json.Deserialize<MacroResponse>(body);
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
