/*
 * Turns the mixed content of a named child element into an ordered list of parts. Text nodes
 * become text parts and element nodes are built by PathPart.Create. Generate then lets each part
 * append itself to a SmartPathBuilder in document order. A missing child element gives no parts,
 * so Generate returns an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Pribedex.Core;

namespace QualeTec.Logic
{
	public class SmartPath
	{
		public SmartPath(XmlElement run, string path)
		{
			Parts = new List<PathPart>();

			var element = run.FirstElementOrNull(path);
			if (element != null)
			{
				foreach (XmlNode x in element.ChildNodes)
				{
					// Only text and element children are kept; other node kinds, such as comments,
					// are skipped.
					var text = x as XmlText;
					if (text != null)
					{
						Parts.Add(new PathPartText(text));
					}
					else
					{
						var elem = x as XmlElement;
						if (elem != null)
						{
							var part = PathPart.Create(elem);
							if (part != null)
								Parts.Add(part);
						}
					}
				}
			}
		}

		protected List<PathPart> Parts { get; set; }

		public string Generate()
		{
			var builder = new SmartPathBuilder();
			foreach (var part in Parts)
			{
				part.Append(builder);
			}
			return builder.GetMessage();
		}

		public override string ToString()
		{
			return StringListCombiner.Array.CombineFromEnumerable(Parts.Select(x => x.ToString()));
		}
	}
}
