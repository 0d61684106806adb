using System.Collections.Generic;

namespace Selmetra.Thermography.SmartView.Base.Language
{
    /// <summary>
    /// Texts shown to the user, looked up by key. The library holds the English texts; a key it
    /// does not hold comes back as it is.
    /// </summary>
    public static class LanguageLookup
    {
        private static readonly Dictionary<string, string> _texts = new Dictionary<string, string>
        {
            { "STREAMING_COULD_NOT_CONNECT", "Could not connect to the camera" },
            { "STREAMING_ANOTHER_HOST_HAS_CONTROL", "Another computer controls the camera." },
            { "STREAMING_RECONNECT", "Close the connection there, then connect again." },
        };

        /// <summary>
        /// The text for key, or key itself when there is none.
        /// </summary>
        public static string GetString(string key)
        {
            string text;
            return _texts.TryGetValue(key, out text) ? text : key;
        }
    }
}
