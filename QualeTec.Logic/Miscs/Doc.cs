/*
 * Reads a document link's src and title attributes from an XML element into Url and Title.
 */
using System.Xml;
using Pribedex.Core;

namespace QualeTec.Logic.Miscs
{
    public class Doc : Misc
    {
        public Doc(XmlElement root)
        {
            this.Url = root.GetAttributeString("src");
            Title = root.GetAttributeString("title");
        }
        public string Title { private get; set; }
        public string Url { get; private set; }
    }
}
