/*
 * Switches Unity scenes in response to RFID tag changes and the 'n' key, using a table of
 * tag-to-scene entries set in the inspector or loaded from an XML file. The nested
 * SceneManagerActionImpl receives trigger data and raises OnTagChanged or OnKeyInput, which the
 * component handles only while enabled. A tag loads the first scene whose entry has that tag, and
 * an unknown tag loads "EmptyScene". The 'n' key steps to the next entry in table order, wrapping
 * at the end. The Obsolete attribute is marked as an error, so any code referring to this type
 * fails to compile.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Xml;
using System.Xml.Serialization;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Action;

[System.Obsolete("Do not use in any new projects, use ObjectManagerTriggerAction instead", true)]
public class UnitySceneManagerAction : AMonoBehaviourAction
{
    private delegate void TagChangedDelegate(string _tag);
    private delegate void KeyInputDelegate(char _key, KeyCode _keyCode);

    private SceneManagerActionImpl m_action = new SceneManagerActionImpl();

    [System.Serializable] public class TagScene
    {
        public string m_sceneName;
        public string m_tag;
        public int m_plate;
    }
    public TagScene[] m_sceneByTag;
    public string m_scenesFilename;
    public string m_scenesFilenameEditor;

    protected override AAction Action { get { return m_action; } }

    void OnEnable()
    {
        // Loaded on every enable, so re-enabling picks up edits to the file; a missing file keeps
        // the inspector table.
        if(System.IO.File.Exists(m_scenesFilename))
        {
            LoadScenesDefinitionFromXMLFile(m_scenesFilename);
        }
        m_action.OnTagChanged += OnTagChanged;
        m_action.OnKeyInput += OnKeyInput;
    }

    void OnDisable()
    {
        m_action.OnTagChanged -= OnTagChanged;
        m_action.OnKeyInput -= OnKeyInput;
    }

    void SetActiveScene(TagScene _scene)
    {
        if (_scene == null)
        {
            // A null entry means no scene matched; "EmptyScene" is loaded only if it is not
            // already active.
            if (SceneManager.GetActiveScene().name != "EmptyScene")
            {
                SceneManager.LoadScene("EmptyScene");
            }
            return;
        }

        // Comparing with the active scene means a repeated tag, or a tag for the scene already
        // shown, does not restart that scene.
        if (SceneManager.GetActiveScene().name != _scene.m_sceneName)
        {
            SceneManager.LoadScene(_scene.m_sceneName);
        }
    }

    void OnTagChanged(string _tag)
    {
        TagScene lRequestedScene = null;
        foreach (TagScene lSceneEntry in m_sceneByTag)
        {
            // When several entries share a tag, the first one in the table wins.
            if (lSceneEntry.m_tag == _tag)
            {
                lRequestedScene = lSceneEntry;
                break;
            }
        }
        SetActiveScene(lRequestedScene);
    }

    TagScene GetNext(string _sceneName)
    {
        TagScene lNextScene = null;
        // An empty table gives null, so 'n' then loads "EmptyScene".
        if (m_sceneByTag.Length > 0)
        {
            if (_sceneName == null || _sceneName == "EmptyScene")
            {
                lNextScene = m_sceneByTag[0];
            }
            else
            {
                for (int i = 0; i < m_sceneByTag.Length; i++)
                {
                    if (m_sceneByTag[i].m_sceneName == _sceneName)
                    {
                        // Wraps around: with three entries and the active scene in entry 2, the
                        // next is entry (2+1) % 3 = 0. A scene name not in the table leaves null,
                        // which SetActiveScene turns into "EmptyScene".
                        lNextScene = m_sceneByTag[(i+1) % m_sceneByTag.Length];
                        break;
                    }
                }
            }
        }
        return lNextScene;
    }

    void OnKeyInput(char _key, KeyCode _keyCode)
    {
        if (_key == 'n')
        {
            SetActiveScene(GetNext(SceneManager.GetActiveScene().name));
        }
    }

    void LoadScenesDefinitionFromXMLFile(string _filename)
    {
        XmlDocument xmlDoc = new XmlDocument(); // create an xml document object.
        try
        {
            xmlDoc.Load(_filename);
        }
        catch (System.Xml.XmlException e)
        {
            Debug.LogWarningFormat("Error parsing the configuration file: \n" + _filename);
            Debug.LogWarningFormat("Error description: " + e);
            return;
        }

        try
        {
            List<TagScene> lTagScenes = new List<TagScene>();

            // Expects a root scene element holding scene elements, each with scene, tag and plate
            // children; a missing child gives a null field.
            XmlNodeList lSceneNodes = xmlDoc.SelectNodes("scene/scene");
            foreach (XmlNode node in lSceneNodes)
            {
                string sceneName = node.SelectSingleNode("scene")?.InnerText;
                string tag = node.SelectSingleNode("tag")?.InnerText;
                string plateString = node.SelectSingleNode("plate")?.InnerText;

                // A missing or empty plate stays int.MinValue, while text that fails to parse
                // becomes 0, since TryParse writes 0 on failure.
                int plate = int.MinValue;
                if (!string.IsNullOrEmpty(plateString))
                {
                    int.TryParse(plateString, out plate);
                }

                TagScene lScene = new TagScene
                {
                    m_sceneName = sceneName,
                    m_tag = tag,
                    m_plate = plate,
                };
                lTagScenes.Add(lScene);
            }
            // The table is replaced whole, so a file with no matching nodes leaves an empty table.
            m_sceneByTag = lTagScenes.ToArray();
        }
        catch (System.FormatException e)
        {
            Debug.Log("XML Format Exception: " + e);
        }
        catch (System.OverflowException e)
        {
            Debug.Log("XML Overflow Exception: " + e);
        }
    }

    private class SceneManagerActionImpl : AAction
    {
        public override IEnumerable<System.Type> SupportedTriggerDataTypes
        {
            get
            {
                List<System.Type> lSupportedTriggerData = new List<System.Type>();
                // A new list is built on every read, naming the two trigger interfaces handled in
                // OnTriggerFired.
                lSupportedTriggerData.Add(typeof(IRFIDTagChangedTriggerData));
                lSupportedTriggerData.Add(typeof(IKeyInputTriggerData));
                return lSupportedTriggerData;
            }
        }

        public event TagChangedDelegate OnTagChanged;
        public event KeyInputDelegate OnKeyInput;

        protected override void OnTriggerFired(ITriggerData _source)
        {
            IRFIDTagChangedTriggerData lRFIDTrigger = _source as IRFIDTagChangedTriggerData;
            // Between OnDisable and OnEnable no handler is attached, and the null checks turn such
            // triggers into no-ops.
            if (lRFIDTrigger != null && OnTagChanged != null)
            {
                OnTagChanged(lRFIDTrigger.Tag);
            }

            // Not an else: trigger data implementing both interfaces raises both events, tag
            // first.
            IKeyInputTriggerData lKeyInputTrigger = _source as IKeyInputTriggerData;
            if (lKeyInputTrigger != null && OnKeyInput != null)
            {
                OnKeyInput(lKeyInputTrigger.Key, lKeyInputTrigger.KeyCode);
            }
        }
    }
}
