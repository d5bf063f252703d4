/*
 * Each time this object is enabled, it passes its name to a CalibrationGUI found in the scene,
 * then activates only the direct child that is m_defaultGameObject.
 */
using UnityEngine;

public class SceneContentManager : MonoBehaviour
{
	public GameObject		m_defaultGameObject;

	private CalibrationGUI	m_calibrationGUI;

	void OnEnable()
	{
		m_calibrationGUI = FindObjectOfType<CalibrationGUI>();

		if (m_calibrationGUI != null)
		{
			m_calibrationGUI.LoadScene(name);
		}

		foreach (Transform lChild in transform)
		{
			// If m_defaultGameObject is null or not a direct child, every child ends up inactive.
			if (m_defaultGameObject != null && lChild.gameObject == m_defaultGameObject)
			{
				m_defaultGameObject.SetActive(true);
			}
			else
			{
				lChild.gameObject.SetActive(false);
			}
		}
	}

	void OnDisable()
	{
		
	}

	// Use this for initialization
	void Start ()
	{	
	}
	
	// Update is called once per frame
	void Update ()
	{	
	}
}
