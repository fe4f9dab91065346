/*
 * Holds an ordered list of installer actions and applies them one by one to a shared
 * InstallerState, so a later action can overwrite what an earlier one set.
 */
namespace QualeTec.Logic
{
	using System.Collections.Generic;
	using System.Linq;
    using Pribedex.Core;

    public class ActionList
    {
        public ActionList(List<InstallerAction> installerActions)
        {
            // The list is kept by reference, not copied.
            this.Actions = installerActions;
        }

        public List<InstallerAction> Actions
        {
            get;
            private set;
        }

        public void Run(InstallerState state)
        {
            foreach(InstallerAction action in this.Actions)
            {
                action.Run(state);
            }
        }

        public override string ToString()
        {
            return StringListCombiner.Array.CombineFromEnumerable(this.Actions.Select(a => a.ToString()));
        }
    }
}
