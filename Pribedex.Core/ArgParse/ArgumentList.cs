using System.Collections.Generic;

namespace Pribedex.Core.ArgParse
{
    /// <summary>
    /// The arguments not yet parsed.
    /// </summary>
    public class ArgumentList
    {
        private readonly Queue<string> arguments;

        public ArgumentList(IEnumerable<string> arguments)
        {
            this.arguments = new Queue<string>(arguments);
        }

        /// <summary>
        /// Gets a value indicating whether no argument is left.
        /// </summary>
        public bool IsEmpty => this.arguments.Count == 0;

        /// <summary>
        /// Takes the next argument.
        /// </summary>
        public string Next()
        {
            return this.arguments.Dequeue();
        }
    }
}
