using System;
using System.Linq;
using UnityEngine;

public class SceneDisabler : MonoBehaviour
{
	void OnEnable()
	{
		var args = Environment.GetCommandLineArgs();
		// With -multidisplay on the command line, all direct children are deactivated on each
		// enable.
		if (args.Contains("-multidisplay"))
		{
			foreach (Transform child in gameObject.transform)
			{
				child.gameObject.SetActive(false);
			}
		}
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
