/*
 * Start adds PointerEnter and PointerExit entries to the required EventTrigger, and these call
 * EnterUI and ExitUI to set or clear BlockedByUI. The flag is static and shared by every instance,
 * so whichever enter or exit happens last wins.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(EventTrigger))]
public class MouseInputUIBlocker : MonoBehaviour
{
	public static bool BlockedByUI = false;
	private EventTrigger eventTrigger;

	void Start()
	{
		eventTrigger = GetComponent<EventTrigger>();

		if (eventTrigger != null)
		{
			// Mouse Enter triggers EnterUI
			EventTrigger.Entry lEntry = new EventTrigger.Entry();
			lEntry.eventID = EventTriggerType.PointerEnter;
			lEntry.callback.AddListener((eventData) => { EnterUI(); });
			eventTrigger.triggers.Add(lEntry);

			// Mouse Exit triggers ExitUI
			lEntry = new EventTrigger.Entry();
			lEntry.eventID = EventTriggerType.PointerExit;
			lEntry.callback.AddListener((eventData) => { ExitUI(); });
			eventTrigger.triggers.Add(lEntry);
		}
	}

	public void EnterUI()
	{
		BlockedByUI = true;
	}

	public void ExitUI()
	{
		BlockedByUI = false;
	}
}
