/*
 * Reads a link's href and text attributes from an XML element into Href and Text.
 */
using System.Xml;
using Pribedex.Core;

namespace QualeTec.Logic.Miscs
{
    public class Url : Misc
    {
        public Url(XmlElement root)
        {
            Href = root.GetAttributeString("href");
            Text = root.GetAttributeString("text");
        }

        public string Href { get; private set; }
        public string Text { get; private set; }
    }
}
