/*
 * Reads an install entry's src and title attributes from an XML element into Source and Title.
 */
using System.Xml;
using Pribedex.Core;

namespace QualeTec.Logic.Miscs
{
    public class Install : Misc
    {
        public Install(XmlElement root)
        {
            Source = root.GetAttributeString("src");
            Title = root.GetAttributeString("title");
        }
        public string Source { get; private set; }
        public string Title { get; private set; }
    }

}
