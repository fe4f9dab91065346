/*
 * Checks a value inside an XML file under a special folder, acting as a condition that yields an
 * empty string on a match and a message otherwise. The constructor reads the folder, sub-path,
 * file name, XPath and expected value. IsSatisfied builds the path, loads the file, selects one
 * node and compares its value, optionally after case folding and trimming.
 */
namespace QualeTec.Logic
{
	using System;
	using System.IO;
	using System.Xml;
	using Pribedex.Core;

	internal class ConditionXmlValueTest : ICondition
	{
		public ConditionXmlValueTest(XmlElement el)
		{
			string sroot = Xml.GetAttributeString(el, "root");
			// Case-insensitive, so any casing of a SpecialFolder name is accepted.
			if(!Enum.TryParse(sroot, true, out this.root))
			{
				throw new Exception(string.Format("{0} is a invalid root", sroot));
			}

			// Empty segments are dropped: a//b/ yields a and b.
			this.relativePaths = Xml.GetAttributeString(el, "relative_paths").Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			this.fileName = Xml.GetAttributeString(el, "filename");
			this.xpath = Xml.GetAttributeString(el, "x_path");
			this.value = Xml.GetAttributeString(el, "value");
			this.ignoreCase = Xml.GetAttributeBool(el, "ignore_case", true);
			this.trimData = Xml.GetAttributeBool(el, "trim_data", true);
		}

		public string IsSatisfied()
		{
			PathBuilder builder = new PathBuilder(this.root);
			foreach(string relPath in this.relativePaths)
			{
				builder = builder.SingleDir(relPath);
			}

			string fp = builder.SimpleFile(this.fileName);

			if(File.Exists(fp))
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, external DTDs and entities are not fetched while loading.
				doc.XmlResolver = null;
				try
				{
					doc.Load(fp);
				}
				catch(Exception)
				{
					return string.Format("Failed to read xml {0}", fp);
				}

				if(doc.DocumentElement == null)
				{
					return string.Format("Unable to find document element in {0}", fp);
				}
				// The XPath is evaluated from the root element. XmlNode.Value is null for element
				// nodes, and IsSame treats that as empty, so the path should reach an attribute or
				// text node.
				XmlNode selNode = doc.DocumentElement.SelectSingleNode(this.xpath);
				if(selNode == null)
				{
					return string.Format("Unable to find selected node: {0}", this.xpath);
				}
				else
				{
					if(IsSame(this.value, selNode.Value, this.ignoreCase, this.trimData))
					{
						return string.Empty;
					}
					return string.Format("Wanted {0} is not the same as read {1}", this.value, selNode.Value);
				}
			}
			else
			{
				return string.Format("{0} doesnt exist", fp);
			}
		}

		private readonly string[] relativePaths;
		private readonly string fileName;
		private readonly string xpath;
		private readonly Environment.SpecialFolder root;
		private readonly string value;
		private readonly bool ignoreCase;
		private readonly bool trimData;

		private static bool IsSame(string lhs, string rhs, bool ignoreCase, bool trimData)
		{
			string l = lhs;
			string r = rhs;

			if(l == null)
			{
				l = string.Empty;
			}
			if(r == null)
			{
				r = string.Empty;
			}

			if(ignoreCase)
			{
				l = l.ToLower();
				r = r.ToLower();
			}

			if(trimData)
			{
				l = l.Trim();
				r = r.Trim();
			}

			return l == r;
		}
	}
}
