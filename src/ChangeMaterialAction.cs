/*
 * Swaps or tints the materials of named child mesh renderers when material-change or color-change
 * trigger data arrives, and blends each change in over time. Start collects MaterialDefinitions
 * from this object and its ancestors, indexes child MeshRenderers by name and builds a set of
 * accepted parent paths. The nested AAction raises events that OnEnable subscribes to, and both
 * handlers funnel into SetMaterial. SetMaterial keeps one MaterialLerp per renderer in a
 * dictionary, and LateUpdate steps every lerper each frame and drops the finished ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts;
using System.Linq;
using QuareRix.Base.Scripts.Transitions;

public class ChangeMaterialAction : AMonoBehaviourAction
{
	private delegate void MaterialChangedDelegate(IMaterialChangeTriggerData _data);
	private delegate void ColorChangedDelegate(string _parent, string _meshName, Color _newColor);

	/// <summary>
	/// Default blend time in seconds; a "transition-duration" query parameter overrides it for a
	/// single change.
	/// </summary>
	public float m_transitionDuration = 0.4f;
	public bool m_showDebugLogs = false;

	private ChangeMaterialActionImpl m_action = new ChangeMaterialActionImpl();
	/// <summary>
	/// Holds at most one lerper per renderer; SetMaterial adds entries, LateUpdate removes
	/// terminated ones, and OnDisable clears them all.
	/// </summary>
	private Dictionary<MeshRenderer, MaterialLerp> m_materialLerpByMeshRenderer = new Dictionary<MeshRenderer, MaterialLerp>();
	private Dictionary<string, MeshRenderer> m_meshRenderersByName = new Dictionary<string, MeshRenderer>();
	private List<MaterialDefinitions> m_materialDefinitions = new List<MaterialDefinitions>();
	/// <summary>
	/// Values a trigger's parent name may take besides the renderer's direct parent name; filled in
	/// Start.
	/// </summary>
	private HashSet<string> m_possibleParentPaths = new HashSet<string>();

	protected override AAction Action
	{
		get
		{
			return m_action;
		}
	}

	private void Start()
	{

		// Walks from this object up to the scene root, so m_materialDefinitions is ordered nearest
		// first and SetMaterial's lookup lets a closer definition shadow a farther one with the
		// same material name.
		var parent = this.gameObject;
		do
		{
			MaterialDefinitions matDefinitions = parent.GetComponent<MaterialDefinitions>();
			if (matDefinitions != null)
			{
				m_materialDefinitions.Add(matDefinitions);
			}
			if (parent.transform.parent != null)
			{
				parent = parent.transform.parent.gameObject;
			}
			else
			{
				parent = null;
			}
		} while (parent != null);

		if(m_materialDefinitions.Count == 0)
		{
			Debug.LogErrorFormat("No MaterialDefinition found for {0}", gameObject.name);	
		}

		//initialize m_meshRenderersByName with all MeshRenderers (includes children)
		var childMeshRenderers = GetComponentsInChildren<MeshRenderer>();
		foreach (var mr in childMeshRenderers)
		{
			// Of two child renderers with the same name, the last one is the one named.
			m_meshRenderersByName[mr.name] = mr;

			//important to create new materials for each meshRenderer. You can't use the material of one instance on another object.
			mr.material = new Material(mr.material);
		}
		// Cuts out the own name and splits the rest into ancestor names; a full path
		// "/Root/Room/Table/Lamp" gives [Root, Room, Table].
		var gameObjectPath = Helpers.GetGameObjectFullPath(gameObject).Replace("/"+name,string.Empty).TrimStart('/').Split('/');

		// Adds each trailing chain of at least two ancestors that stops short of the root; for
		// [Root, Room, Table] only i = 2 runs and adds "Room/Table", and the next line adds
		// "/Root/Room/Table".
		for (int i = 2; i < gameObjectPath.Length; i++)
		{
			var path = string.Join("/", gameObjectPath, gameObjectPath.Length - i, i);
			m_possibleParentPaths.Add(path);
		}
		m_possibleParentPaths.Add("/" + string.Join("/",gameObjectPath));
	}

	private void OnEnable()
	{
		m_action.OnMaterialChanged += OnMaterialChanged;
		m_action.OnColorChanged += OnColorChanged;
	}

	private void OnDisable()
	{
		m_action.OnMaterialChanged -= OnMaterialChanged;
		m_action.OnColorChanged -= OnColorChanged;

		// Ends every running blend so that a later OnEnable starts with no lerpers.
		foreach (var materialLerper in m_materialLerpByMeshRenderer.Values)
		{
			materialLerper.Terminate();
		}
		m_materialLerpByMeshRenderer.Clear();
	}

	private void LateUpdate()
	{
		// Finished lerpers are gathered first because removing from the dictionary while
		// enumerating its Values would throw.
		var terminatedMaterialLerpers = new List<MaterialLerp>();

		foreach (var materialLerper in m_materialLerpByMeshRenderer.Values)
		{
			materialLerper.Step();

			if (materialLerper.Terminated)
			{
				terminatedMaterialLerpers.Add(materialLerper);
			}
		}

		foreach (var materialLerper in terminatedMaterialLerpers)
		{
			materialLerper.Terminate();
			m_materialLerpByMeshRenderer.Remove(materialLerper.MeshRenderer);
		}
	}
	
	private MaterialDefinitions.NamedMaterial SetMaterial(string _parent, string _meshName, string _materialName, URLQueryData _materialParameters = null, List<VideoTextureInfo> _videoTextureInfos = null)
	{
		if (m_showDebugLogs)
		{
			Debug.LogFormat("{0}.{1}", _parent, _meshName);
		}
		MaterialDefinitions.NamedMaterial newMaterial = null;

		MeshRenderer mr;
		// A change applies only when the mesh name is known and the parent is empty, equals the
		// renderer's direct parent name, or is one of the possible parent paths; otherwise null is
		// returned.
		if (m_meshRenderersByName.TryGetValue(_meshName, out mr))
		{
			if (string.IsNullOrEmpty(_parent) || (mr.transform.parent != null && mr.transform.parent.name == _parent) || m_possibleParentPaths.Contains(_parent))
			{
				if (m_materialDefinitions.Count > 0)
				{			
					int currentMatDefID = 0;
					do
					{
						m_materialDefinitions[currentMatDefID].m_materialByName.TryGetValue(_materialName, out newMaterial);
						currentMatDefID += 1;

					} while (newMaterial == null && currentMatDefID < m_materialDefinitions.Count);
					
					//fetch lerper or create if not existing
					MaterialLerp materialLerper;
					// An existing lerper is reused, so a transition is built from the query only
					// when the renderer has no running blend.
					if (!m_materialLerpByMeshRenderer.TryGetValue(mr, out materialLerper))
					{
						var newTransition = TransitionFactory.CreateTransition(_materialParameters);
						materialLerper = new MaterialLerp(mr, newTransition, _videoTextureInfos);
						m_materialLerpByMeshRenderer[mr] = materialLerper;
					}
					//fetch transition duration from var or from argument if it exists
					float transitionDuration = m_transitionDuration;
					float newDuration;
					if(_materialParameters != null && _materialParameters.TryGetParameterValue("transition-duration", out newDuration))
					{
						transitionDuration = newDuration;
					}

					if (m_showDebugLogs)
					{
						Debug.LogFormat("SetMaterial( {0}, {1}, {2}[{3}]) - {4}", _parent, _meshName, _materialName, (newMaterial!=null && newMaterial.m_material!=null)?newMaterial.m_material.name:"not found", mr.name);
					}

					//initialize lerper
					if (newMaterial == null && _materialName == "hide")
					{
						// "hide" and "show" act as keywords only when no definition holds a
						// material of that name.
						materialLerper.Initialize(MaterialLerp.LerpMode.Hide, transitionDuration);
					}
					else if (newMaterial == null && _materialName == "show")
					{
						materialLerper.Initialize(MaterialLerp.LerpMode.Show, transitionDuration);
					}
					else if (newMaterial != null)
					{
						// Works on a copy so the shader parameters below never change the material
						// shared by the definition; this copy is also what the method returns.
						newMaterial = new MaterialDefinitions.NamedMaterial() { m_name = newMaterial.m_name, m_material = new Material(newMaterial.m_material) };
						///adopt shader parameters if available
						if (_materialParameters != null)
						{
							foreach (var paramName in _materialParameters.ParameterNames.ToList())
							{
								//type.parameter
								var split = paramName.Split('.');
								// Parameter names take the form type.property, e.g.
								// "float._Glossiness" sets float property _Glossiness; names
								// without exactly one dot, unknown types and properties the shader
								// lacks are skipped.
								if (split.Length == 2)
								{
									var type = split[0];
									var paramProperty = split[1];
									

									if (newMaterial.m_material.HasProperty(paramProperty))
									{
										switch (type)
										{
											case "color":
												Color col;
												if (_materialParameters.TryGetParameterValue(paramName, out col))
												{
													newMaterial.m_material.SetColor (paramProperty, col);
												}
												break;
											case "float":
												float value;
												if (_materialParameters.TryGetParameterValue(paramName, out value))
												{
													newMaterial.m_material.SetFloat(paramProperty, value);
												}
												break;
										}
									}
								}

							}
						}
						materialLerper.Initialize(newMaterial.m_material, transitionDuration);
					}
				}
			}
		}
		return newMaterial;
	}


	private void OnMaterialChanged(IMaterialChangeTriggerData _data)
	{
		SetMaterial(_data.ParentName, _data.MeshName, _data.NewMaterial, _data.Query,_data.VideoTextureInfos);
	}

	private void OnColorChanged(string _parent, string _meshName, Color _newColor)
	{
		// Uses the definition's material named "color" as the base; the tint goes onto the same
		// Material object SetMaterial already passed to the lerper.
		var newMat = SetMaterial(_parent, _meshName, "color");
		if(newMat != null && newMat.m_material != null)
		{
			newMat.m_material.color = _newColor;
			// material.color writes the _Color property, so _BaseColor is set as well for shaders
			// that use that name.
			newMat.m_material.SetColor("_BaseColor", _newColor);
		}
	}

	private class ChangeMaterialActionImpl : AAction
	{
		public event MaterialChangedDelegate OnMaterialChanged;
		public event ColorChangedDelegate OnColorChanged;

		public override IEnumerable<Type> SupportedTriggerDataTypes
		{
			get
			{
				var list = new List<Type>();
				list.Add(typeof(IMaterialChangeTriggerData));
				list.Add(typeof(IColorChangeTriggerData));
				return list;
			}
		}

		protected override void OnTriggerFired(ITriggerData _triggerData)
		{
			// The two casts are independent, so data implementing both interfaces fires both
			// handlers; while the component is disabled the events have no subscribers and nothing
			// happens.
			var materialChangeTriggerData = _triggerData as IMaterialChangeTriggerData;
			if (materialChangeTriggerData != null && OnMaterialChanged != null)
			{
				OnMaterialChanged(materialChangeTriggerData);
			}

			var colorChangeTriggerData = _triggerData as IColorChangeTriggerData;
			if (colorChangeTriggerData != null && OnColorChanged != null)
			{
				OnColorChanged(colorChangeTriggerData.ParentName, colorChangeTriggerData.MeshName, colorChangeTriggerData.NewColor);
			}
		}
	}
}
