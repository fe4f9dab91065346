/*
 * Turns app names listed under dependencies/app elements into App objects through the post-loader,
 * appending them in document order. This gives full results only once the loader holds every app.
 */
namespace QualeTec.Logic
{
    using System.Collections.Generic;
    using System.Xml;
    using Pribedex.Core;

    public class DependencyList
    {
        public readonly List<App> Dependencies = new List<App>();

        public void ResolveDependencies(XmlNode root, PostLoader loader)
        {
            foreach(XmlElement e in Xml.ElementsNamed(root, "dependencies"))
            {
                foreach(XmlElement a in Xml.ElementsNamed(e, "app"))
                {
                    string dname = Xml.GetAttributeString(a, "name");
                    App da = loader.GetApp(dname);
                    this.Dependencies.Add(da);
                }
            }
        }
    }
}
