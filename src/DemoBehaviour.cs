/*
 * Holds public fields of many Unity-serializable kinds: primitives, math structs, curves,
 * gradients, lists, a nested [Serializable] class and an enum. It has no methods, so it only
 * carries inspector data.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using QuareRix.Base.Scripts.Common;

public class DemoBehaviour : MonoBehaviour
{
	public int m_int;
	public bool m_bool;
	public float m_float;
	public string m_string;
	public Color m_color;
	public GameObject m_object;
	public LayerMask m_layerMask;
	public EnumTest m_enum;
	public Vector2 m_vector2;
	public Vector3 m_vector3;
	public Vector4 m_vector4;
	public Rect m_rect;
	public char m_char;
	public AnimationCurve m_animationCurve;
	public Bounds m_bounds;
	public Gradient m_gradient;
	public Quaternion m_quaternion;
	public List<string> wishlist = new List<string>();
	public List<Vector2> points = new List<Vector2>();

	[System.Serializable]
	public class CustomData
	{
		public string field;
		public float value;
	}

	public List<CustomData> custom = new List<CustomData>();

	public enum EnumTest
	{
		/// <summary>
		/// kMax comes last, so its underlying value is 5, the count of the members before it.
		/// </summary>
		kOne, kTwo, kThree, kFour, kFive, kMax
	}
}
