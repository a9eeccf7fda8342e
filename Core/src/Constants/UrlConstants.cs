/*
 * Builds the client's service URLs by restoring char arrays with De and joining them, then passing
 * each through Origin so an environment variable can redirect the host. The secrets and
 * entitlements URLs extend the update and API bases, so the override reaches them too.
 */
using System.Text;

namespace Core.Constants
{
    public static class UrlConstants
    {
        /// <summary>
        /// De XORs each array char with this key, so changing it changes every URL built here.
        /// </summary>
        private const byte K = 0x55;
        private const string UpdateDir = "release";
        private const string LocatorFile = "uplink-locator.json";

        public const string AppDirUrl = "Uplink/";

        private static readonly char[] _pcol = ['=', '!', '!', '%', '&', 'o', 'z', 'z'];
        private static readonly char[] _base = ['4', '6', '6', '9', '<', '#', '<', '!', ','];
        private static readonly char[] _updt = [' ', '%', '1', '4', '!', '0'];
        private static readonly char[] _tld  = ['{', '6', '6'];
        private static readonly char[] _apiP = ['z', '"', '%', 'x', '?', '&', ':', ';', 'z', '"', '6', 'z', '#', 'f', 'z'];
        private static readonly char[] _cfgP = ['\u0016', ':', ';', '3', '<', '2', 'z'];
        private static readonly char[] _secF = ['>', 'l', '\n', '#', 'g', '{', '1', '4', '!'];
        private static readonly char[] _entP = ['0', '6', ' ', '\u0018', '4', ';', '4', '2', '0', '\'', '\n', '0', ';', '!', '<', '!', '9', '0', '8', '0', ';', '!', '&'];

        /// <summary>
        /// An empty array yields an empty string.
        /// </summary>
        private static string De(char[] arr) 
        {
            var sb = new StringBuilder();
            foreach (var c in arr) sb.Append((char)(c ^ K));
            return sb.ToString();
        }

        /// <summary>
        /// The environment variable CYVIVAN_SERVER_URL, when set (e.g. http://127.0.0.1:8080), replaces
        /// the scheme and host of every URL built here; the path stays.
        /// </summary>
        private static string Origin(string url)
        {
            string? origin = Environment.GetEnvironmentVariable("CYVIVAN_SERVER_URL");
            // new Uri throws if url is not absolute. Trailing slashes on the override are trimmed,
            // and only the path of url is kept, so any query on url is dropped.
            return string.IsNullOrEmpty(origin) ? url : origin.TrimEnd('/') + new Uri(url).AbsolutePath;
        }

        public static string GetBaseApiUrl() => Origin(De(_pcol) + De(_base) + De(_tld) + De(_apiP));

        public static string GetBaseUpdateUrl() =>
            Origin($"{De(_pcol)}{De(_updt)}.{De(_base)}{De(_tld)}/update/{UpdateDir}/");

        public static string GetLocatorUrl() =>
            Origin($"{De(_pcol)}{De(_updt)}.{De(_base)}{De(_tld)}/{LocatorFile}");

        /// <summary>
        /// This path is appended after Origin has run on the update base, so it is kept under any
        /// override.
        /// </summary>
        public static string GetSecretsUrl() => GetBaseUpdateUrl() + AppDirUrl + De(_cfgP) + De(_secF);
        public static string GetEntitlementsUrl() => GetBaseApiUrl() + De(_entP);
    }
}
