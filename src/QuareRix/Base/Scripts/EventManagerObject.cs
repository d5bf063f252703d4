using UnityEngine;
using QuareRix.Base.Scripts.Common;

namespace QuareRix.Base.Scripts
{
	public class EventManagerObject : MonoBehaviour
	{
		/// <summary>
		/// Only possible to get EventManager after Awake, Start
		/// </summary>
		public EventManager EventManager { get; private set; }
		
		/// <summary>
		/// EventManager stays null until Awake has run.
		/// </summary>
		void Awake ()
		{
			EventManager = EventManager.Instance;
		}
		
		void Update ()
		{
		}
	}
}
