/*
 * Manages tagged virtual objects like its base class, with two additions. On awake, it splits a
 * legacy PlayerPrefs.xml in the working directory into one XML file per object in the PlayerPrefs
 * settings folder, each named after its object, and then deletes the legacy file. Before a virtual
 * object is activated, it gives the object a SubmeshPositionManagerAction keyed either by object
 * name and plate or by tag.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;

namespace QuareRix.Base.Scripts
{
    public class PlayerPrefsObjectManagerTriggerAction : ObjectManagerBaseTriggerAction
    {
        /// <summary>
        /// Serialized shape: a playerprefs root holding an objects list of object elements, each
        /// mapped to an SPObject.
        /// </summary>
        [XmlRoot("playerprefs")]
        public class XmlPlayerPrefs
        {
            [XmlArray("objects")]
            [XmlArrayItem("object")]
            public List<SPObject> Objects
            {
                get;
                set;
            }
        }

    	/// <summary>
    	/// One object's stored transform as separate floats; elements missing from the XML keep
    	/// their 0 defaults, scale included.
    	/// </summary>
    	public class SPObject
        {
            public string ObjectName
            {
                get;
                set;
            } 

            public float Tx
            {
                get;
                set;
            } = 0f;


            public float Ty
            {
                get;
                set;
            } = 0f;


            public float Tz
            {
                get;
                set;
            } = 0f;


            public float Rx
            {
                get;
                set;
            } = 0f;


            public float Ry
            {
                get;
                set;
            } =0f;


            public float Rz
            {
                get;
                set;
            } = 0f;


            public float Sx
            {
                get;
                set;
            } = 0f;


            public float Sy
            {
                get;
                set;
            } = 0f;


            public float Sz
            {
                get;
                set;
            } = 0f;



            public Vector3 Position => (new Vector3(Tx, Ty, Tz));

            public Vector3 Rotation => (new Vector3(Rx, Ry, Rz));

            public Vector3 Scale => (new Vector3(Sx, Sy, Sz));

            public SPObject()
    		{
     		}

    		/// <summary>
    		/// Formats all nine values, for example 'T=(1;2;3) R=(0;90;0) S=(1;1;1)'.
    		/// </summary>
    		public override string ToString()
    		{
    			StringBuilder sb = new StringBuilder();
    			sb.AppendFormat("T=({0};{1};{2}) R=({3};{4};{5}) S=({6};{7};{8})", Tx, Ty, Tz, Rx, Ry, Rz, Sx, Sy, Sz);
    			return sb.ToString();
    		}
    	}

    	/// <summary>
    	/// A relative path, so it resolves against the process's current directory.
    	/// </summary>
    	private const string k_playerPrefsFileName = "PlayerPrefs.xml";

    	private const string k_factoryPlayerPrefsFileName = "PlayerPrefs.factory.xml";

    	private XmlPlayerPrefs m_playerPrefs;

    	/// <summary>
    	/// Runs the migration only when the legacy file exists, and deletes that file after reading
    	/// it even if deserialization yields null.
    	/// </summary>
    	protected override void AAwake()
    	{
    		base.AAwake();
    		XmlSerializer serializer = new XmlSerializer(typeof(XmlPlayerPrefs));
    		if (File.Exists(k_playerPrefsFileName))
    		{
    			using (StreamReader reader = new StreamReader(k_playerPrefsFileName, Encoding.UTF8))
    			{
    				m_playerPrefs = serializer.Deserialize(reader) as XmlPlayerPrefs;
    			}
    			if (m_playerPrefs != null)
    			{
    				foreach (SPObject lObject in m_playerPrefs.Objects)
    				{
    					// Each object gets its own document holding a one-item list; for example,
    					// ObjectName Chair writes Chair.xml. Passing false for append overwrites
    					// an existing file.
    					XmlPlayerPrefs xmlPlayerPrefs = new XmlPlayerPrefs();
                        xmlPlayerPrefs.Objects = new List<SPObject>
                        {
                            lObject
                        };
    					using (StreamWriter writer = new StreamWriter(Path.Combine(FileManager.Instance.GetFullDirPath(FileManager.SpecialFolder.SettingsFolder, "PlayerPrefs"), string.Format("{0}.xml", lObject.ObjectName)), false, Encoding.UTF8))
    					{
    						serializer.Serialize(writer, xmlPlayerPrefs);
    					}
    				}
    			}
    			File.Delete(k_playerPrefsFileName);
    		}
    	}

    	/// <summary>
    	/// Adds the component only when it is missing, so an existing one keeps its m_shiftXTag.
    	/// </summary>
    	protected override void VirtualObjectBeforeActivated(TagObject _object)
    	{
    		base.VirtualObjectBeforeActivated(_object);
    		SubmeshPositionManagerAction submeshPositionManagerAction = _object.m_object.gameObject.GetComponent<SubmeshPositionManagerAction>();
    		if (submeshPositionManagerAction == null)
    		{
    			submeshPositionManagerAction = _object.m_object.gameObject.AddComponent<SubmeshPositionManagerAction>();
    			if (m_usePlates)
    			{
    				// With plates, the key is the name and plate separated by a space, such as
    				// 'Table 2'; otherwise it is the tag alone.
    				submeshPositionManagerAction.m_shiftXTag = string.Format("{0} {1}", _object.m_object.name, _object.m_plate);
    			}
    			else
    			{
    				submeshPositionManagerAction.m_shiftXTag = string.Format("{0}", _object.m_tag);
    			}
    		}
    	}
    }
}
