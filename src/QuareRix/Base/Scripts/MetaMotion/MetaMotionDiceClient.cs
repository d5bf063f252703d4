/*
 * Turns the dice's orientation into two kinds of events: which child face mesh points up, and
 * which angular sector the die is turned to around the vertical axis. AUpdate checks the face
 * first; a new face resets the reference heading, so area indices are measured from the heading at
 * the moment that face came up or keypad Enter was pressed. Changes are reported only when the
 * value differs from the stored one, through a private ATrigger exposed by the Trigger property,
 * carrying either the face name or the area index.
 */
using QuareRix.Base.Scripts.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuareRix.Base.Scripts.MetaMotion
{
    public class MetaMotionDiceClient : AMetaMotionClient
    {
        public GameObject m_dice;

        private MetaMotionDiceClientTriggerImpl m_internalTrigger = new MetaMotionDiceClientTriggerImpl();
        protected override ATrigger Trigger
        {
            get { return m_internalTrigger; }
        }

        public string m_currentUpFaceName;

        public int m_areasNumber = 6;

        /// <summary>
        /// Reference heading: the die's right axis projected onto the horizontal plane; area angles
        /// are measured from it around up.
        /// </summary>
        private Vector3 m_initialVector;
        /// <summary>
        /// Degrees per area, set in AStart; 6 areas give 60.
        /// </summary>
        private float m_areaStep;

        public int m_currentAreaIndex = 0;

        public override void AStart()
        {
            m_currentAreaIndex = 0;
            // The count is used as both divisor and modulus, so zero or negative values are
            // rejected.
            if (m_areasNumber <= 0)
            {
                Debug.LogErrorFormat("Areas number must be a positive number, current value : {0}", m_areasNumber);
                Application.Quit();
            }

            m_areaStep = 360f / m_areasNumber;
        }

        public override void AUpdate()
        {
            // Runs before GetAreaIndex so that a face change, which resets m_initialVector, yields
            // area 0 in the same frame.
            GetUpFace();

            // Keypad Enter re-zeroes the heading without a face change.
            if (Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                m_initialVector = Vector3.ProjectOnPlane(m_dice.transform.rotation * Vector3.right, Vector3.up);
            }

            GetAreaIndex();
        }

        private void GetUpFace()
        {
            // Includes inactive children, so hidden face meshes are still tested.
            var lMeshFilters = m_dice.transform.GetComponentsInChildren<MeshFilter>(true);

            string lMeshName = "";

            float lDot = 0;

            bool lFound = false;
            foreach (var mesh in lMeshFilters)
            {
                // Takes each mesh's first vertex normal as the face normal and rotates it only by
                // the die's rotation, so each face mesh is treated as flat and any child transform
                // rotation is ignored.
                var normal = mesh.mesh.normals[0];
                lMeshName = mesh.gameObject.name;
                lDot = Vector3.Dot(m_dice.transform.rotation * normal, Vector3.up);

                // A dot of at least 0.95 means within about 18 degrees of straight up; the first
                // mesh that qualifies wins, and if none does the current face is kept.
                if (0.95f <= lDot && lDot <= 1)
                {
                    lFound = true;
                    break;
                }
            }

            // lMeshName holds the last mesh examined even when no match was found, so lFound must
            // gate the change.
            if (lFound && lMeshName != m_currentUpFaceName)
            {
                m_currentUpFaceName = lMeshName;
                m_initialVector = Vector3.ProjectOnPlane(m_dice.transform.rotation * Vector3.right, Vector3.up);
                m_internalTrigger.TriggerUpFaceChanged(m_currentUpFaceName);
            }
        }

        private void GetAreaIndex()
        {
            // SignedAngle lies in [-180, 180], so the floored quotient is never below minus the
            // area count, and adding it once keeps the modulus non-negative: with 6 areas, -70
            // degrees gives floor(-1.17) = -2 and (−2 + 6) % 6 = 4, while 130 degrees gives 2.
            var lAreaIndex = (Mathf.FloorToInt(Vector3.SignedAngle(m_initialVector, Vector3.ProjectOnPlane(m_dice.transform.rotation * Vector3.right, Vector3.up), Vector3.up) / m_areaStep)
                + m_areasNumber) % m_areasNumber;
            if (lAreaIndex != m_currentAreaIndex)
            {
                m_currentAreaIndex = lAreaIndex;
                m_internalTrigger.TriggerAreaIndexChanged(m_currentAreaIndex);
            }
        }

        public override void AOnEnable()
        {
        }

        public override void AOnDisable()
        {
        }

        /// <summary>
        /// Declares both data types it can fire so that actions can match on them.
        /// </summary>
        private class MetaMotionDiceClientTriggerImpl : ATrigger
        {
            public override IEnumerable<Type> EmittedTriggerDataTypes
            {
                get
                {
                    var lTypes = new List<Type>();
                    lTypes.Add(typeof(IDiceUpFaceChangedTriggerData));
                    lTypes.Add(typeof(IDiceAreaChangedTriggerData));
                    return lTypes;
                }
            }

            public void TriggerUpFaceChanged(string _upFaceName)
            {
                FireTrigger(new DiceUpFaceChangedTriggerData(_upFaceName));
            }

            public void TriggerAreaIndexChanged(int _areaIndex)
            {
                FireTrigger(new DiceAreaChangedTriggerData(_areaIndex));
            }

            public class DiceUpFaceChangedTriggerData : ATriggerData, IDiceUpFaceChangedTriggerData
            {
                public DiceUpFaceChangedTriggerData (string _upFaceName)
                {
                    UpFaceName = _upFaceName;
                }

                public string UpFaceName { get; private set; }
            }

            public class DiceAreaChangedTriggerData : ATriggerData, IDiceAreaChangedTriggerData
            {
                public DiceAreaChangedTriggerData(int _areaIndex)
                {
                    AreaIndex = _areaIndex;
                }

                public int AreaIndex { get; private set; }
            }
        }
    }
}
