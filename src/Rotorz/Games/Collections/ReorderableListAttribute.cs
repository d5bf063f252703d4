using System;
using JetBrains.Annotations;
using UnityEngine;

namespace Rotorz.Games.Collections
{
    /// <summary>
    /// Instructs inspector to draw list as reorderable list; requires custom editor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ReorderableListAttribute : PropertyAttribute
    {
        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="elementsPropertyName">
        /// The name of the serialized property that corresponds to the elements in
        /// the list. The default value is <c>"elements"</c>.
        /// </param>
        /// <param name="droppableObjectType">
        /// Specifies the type of object that can be dropped onto the reorderable list.
        /// </param>
        /// <param name="flags">
        /// Special flags.
        /// </param>
        public ReorderableListAttribute(string elementsPropertyName = "elements", Type droppableObjectType = null, ReorderableListFlags flags = ReorderableListFlags.None)
        {
            // Values are stored as given with no checks; a null droppableObjectType leaves the
            // list without a drop type, and flags default to None.
            this.ElementsPropertyName = elementsPropertyName;
            this.DroppableObjectType = droppableObjectType;
            this.Flags = flags;
        }


        /// <summary>
        /// Name of serialized property that corresponds to elements in the list.
        /// </summary>
        public string ElementsPropertyName { get; private set; }

        /// <summary>
        /// Type of droppable object (if supported).
        /// </summary>
        public Type DroppableObjectType { get; private set; }

        /// <summary>
        /// Special flags.
        /// </summary>
        public ReorderableListFlags Flags { get; private set; }
    }
}
