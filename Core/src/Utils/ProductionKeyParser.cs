/*
 * Reads consumer_key and consumer_secret from lenient JSON that may contain comments and trailing
 * commas.
 */
using System.Text.Json;

namespace Core.Utils;

/// <summary>
/// Parses Production.json content. Comment lines are skipped.
/// </summary>
public static class ProductionKeyParser
{
    public static bool TryParse(string? json, out string consumerKey, out string consumerSecret)
    {
        consumerKey = "";
        consumerSecret = "";

        try
        {
            var options = new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };

            // Null input throws inside the try and so also returns false.
            using var document = JsonDocument.Parse(json!, options);
            var root = document.RootElement;

            // A missing property gives an empty string and still returns true; a non-string value
            // or a non-object root throws and yields false.
            consumerKey = root.TryGetProperty("consumer_key", out var key) ? key.GetString() ?? "" : "";
            consumerSecret = root.TryGetProperty("consumer_secret", out var sec) ? sec.GetString() ?? "" : "";
            return true;
        }
        catch (Exception)
        {
            consumerKey = "";
            consumerSecret = "";
            return false;
        }
    }
}
