/*
 * Holds inspector-assigned named materials and video clips, and in Start indexes them by name in
 * dictionaries that other components read, recording each material's shader name. Subclasses can
 * hook in before and after the indexing through BeforeStart and AfterStart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MaterialDefinitions : MonoBehaviour
{
	public List<NamedMaterial> m_materials = new List<NamedMaterial>();	
	public Dictionary<string, NamedMaterial> m_materialByName = new Dictionary<string, NamedMaterial>();

	[Serializable]
	public class NamedMaterial
	{    
		public string m_name;
		public Material m_material;

		public string ShaderName { get; set; }
	}

	public List<TransitionVideoClip> m_videoClips;
	public Dictionary<string, TransitionVideoClip> m_videoClipByName = new Dictionary<string, TransitionVideoClip>();

	[Serializable]
	public class TransitionVideoClip
	{
		public enum TransitionMode
		{
			WhiteToBlack = 1,
			BlackToWhite = 0,
		}
		public string m_name;
		public UnityEngine.Video.VideoClip m_videoClip;

		public string ShaderName { get; set; }

		public TransitionMode m_transitionMode;
	}

	public void Start()
	{
		BeforeStart();
		foreach (var namedMaterial in m_materials)
		{
			if(namedMaterial.m_material != null)
			{
				namedMaterial.ShaderName = namedMaterial.m_material.shader.name;
			}
			// A later entry with the same name replaces an earlier one; material keys keep their
			// case, while video clip keys are lowercased.
			m_materialByName[namedMaterial.m_name] = namedMaterial;
		}
		if(m_videoClips != null)
		{
			foreach (var namedVideoClip in m_videoClips)
			{
				m_videoClipByName[namedVideoClip.m_name.ToLowerInvariant()] = namedVideoClip;
			}
		}
		AfterStart();
	}

	public virtual void BeforeStart() { }

	public virtual void AfterStart() { }

	public void OnValidate()
	{
		foreach (NamedMaterial nm in m_materials)
		{
			// Fills blank names in the inspector from the assigned material's name.
			if (string.IsNullOrEmpty(nm.m_name) && nm.m_material != null)
			{
				nm.m_name = nm.m_material.name;
			}
		}
	}	
}
