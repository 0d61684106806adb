using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Gives the dictionary state of an image, prepared for saving.
    /// </summary>
    public interface StateSerialization
    {
        /// <summary>The image's state, brought up to date for saving.</summary>
        Dictionary<string, object> State { get; }
    }
}
