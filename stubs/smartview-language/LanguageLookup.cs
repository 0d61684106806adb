// Stand-in for the host program's text lookup (Selmetra.Thermography.SmartView.Base), whose
// language tables this library does not have: not the real lookup, it gives every key back as it
// is, so that the library's messages and names show their keys.
namespace Selmetra.Thermography.SmartView.Base.Language
{
    /// <summary>
    /// Texts shown to the user, looked up by key.
    /// </summary>
    public static class LanguageLookup
    {
        /// <summary>
        /// The text for key: here the key itself.
        /// </summary>
        public static string GetString(string key)
        {
            return key;
        }
    }
}
