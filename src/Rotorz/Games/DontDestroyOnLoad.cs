using JetBrains.Annotations;
using UnityEngine;

namespace Rotorz.Games
{
    /// <summary>
    /// Simple behaviour that can be attached to any game object for instantly
    /// preventing it from being destroyed when the a new game level is loaded.
    /// </summary>
    /// <remarks>
    /// <para>In general terms, you should be mindful when preventing game objects
    /// from being destroyed because it will encourage leaking of memory between
    /// levels and has the potential of causing confusing bugs.</para>
    /// </remarks>
    public sealed class DontDestroyOnLoad : MonoBehaviour
    {
        #region Start

        private void Awake()
        {
            // Passing the component keeps its whole game object across loads; Unity applies this
            // only to root objects.
            DontDestroyOnLoad(this);
        }

        #endregion
    }
}
