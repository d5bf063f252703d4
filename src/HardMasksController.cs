using UnityEngine;

/// <summary>
/// Only holds references to the two mask transforms; nothing in this class reads or moves them.
/// </summary>
public class HardMasksController : MonoBehaviour
{
	public Transform		m_rightMask;
	public Transform		m_leftMask;

	// Use this for initialization
	void Start ()
	{
		
	}
	
	// Update is called once per frame
	void Update ()
	{
		
	}
}
