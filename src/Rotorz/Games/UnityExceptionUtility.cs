using System;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rotorz.Games
{
	/// <summary>
	/// Utility methods for validating Unity specific method arguments.
	/// </summary>
	public static class UnityExceptionUtility
	{
        /// <summary>
		/// Check expected argument to ensure that it is non-nil <see cref="Object"/>
		/// and has not been destroyed.
		/// </summary>
		/// <param name="arg">Argument value.</param>
		/// <param name="paramName">Parameter name.</param>
		/// <exception cref="System.ArgumentNullException"></exception>
		/// <exception cref="System.ArgumentException"></exception>
		public static void CheckArgumentObjectValid(Object arg, string paramName)
		{
			// ReferenceEquals skips Unity's overloaded equality, so only a true null reference
			// lands here.
			if (object.ReferenceEquals(arg, null)) { throw new ArgumentNullException(paramName); }
			// Unity's == reports a destroyed object as null, which makes this a destroyed-object
			// test.
			if (arg == null) { throw new ArgumentException("Object has been destroyed.", paramName); }
		}
	}
}
