using System;
using JetBrains.Annotations;

namespace Rotorz.Games
{
    /// <summary>
    /// Provides funtionality for facilitating strict exception handling.
    /// </summary>
    public static class ExceptionUtility
    {
        /// <summary>
        /// Check expected argument to ensure that it is a non-empty string.
        /// </summary>
        /// <param name="arg">Argument value.</param>
        /// <param name="paramName">Parameter name.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="System.ArgumentException"></exception>
        public static void CheckExpectedStringArgument(string arg, string paramName)
        {
            // Null is tested first so it gives ArgumentNullException rather than
            // ArgumentException.
            if (arg == null) { throw new ArgumentNullException(paramName); }
            // Only the empty string is rejected; whitespace-only strings pass.
            if (arg == "") { throw new ArgumentException("Was empty string.", paramName); }
        }

        /// <summary>
        /// Check expected argument to ensure that it is non-nil.
        /// </summary>
        /// <param name="arg">Argument value.</param>
        /// <param name="paramName">Parameter name.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public static void CheckArgumentNotNull(object arg, string paramName)
        {
            // Any non-null value passes, including empty strings and empty collections.
            if (arg == null) { throw new ArgumentNullException(paramName); }
        }
    }
}
