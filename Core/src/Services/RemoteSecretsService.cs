using Core.Constants;
using Core.Utils;

namespace Core.Services;

/// <summary>
/// Fetches the protected API-secrets blob from the update server and opens it with the embedded
/// master key.
/// </summary>
public class RemoteSecretsService : IApiCredentialsProvider
{
    private static readonly HttpClient _client = new();

    /// <summary>
    /// Null on any failure; EntitlementService reports that as missing credentials.
    /// </summary>
    public async Task<ApiCredentials> GetCredentialsAsync()
    {
        try
        {
            byte[] blob = await _client.GetByteArrayAsync(UrlConstants.GetSecretsUrl());
            var (key, secret) = SecurityUtils.LoadSecretsFromBytes(blob);
            return new ApiCredentials { ConsumerKey = key, ConsumerSecret = secret };
        }
        catch (Exception ex)
        {
            AppLogger.Error("Could not load the API credentials.", ex, "GetCredentialsAsync");
            return null;
        }
    }
}
