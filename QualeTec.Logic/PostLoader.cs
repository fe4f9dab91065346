/*
 * Registers applications under a "family/id" key so that later loading steps can look them up by
 * that name. Adding a second app with the same key keeps the first one, and looking up an unknown
 * key throws with a list of the known keys.
 */
using System;
using System.Collections.Generic;
using Pribedex.Core;

namespace QualeTec.Logic
{
	public class PostLoader
	{
		public PostLoader()
		{
			Apps = new Dictionary<string, App>();
		}

		public Dictionary<string, App> Apps { get; set; }

		public void Add(App app)
		{
			var reg = app.Family.Name + "/" + app.Id;
			if (!Apps.ContainsKey(reg))
			{
				Apps.Add(reg, app);
			}
		}

		public App GetApp(string name)
		{
			if (!Apps.ContainsKey(name))
			{
				throw new Exception("No application registered by the name of " + name + ", possible apps are " + StringListCombiner.EnglishAnd.CombineFromEnumerable(Util.Keys(Apps)));
			}
			return Apps[name];
		}
	}
}
