/*
 * Builds requirement groups from XML, in document order: each group element becomes a BulletList
 * with its title attribute, and the inner text of each x element within it becomes one bullet.
 */
using System.Collections.Generic;
using System.Xml;

namespace QualeTec.Logic.Miscs
{
    using Pribedex.Core;

    public class SystemRequirements : Misc
    {
        public SystemRequirements(XmlElement root)
        {
            Groups = new List<BulletList>();
            foreach (XmlElement n in root.ElementsNamed("group"))
            {
                Groups.Add(new BulletList(n));
            }
        }

        public List<BulletList> Groups { get; private set; }
        /// <summary>
        /// A group with no x elements gets an empty Bullets list, not null.
        /// </summary>
        public class BulletList
        {
            public BulletList(XmlElement root)
            {
                Bullets = new List<string>();

                Title = root.GetAttributeString("title");

                foreach (XmlElement n in root.ElementsNamed("x"))
                {
                    Bullets.Add(n.InnerText);
                }
            }

            public List<string> Bullets { get; private set; }
            public string Title { get; private set; }
        }
    }
}
