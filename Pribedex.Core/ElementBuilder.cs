using System.Xml;

namespace Pribedex.Core
{
    /// <summary>
    /// Builds an XML document element by element.
    /// </summary>
    public class ElementBuilder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ElementBuilder"/> class with an empty document.
        /// </summary>
        public ElementBuilder()
            : this(new XmlDocument(), null)
        {
        }

        private ElementBuilder(XmlDocument document, XmlNode node)
        {
            this.Document = document;
            this.Node = node ?? document;
        }

        /// <summary>
        /// Gets the document being built.
        /// </summary>
        public XmlDocument Document { get; }

        /// <summary>
        /// Gets the current node.
        /// </summary>
        public XmlNode Node { get; }

        /// <summary>
        /// Adds a child element to the current node.
        /// </summary>
        /// <param name="name">
        /// The element name.
        /// </param>
        /// <returns>
        /// A builder positioned on the new element.
        /// </returns>
        public ElementBuilder AddChild(string name)
        {
            var child = this.Document.CreateElement(name);
            this.Node.AppendChild(child);
            return new ElementBuilder(this.Document, child);
        }
    }
}
