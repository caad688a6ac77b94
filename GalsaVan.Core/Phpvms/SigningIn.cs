using System.Net.Http.Json;
using System.Text.Json;

namespace GalsaVan.Core.Phpvms;

/// <summary>
/// What signing in hands back: the key every call from here on uses, the pilot, and the
/// client's own settings.
/// </summary>
public sealed record Provisioning(string ApiKey, SignedInPilot Pilot, ClientConfig Config);

/// <summary>
/// The one call that doesn't carry an API key. POST /api/galsavan/login with the pilot's
/// login and their pilot-centre password; the server checks both, mints a key on their
/// behalf if they don't have one yet, and answers with the lot.
/// </summary>
public static class SignIn
{
    /// <summary>
    /// Throws PhpvmsApiException for a network failure or a non-success status. Cancellation by the
    /// caller's own token passes through unchanged.
    /// </summary>
    public static async Task<Provisioning> SignInAsync(HttpClient http, string login, string password,
        string client, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        try
        {
            // Deliberately not the PhpvmsClient: this is the one call without a key, and its
            // error shape is ours (code/error/detail) rather than PHPVMS's (message/errors).
            resp = await http.PostAsJsonAsync("api/galsavan/login",
                new { login, password, client }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown as is. A TaskCanceledException from
            // an HttpClient timeout falls through to the network case below.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new PhpvmsApiException(ApiErrorKind.Transient,
                "Can't reach the Skyway website: " + ex.Message, inner: ex);
        }

        // The body is read whole before any parsing, so the error classifier gets the raw text
        // even when it isn't JSON.
        using (resp)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw PhpvmsClient.Classify(HttpMethod.Post, "api/galsavan/login",
                    resp.StatusCode, body);

            // A missing data, user, config or api_key property throws KeyNotFoundException here
            // rather than a PhpvmsApiException. Only the optional fields go through S and I.
            using var doc = JsonDocument.Parse(body);
            var data = doc.RootElement.GetProperty("data");
            var user = data.GetProperty("user");
            var cfg = data.GetProperty("config");

            return new Provisioning(
                data.GetProperty("api_key").GetString()!,
                new SignedInPilot(
                    user.GetProperty("id").GetInt32(),
                    S(user, "ident"),
                    S(user, "name"),
                    I(user, "airline_id"),
                    I(user, "rank_id"),
                    S(user, "home_airport_id"),
                    S(user, "curr_airport_id")),
                new ClientConfig(
                    S(cfg, "site_url") ?? "",
                    S(cfg, "source_name") ?? "Skyway ACARS",
                    I(cfg, "heartbeat_seconds") ?? 15,
                    I(cfg, "position_batch_seconds") ?? 45,
                    S(cfg, "min_client_version") ?? "0.0.0"));
        }
    }

    /// <summary>
    /// What the pilot should see for a failed sign-in. The server's own sentence for the
    /// authentication codes (it knows the attempt count), our wording for the rest.
    /// </summary>
    public static string UserMessage(this PhpvmsApiException ex) => ex.ErrorType switch
    {
        "invalid-credentials" => "Incorrect email/pilot ID or password.",
        "too-many-attempts" or "account-inactive" or "validation" => ex.Detail ?? ex.Message,
        _ when ex.Kind == ApiErrorKind.Transient && ex.ErrorType is null =>
            "Can't reach the Skyway website. Check your connection and try again.",
        _ => ex.Detail ?? "Sign-in failed. Try again, or contact Skyway staff if it keeps happening.",
    };

    /// <summary>
    /// Null when the property is absent or isn't a string, so an explicit JSON null also takes the
    /// default.
    /// </summary>
    private static string? S(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A number that isn't a whole int32, such as 15.5, makes GetInt32 throw instead of returning
    /// null.
    /// </summary>
    private static int? I(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt32() : null;
}
