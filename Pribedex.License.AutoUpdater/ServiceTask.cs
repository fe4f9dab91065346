/*
 * Pairs a name with an action for a service's task queue. Equality compares names only, so
 * Queue.Contains treats two tasks with the same name as the same task, whatever their actions.
 */
using System;
using log4net;

namespace Pribedex.License.AutoUpdater
{
    class ServiceTask : IEquatable<ServiceTask>
    {
        public ServiceTask(string name, Action action)
        {
            this.taskName = name;
            this.taskAction = action;
        }

        public Action TaskAction
        {
            get
            {
                return this.taskAction;
            }
        }

        public string TaskName
        {
            get
            {
                return this.taskName;
            }
        }

        public bool Equals(ServiceTask other)
        {
            return this.taskName == other.taskName;
        }

        private readonly Action taskAction;
        private readonly string taskName;
    }
}
