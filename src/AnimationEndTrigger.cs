/*
 * Exposes a public AnimationEnd method that fires an empty IAnimationEndTriggerData through a
 * private ATrigger instance, which the Trigger property hands to the base class. The nested action
 * in VideoPlayerShaderMorphHandler.cs accepts that data type.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using QuareRix.Base.Scripts.Common;

public class AnimationEndTrigger: AMonoBehaviourTrigger
{
	protected override ATrigger Trigger
	{
		get { return m_trigger; }
	}

	// Use this for initialization
	void Start ()
	{
	}

	// Update is called once per frame
	void Update ()
	{
	}

	public void AnimationEnd()
	{
		m_trigger.TriggerAnimationEnd();
	}

	private AnimationEndTriggerImpl	m_trigger	= new AnimationEndTriggerImpl();

	private class AnimationEndTriggerImpl : ATrigger
	{
		public override IEnumerable<System.Type> EmittedTriggerDataTypes
		{
			get
			{
				// This trigger emits only one data type, the one that TriggerAnimationEnd fires.
				yield return typeof (IAnimationEndTriggerData);
			}
		}

		public void TriggerAnimationEnd()
		{
			FireTrigger(new AnimationEndTriggerData());
		}

		public class AnimationEndTriggerData : ATriggerData, IAnimationEndTriggerData
		{ }
	}
}
