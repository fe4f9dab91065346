using System;

namespace Pribedex.Core
{
    /// <summary>
    /// Thrown when text that should be XML is an HTML page, such as a proxy's or firewall's error page.
    /// </summary>
    public class XmlIsHtmlException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XmlIsHtmlException"/> class.
        /// </summary>
        /// <param name="htmlSource">
        /// The HTML page that came instead of XML.
        /// </param>
        public XmlIsHtmlException(string htmlSource)
            : base("Expected XML but got an HTML page")
        {
            this.HtmlSource = htmlSource;
        }

        /// <summary>
        /// Gets the HTML page.
        /// </summary>
        public string HtmlSource { get; }

        /// <summary>
        /// Finds this exception in an exception's inner-exception chain.
        /// </summary>
        /// <param name="ex">
        /// The outer exception.
        /// </param>
        /// <returns>
        /// The exception, or null.
        /// </returns>
        public static XmlIsHtmlException FindException(Exception ex)
        {
            return ex.GetException<XmlIsHtmlException>();
        }
    }
}
