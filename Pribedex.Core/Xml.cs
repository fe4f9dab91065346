using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Pribedex.Core
{
    /// <summary>
    /// Reading and writing XML; the methods are also called as extension methods.
    /// </summary>
    public static class Xml
    {
        /// <summary>
        /// Loads a document from a file.
        /// </summary>
        /// <param name="path">
        /// The file path.
        /// </param>
        /// <returns>
        /// The document.
        /// </returns>
        public static XmlDocument FromFile(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        /// <summary>
        /// Loads a document from its text.
        /// </summary>
        /// <param name="source">
        /// The XML text.
        /// </param>
        /// <returns>
        /// The document.
        /// </returns>
        /// <exception cref="XmlIsHtmlException">
        /// When the text is an HTML page.
        /// </exception>
        public static XmlDocument FromSource(this string source)
        {
            if (HtmlCheck.IsHtml(source))
            {
                throw new XmlIsHtmlException(source);
            }

            var doc = new XmlDocument();
            doc.LoadXml(source);
            return doc;
        }

        /// <summary>
        /// The root element, which must have the given name.
        /// </summary>
        /// <param name="doc">
        /// The document.
        /// </param>
        /// <param name="rootName">
        /// The expected name of the root.
        /// </param>
        /// <returns>
        /// The root element.
        /// </returns>
        public static XmlElement Open(this XmlDocument doc, string rootName)
        {
            var root = doc.DocumentElement;
            if (root == null || root.Name != rootName)
            {
                throw new Exception("Root element " + rootName + " is missing");
            }

            return root;
        }

        /// <summary>
        /// The value of an attribute; a missing attribute throws, naming it.
        /// </summary>
        public static string GetAttributeString(this XmlNode node, string name)
        {
            var value = GetAttributeStringOrNull(node, name);
            if (value == null)
            {
                throw new Exception("Missing attribute " + name + " in " + node.Name);
            }

            return value;
        }

        /// <summary>
        /// The value of an attribute, or the default when it is missing.
        /// </summary>
        public static string GetAttributeString(this XmlNode node, string name, string defaultValue)
        {
            return GetAttributeStringOrNull(node, name) ?? defaultValue;
        }

        /// <summary>
        /// The value of an attribute, or null when it is missing.
        /// </summary>
        public static string GetAttributeStringOrNull(this XmlNode node, string name)
        {
            return node.Attributes?[name]?.Value;
        }

        /// <summary>
        /// The boolean value of an attribute; a missing attribute throws.
        /// </summary>
        public static bool GetAttributeBool(this XmlNode node, string name)
        {
            return bool.Parse(GetAttributeString(node, name));
        }

        /// <summary>
        /// The boolean value of an attribute, or the default when it is missing.
        /// </summary>
        public static bool GetAttributeBool(this XmlNode node, string name, bool defaultValue)
        {
            var value = GetAttributeStringOrNull(node, name);
            return value == null ? defaultValue : bool.Parse(value);
        }

        /// <summary>
        /// The integer value of an attribute; a missing attribute throws.
        /// </summary>
        public static int GetAttributeInt(this XmlNode node, string name)
        {
            return int.Parse(GetAttributeString(node, name));
        }

        /// <summary>
        /// The child elements.
        /// </summary>
        public static IEnumerable<XmlElement> Elements(this XmlNode node)
        {
            return node.ChildNodes.OfType<XmlElement>();
        }

        /// <summary>
        /// The child elements with the given name.
        /// </summary>
        public static IEnumerable<XmlElement> ElementsNamed(this XmlNode node, string name)
        {
            return Elements(node).Where(e => e.Name == name);
        }

        /// <summary>
        /// The first child element with the given name; a missing one throws.
        /// </summary>
        public static XmlElement FirstElement(this XmlNode node, string name)
        {
            var element = FirstElementOrNull(node, name);
            if (element == null)
            {
                throw new Exception("Missing element " + name + " in " + node.Name);
            }

            return element;
        }

        /// <summary>
        /// The first child element with the given name, or null.
        /// </summary>
        public static XmlElement FirstElementOrNull(this XmlNode node, string name)
        {
            return node == null ? null : ElementsNamed(node, name).FirstOrDefault();
        }

        /// <summary>
        /// The first text child of a node, or null.
        /// </summary>
        public static string GetFirstTextOrNull(this XmlNode node)
        {
            return node.ChildNodes.OfType<XmlText>().FirstOrDefault()?.Value;
        }

        /// <summary>
        /// Writes a value as a child element when saving, reads it back when loading; a missing
        /// element on load throws.
        /// </summary>
        public static void HandleSubNode<T>(
            this XmlNode node,
            ref T value,
            string name,
            bool saving,
            Func<string, T> parse,
            Func<T, string> format)
        {
            if (saving)
            {
                AddChild(node, name, format(value));
            }
            else
            {
                value = parse(FirstElement(node, name).InnerText);
            }
        }

        /// <summary>
        /// Like HandleSubNode, but a null value is not written and a missing element leaves the value.
        /// </summary>
        public static void HandleOptionalSubNode<T>(
            this XmlNode node,
            ref T value,
            string name,
            bool saving,
            Func<string, T> parse,
            Func<T, string> format)
        {
            if (saving)
            {
                if (value != null)
                {
                    AddChild(node, name, format(value));
                }
            }
            else
            {
                var element = FirstElementOrNull(node, name);
                if (element != null)
                {
                    value = parse(element.InnerText);
                }
            }
        }

        private static void AddChild(XmlNode node, string name, string text)
        {
            var doc = node as XmlDocument ?? node.OwnerDocument;
            var child = doc.CreateElement(name);
            child.InnerText = text;
            node.AppendChild(child);
        }
    }
}
