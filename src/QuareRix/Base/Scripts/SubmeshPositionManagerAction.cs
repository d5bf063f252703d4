/*
 * Lets keyboard keys or trigger events nudge this object's local position, rotation and scale in
 * small steps, and saves the result to an XML file per object. Triggers reach the nested action
 * object, which raises events that the handlers here subscribe to while enabled. Each shift is an
 * offset, m_shiftXPos, applied on top of a baseline transform taken from the loaded prefs. Saving
 * writes the current transform as the new baseline and clears the offset. On start the file is
 * migrated from older locations if needed, then loaded and applied. Instances can be nested, and
 * each file name joins the tags of all enclosing instances.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Linq;
using UnityEngine;
using System;

using QuareRix.Base.Scripts.Common;

namespace QuareRix.Base.Scripts
{
    public class SubmeshPositionManagerAction : AMonoBehaviourAction
    {
        /// <summary>
        /// Receives the triggers for this component, which the Action property hands to the base
        /// class; its events are only subscribed between OnEnable and OnDisable.
        /// </summary>
        private SubmeshPositionManagerActionImpl m_action = new SubmeshPositionManagerActionImpl();
        private delegate void KeyInputDelegate(char _key, KeyCode _keyCode);
        private delegate void ShiftXEventDelegate(ShiftXAction _action, ShiftXType _type, ShiftXAxis _axis, float _value, string _tag);

        /// <summary>
        /// Step sizes per key press: translation in local units (halved in finer mode), rotation in
        /// degrees, scale as an amount added to the scale factor.
        /// </summary>
        private const float k_translationOffset = 0.0005f;
        private const float k_rotationOffset = 0.1f;
        private const float k_scaleOffset = 0.001f;

        /// <summary>
        /// When set, the enclosing scene manager's keyboard shift is switched off while this
        /// component is enabled, so the two do not both react to the same keys.
        /// </summary>
        public bool m_replaceSceneKbShiftX;
        /// <summary>
        /// Tag this instance answers to; shift events carrying another tag are ignored, and it also
        /// names the prefs file.
        /// </summary>
        public string m_shiftXTag;
        /// <summary>
        /// Index into m_possibleTags of the tag that key presses are currently sent to; Ctrl+F8
        /// advances it.
        /// </summary>
        public int m_currentshiftXTagIdx;
        public List<string> m_possibleTags;
        /// <summary>
        /// Shown only while the selected tag is this instance's own tag.
        /// </summary>
        public GameObject m_highlight;
        /// <summary>
        /// Toggled by Ctrl+F7; when true the translation step is 0.00025 instead of 0.0005.
        /// </summary>
        private bool m_finerShiftX;

        /// <summary>
        /// True when no ancestor carries this component; GetComponentInParent on the parent also
        /// searches the parent itself and everything above it.
        /// </summary>
        private bool IsRoot
        {
            get { bool bRet = true; if (this.transform.parent != null && this.transform.parent.gameObject.GetComponentInParent<SubmeshPositionManagerAction>() != null) { bRet = false; } return bRet; }
        }
        /// <summary>
        /// Nearest enclosing instance found on the parent or above it, or null for a root.
        /// </summary>
        private SubmeshPositionManagerAction Parent
        {
            get { SubmeshPositionManagerAction spmaRet = null; if (this.transform.parent != null) { spmaRet = this.transform.parent.gameObject.GetComponentInParent<SubmeshPositionManagerAction>(); } return spmaRet; }
        }
        /// <summary>
        /// Joins the tags of all enclosing instances with dots, outermost first; with parent tag
        /// "A" and own tag "B" the result is "A.B".
        /// </summary>
        private string PlayerPrefsBaseName
        {
            get { string strRet = string.Empty; SubmeshPositionManagerAction spma = this.Parent; if (spma != null) { strRet = spma.PlayerPrefsBaseName + "."; } return strRet + this.m_shiftXTag; }
        }
        /// <summary>
        /// Full path of this instance's prefs file, e.g. "A.B.xml" inside the FileManager's player
        /// prefs directory.
        /// </summary>
        private string PlayerPrefsFileName
        {
            get { string strRet = System.String.Format(k_playerPrefsFileName, this.PlayerPrefsBaseName); return Path.Combine(FileManager.Instance.PlayerPrefsDirectory, strRet); }
        }
        private string FactoryPlayerPrefsFileName
        {
            get { string strRet = System.String.Format(k_factoryPlayerPrefsFileName, this.PlayerPrefsBaseName); return Path.Combine(FileManager.Instance.PlayerPrefsDirectory, strRet); }
        }
        protected override AAction Action
        {
            get { return this.m_action; }
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps one subscription per enable, so
        /// repeated enabling does not apply each trigger twice.
        /// </summary>
        private void OnEnable()
        {
            this.m_action.OnKeyInput += this.OnKeyInput;
            this.m_action.OnShiftXEvent += this.OnShiftXEvent;

            if(this.m_replaceSceneKbShiftX)
            {
                SceneManagerTriggerAction smta = this.GetComponentInParent<SceneManagerTriggerAction>();
                if(smta)
                {
                    smta.m_disableKeyboardShiftX = true;
                }
            }
        }

        /// <summary>
        /// Gives keyboard shifting back to the scene manager before dropping the event handlers.
        /// </summary>
        private void OnDisable()
        {
            if(this.m_replaceSceneKbShiftX)
            {
                SceneManagerTriggerAction smta = this.GetComponentInParent<SceneManagerTriggerAction>();
                if(smta)
                {
                    smta.m_disableKeyboardShiftX = false;
                }
            }

            this.m_action.OnKeyInput -= this.OnKeyInput;
            this.m_action.OnShiftXEvent -= this.OnShiftXEvent;
        }

        /// <summary>
        /// Maps letter keys to single steps, handles Ctrl+F7 and Ctrl+F8, and saves after any step;
        /// the step goes out with the selected tag, so only the instance owning that tag responds
        /// when it is invoked on it.
        /// </summary>
        private void OnKeyInput(char _key, KeyCode _keyCode)
        {
            float fOffset = k_translationOffset;
            if(this.m_finerShiftX)
            {
                fOffset /= 2f;
            }
            // Falls back to this instance's own tag when the list is missing or the index is past
            // its end.
            string strTag = this.m_shiftXTag;
            if(this.m_possibleTags != null && this.m_possibleTags.Count > this.m_currentshiftXTagIdx)
            {
                strTag = this.m_possibleTags[this.m_currentshiftXTagIdx];
            }

            bool bShifted = false;

            // Lowercase adds a step and uppercase subtracts it: x/y/z translate, u/v/w rotate
            // about X/Y/Z, a/b/d scale along X/Y/Z.
            switch(_key)
            {
                case 'x':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Translation, ShiftXAxis.X, fOffset, strTag);
                    bShifted = true;
                    break;
                case 'X':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Translation, ShiftXAxis.X, -fOffset, strTag);
                    bShifted = true;
                    break;
                case 'y':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Translation, ShiftXAxis.Y, fOffset, strTag);
                    bShifted = true;
                    break;
                case 'Y':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Translation, ShiftXAxis.Y, -fOffset, strTag);
                    bShifted = true;
                    break;
                case 'z':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Translation, ShiftXAxis.Z, fOffset, strTag);
                    bShifted = true;
                    break;
                case 'Z':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Translation, ShiftXAxis.Z, -fOffset, strTag);
                    bShifted = true;
                    break;
                case 'u':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Rotation, ShiftXAxis.X, k_rotationOffset, strTag);
                    bShifted = true;
                    break;
                case 'U':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Rotation, ShiftXAxis.X, -k_rotationOffset, strTag);
                    bShifted = true;
                    break;
                case 'v':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Rotation, ShiftXAxis.Y, k_rotationOffset, strTag);
                    bShifted = true;
                    break;
                case 'V':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Rotation, ShiftXAxis.Y, -k_rotationOffset, strTag);
                    bShifted = true;
                    break;
                case 'w':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Rotation, ShiftXAxis.Z, k_rotationOffset, strTag);
                    bShifted = true;
                    break;
                case 'W':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Rotation, ShiftXAxis.Z, -k_rotationOffset, strTag);
                    bShifted = true;
                    break;
                case 'a':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Scale, ShiftXAxis.X, k_scaleOffset, strTag);
                    bShifted = true;
                    break;
                case 'A':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Scale, ShiftXAxis.X, -k_scaleOffset, strTag);
                    bShifted = true;
                    break;
                case 'b':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Scale, ShiftXAxis.Y, k_scaleOffset, strTag);
                    bShifted = true;
                    break;
                case 'B':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Scale, ShiftXAxis.Y, -k_scaleOffset, strTag);
                    bShifted = true;
                    break;
                case 'd':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Scale, ShiftXAxis.Z, k_scaleOffset, strTag);
                    bShifted = true;
                    break;
                case 'D':
                    this.OnShiftXEvent(ShiftXAction.Absolute, ShiftXType.Scale, ShiftXAxis.Z, -k_scaleOffset, strTag);
                    bShifted = true;
                    break;
                default:
                    break;
            }

            switch(_keyCode)
            {
                case KeyCode.F7:
                    // Finer mode is only toggled on the instance whose tag is currently selected.
                    if(Input.GetKey(KeyCode.LeftControl) && this.m_possibleTags.Count > this.m_currentshiftXTagIdx && this.m_shiftXTag == this.m_possibleTags[this.m_currentshiftXTagIdx])
                    {
                        this.m_finerShiftX = !this.m_finerShiftX;
                    }
                    break;
                case KeyCode.F8:
                    // Ctrl+F8 cycles the selected tag; with three tags, index 2 wraps to (2 + 1) %
                    // 3 = 0.
                    if(Input.GetKey(KeyCode.LeftControl) && this.m_possibleTags.Count > 0)
                    {
                        this.m_currentshiftXTagIdx = (this.m_currentshiftXTagIdx + 1) % this.m_possibleTags.Count;

                        SceneManagerTriggerAction smta = this.GetComponentInParent<SceneManagerTriggerAction>();
                        if(smta)
                        {
                            // An empty tag selects no submesh, so the scene manager gets keyboard
                            // shifting back; any other tag takes it away.
                            if(string.IsNullOrEmpty(this.m_possibleTags[this.m_currentshiftXTagIdx]))
                            {
                                smta.m_disableKeyboardShiftX = false;
                            }
                            else
                            {
                                smta.m_disableKeyboardShiftX = true;
                            }
                        }

                        if(this.m_highlight != null)
                        {
                            // The highlight follows the selection: its renderers and object are
                            // enabled for the selected instance and disabled for all others.
                            if(this.m_shiftXTag == this.m_possibleTags[this.m_currentshiftXTagIdx])
                            {
                                MeshRenderer[] mrs = this.m_highlight.GetComponents<MeshRenderer>();
                                foreach(MeshRenderer mr in mrs)
                                {
                                    mr.enabled = true;
                                }
                                this.m_highlight.SetActive(true);
                            }
                            else
                            {
                                this.m_highlight.SetActive(false);
                                MeshRenderer[] mrs = this.m_highlight.GetComponents<MeshRenderer>();
                                foreach(MeshRenderer mr in mrs)
                                {
                                    mr.enabled = false;
                                }
                            }
                        }
                    }
                    break;
                default:
                    break;
            }

            // Each step is stored at once, so the file always holds the latest transform and the
            // offset is cleared again.
            if(bShifted)
            {
                this.OnShiftXEvent(ShiftXAction.Store, ShiftXType.None, ShiftXAxis.None, 0, strTag);
            }
        }

        /// <summary>
        /// Applies one shift command: the baseline sp comes from the loaded prefs (or the current
        /// transform if none), m_shiftXPos holds the offset, and the transform is rebuilt as
        /// baseline plus offset.
        /// </summary>
        private void OnShiftXEvent(ShiftXAction _action, ShiftXType _type, ShiftXAxis _axis, float _value, string _tag)
        {
            // Reacts when the tag equals this instance's tag, or when a root instance gets an
            // empty tag; because && binds tighter than ||, a tag match alone is enough for nested
            // instances too.
            if (IsRoot && string.IsNullOrEmpty(_tag) || (_tag == this.m_shiftXTag))
            {
                if (gameObject != null)
                {
                    // Starts a zero offset the first time, or when the object has been renamed
                    // since the offset was made.
                    if (this.m_shiftXPos == null || this.m_shiftXPos.ObjectName != gameObject.name)
                    {
                        this.m_shiftXPos = new SPObject
                        {
                            ObjectName = gameObject.name,
                        };
                    }
                    SPObject sp = null;
                    if (this.m_playerPrefs != null)
                    {
                        sp = this.m_playerPrefs.Objects.FirstOrDefault(o => o.ObjectName == gameObject.name);
                    }
                    // Without a saved entry the current transform becomes the baseline and is
                    // added to the in-memory prefs, so later shifts in this session build on the
                    // same baseline.
                    if (sp == null)
                    {
                        sp = new SPObject()
                        {
                            ObjectName = gameObject.name,
                            Tx = gameObject.transform.localPosition.x,
                            Ty = gameObject.transform.localPosition.y,
                            Tz = gameObject.transform.localPosition.z,
                            Rx = gameObject.transform.localEulerAngles.x,
                            Ry = gameObject.transform.localEulerAngles.y,
                            Rz = gameObject.transform.localEulerAngles.z,
                            Sx = gameObject.transform.localScale.x,
                            Sy = gameObject.transform.localScale.y,
                            Sz = gameObject.transform.localScale.z,
                        };
                        if (this.m_playerPrefs == null)
                        {
                            this.m_playerPrefs = new XmlPlayerPrefs();
                            this.m_playerPrefs.Objects = new List<SPObject>();
                        }
                        this.m_playerPrefs.Objects.Add(sp);
                    }
                    // Only Reset, Relative and Absolute rewrite the transform; Store and
                    // FactoryReset leave it as they set it.
                    bool apply = false;
                    switch (_action)
                    {
                        // Writes the current transform as the new baseline and zeroes the offset,
                        // so the next shift starts from the saved pose.
                        case ShiftXAction.Store:
                            saveAllOffsets();
                            this.m_shiftXPos = new SPObject
                            {
                                ObjectName = gameObject.name,
                            };
                            break;
                        // Zeroes the offset and reapplies, putting the object back at its
                        // baseline.
                        case ShiftXAction.Reset:
                            this.m_shiftXPos = new SPObject
                            {
                                ObjectName = gameObject.name,
                            };
                            apply = true;
                            break;
                        // Sets identity position, rotation and unit scale without saving; the next
                        // Store persists it.
                        case ShiftXAction.FactoryReset:
                            gameObject.transform.localPosition = Vector3.zero;
                            gameObject.transform.localRotation = Quaternion.identity;
                            gameObject.transform.localScale = new Vector3(1, 1, 1);
                            this.m_shiftXPos = new SPObject
                            {
                                ObjectName = gameObject.name,
                            };
                            break;
                        // Relative sets the offset on the chosen axis to the value itself,
                        // replacing any earlier offset on that axis.
                        case ShiftXAction.Relative:
                            apply = true;
                            switch (_type)
                            {
                                case ShiftXType.Translation:
                                    this.m_shiftXPos.Tx = (_axis == ShiftXAxis.X) ? _value : this.m_shiftXPos.Tx;
                                    this.m_shiftXPos.Ty = (_axis == ShiftXAxis.Y) ? _value : this.m_shiftXPos.Ty;
                                    this.m_shiftXPos.Tz = (_axis == ShiftXAxis.Z) ? _value : this.m_shiftXPos.Tz;
                                    break;
                                case ShiftXType.Rotation:
                                    this.m_shiftXPos.Rx = (_axis == ShiftXAxis.X) ? _value : this.m_shiftXPos.Rx;
                                    this.m_shiftXPos.Ry = (_axis == ShiftXAxis.Y) ? _value : this.m_shiftXPos.Ry;
                                    this.m_shiftXPos.Rz = (_axis == ShiftXAxis.Z) ? _value : this.m_shiftXPos.Rz;
                                    break;
                                case ShiftXType.Scale:
                                    this.m_shiftXPos.Sx = (_axis == ShiftXAxis.X) ? _value : this.m_shiftXPos.Sx;
                                    this.m_shiftXPos.Sy = (_axis == ShiftXAxis.Y) ? _value : this.m_shiftXPos.Sy;
                                    this.m_shiftXPos.Sz = (_axis == ShiftXAxis.Z) ? _value : this.m_shiftXPos.Sz;
                                    break;
                            }
                            break;
                        // Absolute adds the value to the offset; two 'x' presses give Tx = 0.0005
                        // + 0.0005 = 0.001.
                        case ShiftXAction.Absolute:
                            apply = true;
                            switch (_type)
                            {
                                case ShiftXType.Translation:
                                    this.m_shiftXPos.Tx = (_axis == ShiftXAxis.X) ? _value + this.m_shiftXPos.Tx : this.m_shiftXPos.Tx;
                                    this.m_shiftXPos.Ty = (_axis == ShiftXAxis.Y) ? _value + this.m_shiftXPos.Ty : this.m_shiftXPos.Ty;
                                    this.m_shiftXPos.Tz = (_axis == ShiftXAxis.Z) ? _value + this.m_shiftXPos.Tz : this.m_shiftXPos.Tz;
                                    break;
                                case ShiftXType.Rotation:
                                    this.m_shiftXPos.Rx = (_axis == ShiftXAxis.X) ? _value + this.m_shiftXPos.Rx : this.m_shiftXPos.Rx;
                                    this.m_shiftXPos.Ry = (_axis == ShiftXAxis.Y) ? _value + this.m_shiftXPos.Ry : this.m_shiftXPos.Ry;
                                    this.m_shiftXPos.Rz = (_axis == ShiftXAxis.Z) ? _value + this.m_shiftXPos.Rz : this.m_shiftXPos.Rz;
                                    break;
                                case ShiftXType.Scale:
                                    this.m_shiftXPos.Sx = (_axis == ShiftXAxis.X) ? _value + this.m_shiftXPos.Sx : this.m_shiftXPos.Sx;
                                    this.m_shiftXPos.Sy = (_axis == ShiftXAxis.Y) ? _value + this.m_shiftXPos.Sy : this.m_shiftXPos.Sy;
                                    this.m_shiftXPos.Sz = (_axis == ShiftXAxis.Z) ? _value + this.m_shiftXPos.Sz : this.m_shiftXPos.Sz;
                                    break;
                            }
                            break;
                    }

                    if (apply)
                    {
                        // Resets to the baseline position, then Translate moves along the object's
                        // own axes, so the offset follows the baseline rotation it had at that
                        // moment.
                        gameObject.transform.localPosition = new Vector3(sp.Tx, sp.Ty, sp.Tz);
                        gameObject.transform.Translate(new Vector3(this.m_shiftXPos.Tx, this.m_shiftXPos.Ty, this.m_shiftXPos.Tz));
                        // Rotations go X, then Y, then Z about local axes; changing this order
                        // gives a different final orientation.
                        gameObject.transform.localEulerAngles = new Vector3(sp.Rx, sp.Ry, sp.Rz);
                        gameObject.transform.Rotate(Vector3.right * this.m_shiftXPos.Rx, Space.Self);
                        gameObject.transform.Rotate(Vector3.up * this.m_shiftXPos.Ry, Space.Self);
                        gameObject.transform.Rotate(Vector3.forward * this.m_shiftXPos.Rz, Space.Self);
                        // Scale offsets are added, not multiplied: baseline 1 with Sx 0.003 gives
                        // 1.003.
                        gameObject.transform.localScale = new Vector3(sp.Sx + this.m_shiftXPos.Sx, sp.Sy + this.m_shiftXPos.Sy, sp.Sz + this.m_shiftXPos.Sz);
                    }
                }
            }
        }

        /// <summary>
        /// Coroutine that migrates and loads this instance's prefs, then applies them; it yields
        /// only when stored values must be applied as world coordinates.
        /// </summary>
        IEnumerator Start()
        {
            bool loadedBrileTroPrefs = false;
            SubmeshPositionManagerAction spma = this.Parent;
            // Relative path, so this file is looked for in the working directory; once copied into
            // the prefs directory it is deleted.
            string brileTroPlayerPrefsFilename = String.Format("PlayerPrefs_{0}.xml", this.m_shiftXTag);
            if (File.Exists(brileTroPlayerPrefsFilename))
            {
                File.Copy(brileTroPlayerPrefsFilename, PlayerPrefsFileName);
                File.Delete(brileTroPlayerPrefsFilename);
                loadedBrileTroPrefs = true;
            }
            // The legacy PlayerPrefs.xml was split into "<object name>.xml" files.
            string migratedPlayerPrefsFilename = Path.Combine(FileManager.Instance.PlayerPrefsDirectory, String.Format(k_playerPrefsFileName, this.gameObject.name));
            // Older per-object files named after the GameObject are renamed to the tag-based name,
            // but never over an existing file.
            if (!File.Exists(PlayerPrefsFileName) && File.Exists(migratedPlayerPrefsFilename))
            {
                File.Move(migratedPlayerPrefsFilename, PlayerPrefsFileName);
            }
            // If no file exists m_playerPrefs stays null and the first shift builds the baseline
            // from the current transform.
            XmlSerializer s = new XmlSerializer(typeof(XmlPlayerPrefs));
            if (File.Exists(this.PlayerPrefsFileName))
            {
                using (StreamReader sr = new StreamReader(this.PlayerPrefsFileName, Encoding.UTF8))
                {
                    this.m_playerPrefs = s.Deserialize(sr) as XmlPlayerPrefs;
                }
            }

            // A migrated file whose values count as world coordinates waits one fixed update,
            // applies them globally, then saves them again as local values.
            bool lLateLoadAndApplyGlobalTransform = loadedBrileTroPrefs && m_upgradeFromLacesPositionManager;
            if (lLateLoadAndApplyGlobalTransform)
            {
                yield return new WaitForFixedUpdate();
            }
            loadObjectOffset(this.gameObject, lLateLoadAndApplyGlobalTransform);
            if(lLateLoadAndApplyGlobalTransform)
            {
                saveAllOffsets();
            }
        }

        /// <summary>
        /// Finds the entry for the object's name and applies it as local values, or as world
        /// position and rotation when asked; nothing changes if prefs or the entry are missing.
        /// </summary>
        private void loadObjectOffset(GameObject _object, bool _applyGlobalTransform = false)
        {
            if (this.m_playerPrefs != null)
            {
                SPObject sp = this.m_playerPrefs.Objects.FirstOrDefault(o => o.ObjectName == _object.name);
                if (sp != null)
                {
                    Vector3 v3Pos = new Vector3();
                    Vector3 v3Rot = new Vector3();
                    Vector3 v3Sca = new Vector3(1, 1, 1);

                    v3Pos.x = sp.Tx;
                    v3Pos.y = sp.Ty;
                    v3Pos.z = sp.Tz;
                    v3Rot.x = sp.Rx;
                    v3Rot.y = sp.Ry;
                    v3Rot.z = sp.Rz;
                    // An all-zero scale means none was saved, since SPObject defaults to zero, so
                    // unit scale is kept instead of collapsing the object.
                    if(sp.Sx != 0 || sp.Sy != 0 || sp.Sz != 0  )
                    {
                        v3Sca.x = sp.Sx;
                        v3Sca.y = sp.Sy;
                        v3Sca.z = sp.Sz;
                    }

                    // Only this component's own GameObject is moved; for any other object the
                    // values are just logged.
                    if (this.gameObject == _object)
                    {
                        if (!_applyGlobalTransform)
                        {
                            this.gameObject.transform.localPosition = v3Pos;
                            this.gameObject.transform.localEulerAngles = v3Rot;
                            this.gameObject.transform.localScale = v3Sca;                            
                        }
                        else
                        {
                            this.gameObject.transform.position = v3Pos;
                            this.gameObject.transform.eulerAngles = v3Rot;
                            this.gameObject.transform.localScale = v3Sca;
                        }
                    }

                    Debug.Log(String.Format("Loaded XmlPlayerPrefs for ObjectName_{0}: Tx,Ty,Tz= {1}; {2}; {3}; \n Rx,Ry,Rz= {4}; {5}; {6}; \n Sx,Sy,Sz= {7}; {8}; {9};", _object, v3Pos.x, v3Pos.y, v3Pos.z, v3Rot.x, v3Rot.y, v3Rot.z, v3Sca.x, v3Sca.y, v3Sca.z));
                }
            }
        }

        /// <summary>
        /// Replaces the file with a single entry holding the current local transform and makes that
        /// entry the in-memory prefs, so it becomes the baseline for later shifts.
        /// </summary>
        private void saveAllOffsets()
        {
                XmlPlayerPrefs pp = new XmlPlayerPrefs();
                pp.Objects = new List<SPObject>();
                pp.Objects.Add(new SPObject
                {
                    ObjectName = this.gameObject.name,
                    Tx = this.gameObject.transform.localPosition.x,
                    Ty = this.gameObject.transform.localPosition.y,
                    Tz = this.gameObject.transform.localPosition.z,
                    Rx = this.gameObject.transform.localEulerAngles.x,
                    Ry = this.gameObject.transform.localEulerAngles.y,
                    Rz = this.gameObject.transform.localEulerAngles.z,
                    Sx = this.gameObject.transform.localScale.x,
                    Sy = this.gameObject.transform.localScale.y,
                    Sz = this.gameObject.transform.localScale.z,
                });
                XmlSerializer s = new XmlSerializer(typeof(XmlPlayerPrefs));
                using (StreamWriter sw = new StreamWriter(this.PlayerPrefsFileName, false, Encoding.UTF8))
                {
                    s.Serialize(sw, pp);
                }
                this.m_playerPrefs = pp;
        }

        /// <summary>
        /// XML layout of a prefs file: a playerprefs root with an objects list of object elements.
        /// </summary>
        [XmlRoot(ElementName = "playerprefs")]
        public class XmlPlayerPrefs
        {
            [XmlArray(ElementName = "objects"), XmlArrayItem("object")]
            public List<SPObject> Objects { get; set; }
        }
        /// <summary>
        /// One transform record keyed by GameObject name; used both as a saved baseline and as the
        /// offset added to it.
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
            /// <summary>
            /// All fields start at zero, including scale, so a new instance works as a zero offset.
            /// </summary>
            public SPObject()
            {
                this.Tx = this.Ty = this.Tz = this.Rx = this.Ry = this.Rz = 0;
                this.Sx = this.Sy = this.Sz = 0;
            }
        }

        /// <summary>
        /// Trigger adapter: accepts key input and shift event data and turns each into the matching
        /// event.
        /// </summary>
        private class SubmeshPositionManagerActionImpl : AAction
        {
            public event KeyInputDelegate OnKeyInput;
            public event ShiftXEventDelegate OnShiftXEvent;

            public override IEnumerable<Type> SupportedTriggerDataTypes
            {
                get
                {
                    List<Type> types = new List<Type>();
                    types.Add(typeof(IKeyInputTriggerData));
                    types.Add(typeof(IShiftXEventTriggerData));
                    return types;
                }
            }

            /// <summary>
            /// A source implementing both interfaces raises both events, key input first; events
            /// with no subscriber are skipped.
            /// </summary>
            protected override void OnTriggerFired(ITriggerData _source)
            {
                IKeyInputTriggerData keyInput = _source as IKeyInputTriggerData;
                if(keyInput != null && this.OnKeyInput != null)
                {
                    this.OnKeyInput(keyInput.Key, keyInput.KeyCode);
                }

                IShiftXEventTriggerData shiftX = _source as IShiftXEventTriggerData;
                if(shiftX != null && this.OnShiftXEvent != null)
                {
                    this.OnShiftXEvent(shiftX.Action, shiftX.Type, shiftX.Axis, shiftX.Value, shiftX.Tag);
                }
            }
        }

        private const string k_playerPrefsFileName = "{0}.xml";
        /// <summary>
        /// Loaded or last saved prefs for this instance; null until a file is read or a shift
        /// creates one.
        /// </summary>
        private XmlPlayerPrefs m_playerPrefs;
        private const string k_factoryPlayerPrefsFileName = "{0}.factory.xml";
        /// <summary>
        /// Offset currently added to the baseline; zeroed by Store, Reset and FactoryReset.
        /// </summary>
        private SPObject m_shiftXPos;

        /// <summary>
        /// Marks a migrated working-directory file as holding world coordinates, as Start uses it.
        /// </summary>
        public bool m_upgradeFromLacesPositionManager;
    }
}
