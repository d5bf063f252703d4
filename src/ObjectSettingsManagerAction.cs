/*
 * Lets an operator nudge one GameObject's position, rotation and scale with keyboard trigger data,
 * and keeps the result in a per-scene XML file. OnEnable shows the object and loads its saved
 * transform; each recognised key moves it by a small fixed step and immediately rewrites the file
 * through saveAllOffsets. The nested AAction forwards key input through an event that OnEnable
 * subscribes and OnDisable removes. The class is marked obsolete with the error flag set, so code
 * that references it does not compile.
 */
using UnityEngine;
using QuareRix.Base.Scripts.Common;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Linq;
using UnityEngine.SceneManagement;
using System.IO;

[System.Obsolete("Do not use in any new projects, use SubmeshPositionManagerAction instead", true)]
public class ObjectSettingsManagerAction : AMonoBehaviourAction
{
    
    private delegate void KeyInputDelegate(char _key, KeyCode _keyCode);

    /// <summary>
    /// The single object this component adjusts, loads and saves; AAwake hides it and OnEnable
    /// shows it again.
    /// </summary>
    public GameObject m_currentObject;
    private ObjectSettingsManagerActionImpl m_action = new ObjectSettingsManagerActionImpl();
    /// <summary>
    /// While true, key presses no longer change the object; Ctrl+F8 toggles it, and every OnEnable
    /// resets it to false.
    /// </summary>
    private bool m_ignoreShiftX;

    protected override AAction Action
    {
        get
        {
            return m_action;
        }
    }
  
    protected override void AAwake()
    {
        m_currentObject.SetActive(false);
    }
    
    private void OnDisable()
    {
        m_action.OnKeyInput -= OnKeyInput;
    }

    private void OnEnable()
    {
        m_ignoreShiftX = false;
        m_action.OnKeyInput += OnKeyInput;

        // Hides the cursor only when running full screen.
        if (Screen.fullScreen)
        {
            Cursor.visible = false;
        }
        
        m_currentObject.SetActive(true);

        loadObjectOffset();
    }

    /// <summary>
    /// Lowercase keys step in the positive direction and uppercase keys in the negative: 0.001
    /// units for x/y/z translation and a/b/d scale, and 0.1 degrees for u/v/w rotation; for example
    /// 'X' moves the object 0.001 along negative world x.
    /// </summary>
    private void OnKeyInput(char _key, KeyCode _keyCode)
    {
        float offsetX = 0.0f;
        float offsetY = 0.0f;
        float offsetZ = 0.0f;
        float rotX = 0.0f;
        float rotY = 0.0f;
        float rotZ = 0.0f;
        float scaleX = 0.0f;
        float scaleY = 0.0f;
        float scaleZ = 0.0f;

        switch (_key)
        {
            case 'x':
                offsetX = 0.001f;
                break;
            case 'X':
                offsetX = -0.001f;
                break;
            case 'y':
                offsetY = 0.001f;
                break;
            case 'Y':
                offsetY = -0.001f;
                break;
            case 'z':
                offsetZ = 0.001f;
                break;
            case 'Z':
                offsetZ = -0.001f;
                break;
            case 'u':
                rotX = 0.1f;
                break;
            case 'U':
                rotX = -0.1f;
                break;
            case 'v':
                rotY = 0.1f;
                break;
            case 'V':
                rotY = -0.1f;
                break;
            case 'w':
                rotZ = 0.1f;
                break;
            case 'W':
                rotZ = -0.1f;
                break;
            case 'a':
                scaleX = 0.001f;
                break;
            case 'A':
                scaleX = -0.001f;
                break;
            case 'b':
                scaleY = 0.001f;
                break;
            case 'B':
                scaleY = -0.001f;
                break;
            case 'd':
                scaleZ = 0.001f;
                break;
            case 'D':
                scaleZ = -0.001f;
                break;
        }

        // The toggle runs after the switch but before the adjustments, so a press that turns the
        // lock on applies nothing; Input.GetKey reads the live keyboard state, not the trigger
        // data.
        if(_keyCode == KeyCode.F8 && Input.GetKey(KeyCode.LeftControl))
        {
            m_ignoreShiftX = !m_ignoreShiftX;
        }

        if (!m_ignoreShiftX)
        {
            if (offsetX != 0 || offsetY != 0 || offsetZ != 0)
            {
                addOffset(offsetX, offsetY, offsetZ);
            }

            if (rotX != 0 || rotY != 0 || rotZ != 0)
            {
                addRotationOffset(rotX, rotY, rotZ);
            }

            if (scaleX != 0 || scaleY != 0 || scaleZ != 0)
            {
                addScaleOffset(scaleX, scaleY, scaleZ);
            }
        }
    }

	/// <summary>
	/// With no file name it reads "&lt;active scene name&gt; Settings.xml" relative to the
	/// process's working directory, e.g. scene Main gives "Main Settings.xml"; a missing file or no
	/// entry matching the object's name leaves the transform unchanged.
	/// </summary>
	public void loadObjectOffset(string _fileName = null)
	{
        string fileName = _fileName;

        if (string.IsNullOrEmpty(_fileName))
        {
            if (m_currentObject != null)
            {
                fileName = SceneManager.GetActiveScene().name + " Settings.xml";
            }
        }
              
        XmlPlayerPrefs items = null;

        XmlSerializer prefSerializer = new XmlSerializer(typeof(XmlPlayerPrefs));
        if (File.Exists(fileName))
        {
            // The XML reader ignores DTDs and has no XmlResolver, so external references in the
            // file are not fetched.
            using (StreamReader reader = new StreamReader(fileName, Encoding.UTF8))
            using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                items = prefSerializer.Deserialize(xmlReader) as XmlPlayerPrefs;
            }
        }            

        if (items != null)
        {
            // Only the first entry whose ObjectName equals the object's name is used.
            var item = items.Objects.FirstOrDefault(o => o.ObjectName == m_currentObject.name);
            
            if (item != null)
            {
                var pos = new Vector3();
                var rotation = new Vector3();
                var scale = new Vector3();

                pos.x = item.Tx;
                pos.y = item.Ty;
                pos.z = item.Tz;

                rotation.x = item.Rx;
                rotation.y = item.Ry;
                rotation.z = item.Rz;

                scale.x = item.Sx;
                scale.y = item.Sy;
                scale.z = item.Sz;
                
                if (m_currentObject != null)
                {
                    m_currentObject.transform.position = pos;
                    // Rotation is restored as Euler angles in degrees, the same form
                    // saveAllOffsets writes.
                    m_currentObject.transform.eulerAngles = rotation;
					m_currentObject.transform.localScale = scale;
                }
                
                Debug.Log($"Loaded XmlPlayerPrefs for ObjectName_{m_currentObject}: Tx,Ty,Tz = {pos.x}; {pos.y}; {pos.z}; \n Rx,Ry,Rz = {rotation.x}; {rotation.y}; {rotation.z}; Sx,Sy,Sz = {scale.x}; {scale.y}; {scale.z}; \n ");
            }
        }
    }

    public void addOffset(float _offsetX, float _offsetY, float _offsetZ)
    {
        // An inactive object is left where it is, but the file is still rewritten with its current
        // transform.
        if (m_currentObject.activeSelf)
        {
            m_currentObject.transform.position += new Vector3(_offsetX, _offsetY, _offsetZ);
        }

        saveAllOffsets();
    }

    public void addRotationOffset(float _offsetX, float _offsetY, float _offsetZ)
    {
        if (m_currentObject.activeSelf)
        {
            // Each rotation turns about the world axis rather than the local one, applied in x, y,
            // z order; key input sets only one of the three per call.
            m_currentObject.transform.Rotate(Vector3.right * _offsetX, Space.World);
            m_currentObject.transform.Rotate(Vector3.up * _offsetY, Space.World);
            m_currentObject.transform.Rotate(Vector3.forward * _offsetZ, Space.World);
        }

        saveAllOffsets();
    }

    public void addScaleOffset(float _scaleX, float _scaleY, float _scaleZ)
    {
        if (m_currentObject.activeSelf)
        {
            m_currentObject.transform.localScale += new Vector3(_scaleX, _scaleY, _scaleZ);
        }

        saveAllOffsets();
    }

    /// <summary>
    /// Writes only m_currentObject, and FileMode.Create replaces any earlier file contents,
    /// including entries for other objects.
    /// </summary>
    public void saveAllOffsets(string _fileName = null)
    {
        var dataObject = new XmlPlayerPrefs();

        dataObject.Objects = new List<SPObject>();

        // Position and Euler angles are world values and scale is local, the same spaces
        // loadObjectOffset assigns back.
        dataObject.Objects.Add(new SPObject { ObjectName = m_currentObject.name, Tx = m_currentObject.transform.position.x, Ty = m_currentObject.transform.position.y, Tz = m_currentObject.transform.position.z, Rx = m_currentObject.transform.eulerAngles.x, Ry = m_currentObject.transform.eulerAngles.y, Rz = m_currentObject.transform.eulerAngles.z, Sx = m_currentObject.transform.localScale.x, Sy=m_currentObject.transform.localScale.y, Sz=m_currentObject.transform.localScale.z });

        var fileName = _fileName;

        if (string.IsNullOrEmpty(_fileName))
        {
            if (m_currentObject != null)
            {
                fileName = SceneManager.GetActiveScene().name + " Settings.xml";
            }
        }

        XmlSerializer prefSerializer = new XmlSerializer(typeof(XmlPlayerPrefs));

        using (FileStream writer = new FileStream(fileName, FileMode.Create))
        {
            prefSerializer.Serialize(writer, dataObject);
        }
    }
    
    /// <summary>
    /// XML layout: a playerprefs root holding an objects array, whose object elements carry the
    /// SPObject properties as child elements.
    /// </summary>
    [XmlRoot("playerprefs")]
    public class XmlPlayerPrefs
    {
        [XmlArray("objects")]
        [XmlArrayItem("object")]
        public List<SPObject> Objects { get; set; }
    }

    /// <summary>
    /// One saved transform: T is world position, R world Euler angles in degrees, and S local
    /// scale.
    /// </summary>
    public class SPObject
    {
        public string ObjectName { get; set; }
        public float Tx { get; set; }
        public float Ty { get; set; }
        public float Tz { get; set; }
        public float Rx { get; set; }
        public float Ry { get; set; }
        public float Rz { get; set; }
        public float Sx { get; set; }
        public float Sy { get; set; }
        public float Sz { get; set; }
    }

    private class ObjectSettingsManagerActionImpl : AAction
    {
        public event KeyInputDelegate OnKeyInput;

        public override IEnumerable<System.Type> SupportedTriggerDataTypes
        {
            get
            {
                var list = new List<System.Type>();
                list.Add(typeof(IRFIDTagChangedTriggerData));
                list.Add(typeof(IKeyInputTriggerData));
                return list;
            }
        }

        /// <summary>
        /// Only key input data is forwarded; RFID tag data is accepted as a trigger type but causes
        /// no action here.
        /// </summary>
        protected override void OnTriggerFired(ITriggerData _source)
        {
            var keyInputTriggerData = _source as IKeyInputTriggerData;
            if (keyInputTriggerData != null && OnKeyInput != null)
            {
                OnKeyInput(keyInputTriggerData.Key, keyInputTriggerData.KeyCode);
            }
        }
    }
}
