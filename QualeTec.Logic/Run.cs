/*
 * Executes one configured program. The path and the arguments come from the run element's "path"
 * and "args" children as SmartPaths, are generated and trimmed at call time, and are launched as
 * the current user with a wait.
 */
using System;
using System.Xml;
using Pribedex.Core;

namespace QualeTec.Logic
{
	public class Run
	{
		public Run(XmlElement run)
		{
			Path = new SmartPath(run, "path");
			Args = new SmartPath(run, "args");
		}

		public SmartPath Path { get; set; }

		protected SmartPath Args { get; set; }

		public void Execute()
		{
			var path = Path.Generate().Trim();
			var args = Args.Generate().Trim();
			try
			{
				Pribedex.Core.Execute.ExecWait(path, args, Pribedex.Core.Execute.RunAs.CurrentUser);
			}
			catch (Exception e)
			{
				// The rethrown exception names the resolved path and arguments and keeps the
				// original as its inner exception.
				throw new Exception(String.Format("Failed to run {0} with {1}.", path, args), e);
			}
		}

		public override string ToString()
		{
			return Path.ToString();
		}
	}
}
