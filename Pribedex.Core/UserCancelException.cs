using System;

namespace Pribedex.Core
{
    /// <summary>
    /// Thrown to mark a user cancellation.
    /// </summary>
    public class UserCancelException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserCancelException"/> class.
        /// </summary>
        public UserCancelException() : base("User canceled")
        {
        }
    }
}
