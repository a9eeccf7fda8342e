/*
 * Asks a remote entitlement API which features a serial number has and extracts an unlock password
 * from its reply. CheckEntitlementsAsync fetches credentials from the provider, sends an
 * authenticated GET and hands the body to ProcessEntitlementResponse. That method deserialises the
 * body, decrypts the code field and accepts the password only when the decrypted serial matches.
 * Every failure, including exceptions, comes back as an EntitlementResult with Success false and
 * an ErrorMessage instead of being thrown.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text; // Required for Encoding
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Core.Constants;
using Core.Utils;

namespace Core.Services;

/// <summary>
/// JSON shape of the API reply; missing properties keep their defaults.
/// </summary>
public class EntitlementApiResponse
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("entitlements")] public List<string> Entitlements { get; set; } = new();
}

/// <summary>
/// Success true means UnlockPassword is non-empty; on failure only ErrorMessage is set.
/// </summary>
public class EntitlementResult
{
    public bool Success { get; set; }
    public string UnlockPassword { get; set; }
    public List<string> OnlineFeatureCodes { get; set; } = new();
    public string ErrorMessage { get; set; } = "";
    public string RawDebugInfo { get; set; } = "";
}

public class EntitlementService
{
    private readonly HttpClient _client;
    private readonly IApiCredentialsProvider _credentialsProvider;

    /// <summary>
    /// Default wiring creates its own HttpClient and a RemoteSecretsService; the internal
    /// constructor lets both be supplied instead.
    /// </summary>
    public EntitlementService() : this(new HttpClient(), new RemoteSecretsService())
    {
    }

    internal EntitlementService(HttpClient client, IApiCredentialsProvider credentialsProvider)
    {
        _client = client;
        _credentialsProvider = credentialsProvider;
    }

    public async Task<EntitlementResult> CheckEntitlementsAsync(string serialNumber)
    {
        AppLogger.Info($"Initiating online entitlement check for ECU: {serialNumber}");
        try
        {
            var credentials = await _credentialsProvider.GetCredentialsAsync();
            // Only the key is checked; an empty secret still goes on to the request.
            if (credentials == null || string.IsNullOrEmpty(credentials.ConsumerKey))
            {
                AppLogger.Error("Entitlement Check Failed: Could not retrieve API credentials.");
                return new EntitlementResult { Success = false, ErrorMessage = "Could not retrieve API credentials." };
            }

            // The serial is appended as a path segment followed by a trailing slash.
            var url = $"{UrlConstants.GetEntitlementsUrl()}/{serialNumber}/";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // HTTP Basic authentication: key and secret joined by a colon, UTF-8 encoded, then
            // Base64.
            var authBytes = System.Text.Encoding.UTF8.GetBytes($"{credentials.ConsumerKey}:{credentials.ConsumerSecret}");
            var authHeader = System.Convert.ToBase64String(authBytes);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authHeader);

            var response = await _client.SendAsync(request);
            // Any non-2xx status stops here without reading the body.
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Error($"Entitlement API returned HTTP {(int)response.StatusCode} ({response.StatusCode})");
                return new EntitlementResult { Success = false, ErrorMessage = $"Server error: {response.StatusCode}" };
            }

            var rawJson = await response.Content.ReadAsStringAsync();
            return ProcessEntitlementResponse(rawJson, serialNumber);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Entitlement API Request Threw Exception", ex);
            return new EntitlementResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Interprets a raw JSON response from the entitlement API.
    /// </summary>
    internal static EntitlementResult ProcessEntitlementResponse(string rawJson, string serialNumber)
    {
        EntitlementApiResponse? data;
        try
        {
            // A literal JSON null yields null rather than an exception, while malformed text
            // throws JsonException; both paths report the same message.
            data = JsonSerializer.Deserialize<EntitlementApiResponse>(rawJson);
        }
        catch (JsonException)
        {
            AppLogger.Warning("Entitlement Check Failed: Response was not valid JSON.");
            return new EntitlementResult { Success = false, ErrorMessage = "Empty response from server." };
        }

        if (data == null)
        {
            AppLogger.Warning("Entitlement Check Failed: Received empty or invalid JSON structure from server.");
            return new EntitlementResult { Success = false, ErrorMessage = "Empty response from server." };
        }

        var decryptedPayload = EntitlementCipher.Decrypt(data.Code);
        string password = null;
        // The decrypted payload must read serial:password. Example: serial "abc123" and payload
        // "ABC123:pw:x" split into three parts, the serial matches ignoring case, and the password
        // is "pw"; later parts are ignored.
        if (!string.IsNullOrEmpty(decryptedPayload) && decryptedPayload.Contains(':'))
        {
            var parts = decryptedPayload.Split(':');
            if (parts.Length >= 2 && parts[0].Equals(serialNumber, StringComparison.OrdinalIgnoreCase))
            {
                password = parts[1];
            }
            else
            {
                AppLogger.Warning($"Entitlement validation failed: Serial mismatch. Expected {serialNumber}, got {parts[0]}");
                return new EntitlementResult { Success = false, ErrorMessage = "Failed: Serial Mismatch." };
            }
        }
        else
        {
             AppLogger.Warning("Entitlement validation failed: Could not decrypt or parse security code.");
             return new EntitlementResult { Success = false, ErrorMessage = "Failed to decrypt." };
        }

        // Reached when the payload ends right after the colon, such as "ABC123:", which leaves an
        // empty second part.
        if (string.IsNullOrEmpty(password))
        {
            AppLogger.Error("Entitlement validation critical error: Password extracted as null/empty string.");
            return new EntitlementResult { Success = false, ErrorMessage = "Security Error, please contact technical support." };
        }
        
        AppLogger.Info($"Entitlement check complete. Found {data.Entitlements.Count} total feature(s) on server.");
        return new EntitlementResult 
        { 
            Success = true, 
            UnlockPassword = password, 
            OnlineFeatureCodes = data.Entitlements 
        };
    }
}
