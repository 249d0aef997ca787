// Stand-in for the maker's framework XML helper (Seagull.Framework.XML): a working replacement.
using System.Xml;

namespace Seagull.Framework.XML
{
    /// <summary>
    /// An XmlDocument that resolves no external entities or DTDs.
    /// </summary>
    public class SafeXmlDocument : XmlDocument
    {
        public SafeXmlDocument()
        {
            XmlResolver = null;
        }
    }
}
