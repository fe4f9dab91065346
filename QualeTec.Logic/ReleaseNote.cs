/*
 * Holds one release entry: its title, its date, its note lines, and whether it is installed,
 * current or future.
 */
using System.Collections.Generic;

namespace QualeTec.Logic
{
	public class ReleaseNote
	{
		public enum StateType
		{
			Installed,
			Current,
			Future
		}

		public string ReleaseDate { get; set; }

		public StateType State { get; set; }

		public List<string> TextNotes { get; set; }

		public string Title { get; set; }
	}
}
