/*
 * Turns keyboard input into trigger events each frame and can quit the application on Esc or
 * Alt+F3. Update forwards every typed character, then at most one recognised special key, to a
 * private trigger. That trigger's events carry either the character or the key code, and it is
 * exposed to the base class through Trigger. Start reads two environment variables once to decide
 * whether the two quit shortcuts stay active, and Update checks those flags on every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QuareRix.Base.Scripts.Common;

namespace QuareRix.Base.Scripts
{
    public class KeyInputTrigger : AMonoBehaviourTrigger
    {
        private KeyInputTriggerImpl m_keyInputTrigger = new KeyInputTriggerImpl();
        /// <summary>
        /// Both quit shortcuts stay enabled unless Start finds the matching environment variable
        /// holding a nonzero integer.
        /// </summary>
        private bool m_altF3QuitEnabled = true;
        private bool m_escQuitEnabled = true;

        ///////////////////////////////////////////////////////////////////////
        protected override ATrigger Trigger => m_keyInputTrigger;

        ///////////////////////////////////////////////////////////////////////

        void OnEnable()
        {
        }

        void OnDisable()
        {
        }

        // Use this for initialization
        void Start()
        {
            string lAltF3QuitsString = Environment.GetEnvironmentVariable("DISABLE_ALT_F3_QUIT");
            string lEscQuitsString = Environment.GetEnvironmentVariable("DISABLE_ESC_QUIT");

            int lInt;
            // A missing or non-numeric value fails TryParse and keeps the default true, "0" keeps
            // the shortcut enabled, and any other integer such as "1" disables it.
            if (int.TryParse(lAltF3QuitsString, out lInt))
            {
                m_altF3QuitEnabled = lInt == 0;
            }

            if (int.TryParse(lEscQuitsString, out lInt))
            {
                m_escQuitEnabled = lInt == 0;
            }

            Debug.LogFormat("AltF3QuitEnabled: {0} - lAltF3QuitsString={1}", m_altF3QuitEnabled, lAltF3QuitsString);
            Debug.LogFormat("EscQuitEnabled: {0} - lEscQuitsString={1}", m_escQuitEnabled, lEscQuitsString);
        }

        /// <summary>
        /// Logs the reason first, then asks Unity to quit; callers return right after, so no
        /// further keys are handled that frame.
        /// </summary>
        private void ExitApplication(string _message)
        {
            Debug.Log(_message);
            Application.Quit();
        }

        // Update is called once per frame
        void Update()
        {
            string lInputString = Input.inputString;

            // Typed characters are forwarded before any special key, one trigger per character, so
            // typing "ab" in one frame fires 'a' then 'b'.
            for (int lIndex = 0; lIndex < lInputString.Length; ++lIndex)
            {
                char lChar = lInputString[lIndex];

                m_keyInputTrigger.TriggerInput(lChar);
            }

            // The else-if chain handles at most one special key per frame, and the earliest branch
            // wins. If Esc and F1 go down in the same frame, only Esc is looked at. When Esc
            // quitting is disabled, Esc is not forwarded and F1 is dropped too.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (m_escQuitEnabled) { ExitApplication("Quit from Esc key"); return; }
            }
            else
            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.PageDown);
            }
            else
            if (Input.GetKeyDown(KeyCode.PageUp))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.PageUp);
            }
            else
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.LeftArrow);
            }
            else
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.RightArrow);
            }
            else
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.UpArrow);
            }
            else
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.DownArrow);
            }
            else
            if (Input.GetKeyDown(KeyCode.Plus))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.Plus);
            }
            else
            if (Input.GetKeyDown(KeyCode.Minus))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.Minus);
            }
            else
            if (Input.GetKeyDown(KeyCode.F1))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.F1);
            }
            else
            if (Input.GetKeyDown(KeyCode.F2))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.F2);
            }
            else
            if (Input.GetKeyDown(KeyCode.F3))
            {
                // F3 is forwarded before the Alt check, so listeners still receive it on the frame
                // that Alt+F3 quits.
                m_keyInputTrigger.TriggerInput(KeyCode.F3);
                if (m_altF3QuitEnabled && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
                { ExitApplication("Quit from Alt-F3"); return; }
            }
            else
            if (Input.GetKeyDown(KeyCode.F4))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.F4);
            }
            else
            if (Input.GetKeyDown(KeyCode.F5))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.F5);
            }
            else
            if (Input.GetKeyDown(KeyCode.F6))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.F6);
            }
            else
            if (Input.GetKeyDown(KeyCode.F7))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.F7);
            }
            else
            if (Input.GetKeyDown(KeyCode.F8))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.F8);
            }
            else
            if (Input.GetKeyDown(KeyCode.LeftControl))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.LeftControl);
            }
            else
            if (Input.GetKeyDown(KeyCode.LeftAlt))
            {
                m_keyInputTrigger.TriggerInput(KeyCode.LeftAlt);
            }
        }


        ///////////////////////////////////////////////////////////////////////
        private class KeyInputTriggerImpl : ATrigger
        {
            /// <summary>
            /// Event payload carrying either a character or a key code; the unused field holds '\0'
            /// or KeyCode.None, which is how the two kinds can be told apart.
            /// </summary>
            public class KeyInputTriggerData : ATriggerData, IKeyInputTriggerData
            {
                public KeyInputTriggerData(char _key)
                {
                    Key = _key;
                    KeyCode = KeyCode.None;
                }

                public KeyInputTriggerData(KeyCode _key)
                {
                    Key = '\0';
                    KeyCode = _key;
                }

                public char Key { get; private set; }
                public KeyCode KeyCode { get; private set; }
            }

            /// <summary>
            /// Advertises the single interface type that this trigger's payloads implement.
            /// </summary>
            public override IEnumerable<Type> EmittedTriggerDataTypes
            {
                get
                {
                    yield return typeof(IKeyInputTriggerData);
                }
            }

            /// <summary>
            /// Wraps the input in a new payload and hands it to the base trigger's FireTrigger.
            /// </summary>
            public void TriggerInput(char _key)
            {
                FireTrigger(new KeyInputTriggerData(_key));
            }

            public void TriggerInput(KeyCode _key)
            {
                FireTrigger(new KeyInputTriggerData(_key));
            }
        }
    }
}
