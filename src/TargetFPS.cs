/*
 * Sets the application's requested frame rate once at start.
 */
using UnityEngine;

public class TargetFPS : MonoBehaviour
{

    public int m_targetFrameRate = 60;
	void Start()
	{
        Application.targetFrameRate = m_targetFrameRate;
    }
}
