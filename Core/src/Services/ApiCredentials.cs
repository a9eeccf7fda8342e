/*
 * Holds a consumer key and secret pair, both defaulting to empty strings.
 */
namespace Core.Services;

public class ApiCredentials
{
    public string ConsumerKey { get; set; } = "";
    public string ConsumerSecret { get; set; } = "";
}
