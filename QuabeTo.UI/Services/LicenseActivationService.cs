/*
 * Checks a license key against a remote validation endpoint and turns every outcome into a
 * LicenseValidationResult with a user-facing message, so ValidateAsync does not throw to its
 * caller. The key is trimmed and posted as JSON. The reply is read leniently: several field names
 * are accepted for the verdict and the message, and a bare true/false body also counts.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeTo.UI.Services;

public static class LicenseActivationService
{
    private const string ValidateEndpoint = "https://licensing.example/.netlify/functions/validate-ppo-key";
    /// <summary>
    /// One static client is shared by all calls, and its 12-second timeout surfaces as the
    /// OperationCanceledException caught below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    public static async Task<LicenseValidationResult> ValidateAsync(string key, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
            return new LicenseValidationResult(false, "Please enter your PPO Expert key.");

        var trimmedKey = key.Trim();
        // The same trimmed key is sent under both the key and licenseKey property names.
        var payload = new { key = trimmedKey, licenseKey = trimmedKey };
        using var request = new HttpRequestMessage(HttpMethod.Post, ValidateEndpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        try
        {
            using var response = await Http.SendAsync(request, cancellationToken);
            // The body is read before the status check so that an error reply can still supply its
            // own message.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // A failed status uses the server's message, error or detail text if the body is
                // JSON, otherwise a generic message.
                var httpMessage = TryReadMessage(body) ?? "Key validation failed. Please verify the key and try again.";
                return new LicenseValidationResult(false, httpMessage);
            }

            // A success status alone is not enough: without a readable verdict the result falls
            // through to the unexpected-response failure.
            if (TryParseValidation(body, out var isValid, out var message))
            {
                if (isValid)
                    return new LicenseValidationResult(true, message ?? "PPO Expert activated successfully.");

                return new LicenseValidationResult(false, message ?? "License key not recognized. Check your key and try again.");
            }

            return new LicenseValidationResult(false, "Unexpected response from license server. Please try again.");
        }
        catch (OperationCanceledException)
        {
            // Both caller cancellation and the client timeout reach this branch.
            return new LicenseValidationResult(false, "Activation timed out. Please check your connection and try again.");
        }
        catch (Exception)
        {
            // Any other exception, such as a network or DNS failure, becomes a generic
            // unreachable-server result.
            return new LicenseValidationResult(false, "Unable to reach the license server right now. Please try again shortly.");
        }
    }

    private static bool TryParseValidation(string body, out bool isValid, out string? message)
    {
        isValid = false;
        message = null;

        if (string.IsNullOrWhiteSpace(body))
            return false;

        try
        {
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;

            // Fields are tried in this order and the first readable one wins; for
            // {"valid":"yes","success":true}, "yes" is not a bool, so success decides and the
            // result is true.
            var valid = TryReadBool(root, "valid") ?? TryReadBool(root, "isValid") ?? TryReadBool(root, "success") ?? TryReadBool(root, "activated") ?? TryReadBool(root, "ok");
            if (valid.HasValue)
            {
                isValid = valid.Value;
                // A message is looked up only once a verdict has been found.
                message = TryReadString(root, "message") ?? TryReadString(root, "error") ?? TryReadString(root, "detail");
                return true;
            }
        }
        catch
        {
            // A body of "true" is valid JSON, but TryGetProperty throws on a non-object root, so
            // it lands here too; a body that is not JSON at all, such as True, is also parsed as
            // plain text.
            if (bool.TryParse(body.Trim(), out var parsedBool))
            {
                isValid = parsedBool;
                return true;
            }
        }

        // This is reached for a JSON object with none of the verdict fields, or for text that is
        // neither JSON nor a bool.
        return false;
    }

    private static string? TryReadMessage(string body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // An empty or non-JSON body makes Parse throw, which yields null so the caller uses
            // its fallback text.
            return TryReadString(root, "message") ?? TryReadString(root, "error") ?? TryReadString(root, "detail");
        }
        catch
        {
            return null;
        }
    }

    private static bool? TryReadBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            return null;

        switch (value.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            // Strings such as "True" or "false" are parsed case-insensitively; other strings
            // return null so the next field name is tried.
            case JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed):
                return parsed;
            // Numbers that fit an Int32 map 0 to false and anything else to true; 1.5 or
            // out-of-range values return null.
            case JsonValueKind.Number when value.TryGetInt32(out var i):
                return i != 0;
            default:
                return null;
        }
    }

    private static string? TryReadString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            return null;

        // Numbers and booleans are returned as text; objects, arrays and null return null so the
        // next name is tried.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }
}
