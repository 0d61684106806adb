using System.Xml;

namespace Selmetra.Thermography.IRAccess.Utilities.Annotations
{
    /// <summary>
    /// The annotations of an image (or marker): the ImageAnnotations.xml document it was loaded
    /// with, carried through to saving.
    /// </summary>
    public class AnnotationsBlock_Impl : IRAnnotationsBlock
    {
        private const string _rootElementName = "Annotations";

        private XmlDocument _doc;

        /// <summary>
        /// Takes the stored document; without one (null) the block starts as an empty
        /// &lt;Annotations/&gt; document.
        /// </summary>
        public AnnotationsBlock_Impl(IRImg owner, IR_OBJECT_TYPE ownerType, XmlDocument doc)
        {
            _doc = doc;
            if (_doc == null)
            {
                _doc = new XmlDocument();
                _doc.AppendChild(_doc.CreateElement(_rootElementName));
            }
        }

        /// <summary>
        /// The document in the form it is stored in the file.
        /// </summary>
        public XmlDocument ToOriginalXml()
        {
            return _doc;
        }
    }
}
