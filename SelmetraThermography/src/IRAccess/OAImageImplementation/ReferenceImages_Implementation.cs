using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// The reference pictures stored with an image: its photo notes ("PhotoNotes/&lt;n&gt;/…").
    /// </summary>
    public class ReferenceImages_Implementation : ReferenceImages
    {
        /// <summary>
        /// The reference images of the dictionary, or null when it holds no photo note.
        /// </summary>
        public static ReferenceImages_Implementation New(Dictionary<string, object> sourceData)
        {
            object photoNotes = null;
            if ((sourceData != null) && sourceData.TryGetValue("PhotoNotes", out photoNotes))
            {
                Dictionary<string, object> notes = photoNotes as Dictionary<string, object>;
                if ((notes != null) && (notes.Count > 0))
                {
                    return new ReferenceImages_Implementation();
                }
            }
            return null;
        }
    }
}
