using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selmetra.Thermography.LibSupport
{
    /// <summary>
    /// JSON text of the string settings that an image keeps among its private properties.
    /// </summary>
    public class JSONSerialization
    {
        /// <summary>
        /// The settings as a JSON object, e.g. {"VisualLightBrightnessLevel":"1.2"}.
        /// </summary>
        public static string Serialize(Dictionary<string, string> settings)
        {
            return JsonConvert.SerializeObject(settings);
        }

        /// <summary>
        /// The settings that a JSON object holds; throws JsonException for other text.
        /// </summary>
        public static Dictionary<string, string> Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
        }
    }
}
