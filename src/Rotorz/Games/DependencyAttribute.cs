using System;
using JetBrains.Annotations;
using UnityEngine;

namespace Rotorz.Games
{
    /// <summary>
    /// Declares that a class depends upon another type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class DependencyAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DependencyAttribute"/> class.
        /// </summary>
        /// <param name="dependencyType">Type of dependency.</param>
        public DependencyAttribute(Type dependencyType)
        {
            // Stored as given, null included. AllowMultiple lets a class carry one of these per
            // dependency.
            this.DependencyType = dependencyType;
        }


        /// <summary>
        /// Type of dependency.
        /// </summary>
        public Type DependencyType { get; private set; }
    }
}
