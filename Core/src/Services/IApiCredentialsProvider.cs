/*
 * Supplies API credentials asynchronously, so callers await them.
 */
using Core.Data;

namespace Core.Services
{
    public interface IApiCredentialsProvider
    {
        Task<ApiCredentials> GetCredentialsAsync();
    }
}
