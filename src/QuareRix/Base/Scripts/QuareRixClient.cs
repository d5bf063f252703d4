/*
 * Drives a Unity camera from pose messages read over a TCP connection. Each frame, Update takes
 * the next XML message and parses a trackable number, modelview and projection matrices, a
 * licensing value and a requested window size. It then applies the projection and a shifted pose
 * to the camera on this GameObject. A change of trackable number fires the internal plate-changed
 * trigger, which the base class pairs with a private action exposing an object-changed event.
 * AAwake must run before Start, which assumes the connection exists. A licensing failure sets a
 * flag read by OnRenderImage, and a window size that never matches can make the app relaunch
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Triggers;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace QuareRix.Base.Scripts
{
    public class QuareRixClient : AMonoBehaviourTriggerAction
    {
        /// <summary>
        /// Fired from Update when the trackable number differs from the last one seen, and returned
        /// by the Trigger override so the base class can route it.
        /// </summary>
        private PlateChangedTrigger m_internalTrigger = new PlateChangedTrigger();
        /// <summary>
        /// Returned by the Action override; it handles object-changed trigger data.
        /// </summary>
        private QuareRixClientActionImpl m_action = new QuareRixClientActionImpl();

        /// <summary>
        /// Host and port are copied into the TCP connection in AAwake, so later changes to these
        /// fields do not reach it.
        /// </summary>
        public int m_connectionPort = 1717;
        public string m_connectionHost = "127.0.0.1";
        public string m_editorModeConnectionHost;

        private TCPConnection m_TCP;
        private XmlDocument m_xmlData;
        private Matrix4x4 m_projectionMatrix;
        private Matrix4x4 m_modelviewMatrix;
        private Matrix4x4 m_modelviewMatrixForUnity;
        /// <summary>
        /// Separators for the numbers inside a matrix data element; with RemoveEmptyEntries, runs
        /// of separators yield no empty entries.
        /// </summary>
        private char[] m_delimiters = { '\r', '\n', ' ' };
        private int m_plateNumber = -1;
        /// <summary>
        /// -1 means no trackable number has arrived yet, so the first parsed number, even 0, counts
        /// as a change and fires the trigger.
        /// </summary>
        private int m_lastKnownPlate = -1;

        /// <summary>
        /// Calibration shifts used in Update: position and rotation shift act on the parent of the
        /// computed pose, while local rotation and distance shift act in the pose's own frame.
        /// </summary>
        public Vector3 m_positionShift = Vector3.zero;
        public Vector3 m_rotationShift = Vector3.zero;
        public Vector3 m_localRotationShift = Vector3.zero;
        public float m_distanceShift = 0.0f;

        /// <summary>
        /// Set by DisplayLicenseErrorMessage and never cleared in this class; while it is true,
        /// OnRenderImage draws m_expiredTexture instead of the camera image.
        /// </summary>
        private bool m_blackScreen = false;
        public Texture2D m_expiredTexture = null;

        protected override ATrigger Trigger => m_internalTrigger;
        protected override AAction Action => m_action;

        /// <summary>
        /// Start seeds these with the current screen size, and windowWidth or windowHeight elements
        /// in a message override them before the one-time SetResolution call.
        /// </summary>
        private int m_requestedWindowWidth;
        private int m_requestedWindowHeight;
        
        [Header("Parameters for application restart if requested resolution could not be set (in ms)")]
        public bool m_restartIfResolutionNotSet = false;
        public int m_restartTimer = 10000;
        /// <summary>
        /// Makes Update call Screen.SetResolution only once, on the first message that gets past
        /// parsing.
        /// </summary>
        private bool m_setResolutionCalled = false;
        public int m_debugCurrentPlate;
        public bool m_pseudoFlipVertical = false;
        /// <summary>
        /// Measures how long the screen has stayed at a size other than the requested one.
        /// </summary>
        Stopwatch m_setResolutionStopwatch;
        public bool m_ignoreModelView = false;
        /// <summary>
        /// Becomes true on the first modelviewMatrixForUnity data element and is never cleared;
        /// from then on that matrix drives the pose instead of modelviewMatrixLHR.
        /// </summary>
        bool m_useModelviewForUnity = false;

        protected override void AAwake()
        {
            // The connection receives host and port here, before Start opens the socket.
            m_TCP = new TCPConnection();

            m_TCP.m_connectionHost = m_connectionHost;
            
            if (Screen.fullScreen)
            {
                Cursor.visible = false;
            }
            
            m_TCP.m_connectionPort = m_connectionPort;
        }

        void OnApplicationQuit()
        {
            if ((m_TCP != null) && m_TCP.IsSocketReady)
            {
                m_TCP.closeSocket();
            }
        }


        void Start()
        {
            if (!m_TCP.IsSocketReady)
            {
                m_TCP.setupSocket();
            }
            
            m_xmlData = new XmlDocument();

            m_requestedWindowHeight = Screen.height;
            m_requestedWindowWidth = Screen.width;
            
            m_setResolutionStopwatch = new Stopwatch();
            m_setResolutionStopwatch.Stop();
            
            // Recognised options are --restart-timer followed by milliseconds, and
            // --ignore-modelview. A --restart-timer with no value after it is ignored, while a
            // non-numeric value makes int.Parse throw out of Start.
            string[] cmdArgs = Environment.GetCommandLineArgs();
            for (int i = 0; i < cmdArgs.Length; i++)
            {
                if (cmdArgs[i] == "--restart-timer")
                {
                    if (i+1 < cmdArgs.Length)
                    {
                        m_restartTimer = int.Parse(cmdArgs[i + 1]);
                    }
                }
                else if (cmdArgs[i] == "--ignore-modelview")
                {
                    m_ignoreModelView = true;
                    Debug.Log("ModelView is ignored");
                }
            }
        }

        void Update()
        {
            if ((m_TCP != null) && m_TCP.IsSocketReady)
            {
                string data;
                m_TCP.getNextPose(out data, false);
                // An empty result ends this frame's work, leaving the camera and screen unchanged.
                if (data == "") return;

                try
                {
                    // A malformed message is logged and skipped, and the matrices from earlier
                    // messages stay in place.
                    m_xmlData.LoadXml(data);

                }
                catch (XmlException xmlEx)
                {
                    Debug.LogWarningFormat("Error parsing XML data: \n{0}", data);
                    Debug.LogWarningFormat("Error description: {0}", xmlEx);
                    return;
                }

                try
                {
                    // Children of the root are matched by name and unknown names are ignored, so a
                    // message may carry any subset of these elements.
                    foreach (XmlElement Node in m_xmlData.DocumentElement)
                    {
                        if (Node.Name == "trackableNumber")
                        {
                            // Int32.Parse throws FormatException or OverflowException on bad text;
                            // both are caught below, which abandons the rest of the message and
                            // this frame's camera update.
                            m_plateNumber = Int32.Parse(Node.InnerText);
                            
                            if (m_lastKnownPlate != m_plateNumber)
                            {
                                m_lastKnownPlate = m_plateNumber;
                                
                                m_internalTrigger.TriggerPlateChanged(m_plateNumber);

                                m_debugCurrentPlate = m_plateNumber;
                            }
                        }

                        if (Node.Name == "modelviewMatrixLHR")
                        {
                            for (int i = 0; i < Node.ChildNodes.Count; i++)
                            {
                                if (Node.ChildNodes[i].Name == "data")
                                {
                                    string[] nums = Node.ChildNodes[i].InnerText.Split(m_delimiters,
                                        StringSplitOptions.RemoveEmptyEntries);
                                    // Fills the matrix row by row through Unity's [row, column]
                                    // indexer, so j = 6 lands at row 1, column 2. With fewer than
                                    // 16 numbers the remaining cells keep values from earlier
                                    // messages, and extra numbers are ignored.
                                    for (int j = 0; j < nums.Length && j < 16; j++)
                                    {
                                        m_modelviewMatrix[j / 4, j % 4] = float.Parse(nums[j], CultureInfo.InvariantCulture);
                                    }
                                }
                            }
                        }
                        
                        if (Node.Name == "modelviewMatrixForUnity")
                        {
                            for (int i = 0; i < Node.ChildNodes.Count; i++)
                            {
                                if (Node.ChildNodes[i].Name == "data")
                                {
                                    m_useModelviewForUnity = true;
                                    string[] nums = Node.ChildNodes[i].InnerText.Split(m_delimiters,
                                        StringSplitOptions.RemoveEmptyEntries);
                                    for (int j = 0; j < nums.Length && j < 16; j++)
                                    {
                                        m_modelviewMatrixForUnity[j / 4, j % 4] = float.Parse(nums[j], CultureInfo.InvariantCulture);
                                    }
                                }
                            }
                        }

                        if (Node.Name == "projectionMatrix")
                        {
                            for (int i = 0; i < Node.ChildNodes.Count; i++)
                            {
                                if (Node.ChildNodes[i].Name == "data")
                                {
                                    string[] nums = Node.ChildNodes[i].InnerText.Split(m_delimiters,
                                        StringSplitOptions.RemoveEmptyEntries);
                                    for (int j = 0; j < nums.Length && j < 16; j++)
                                    {
                                        m_projectionMatrix[j / 4, j % 4] = float.Parse(nums[j], CultureInfo.InvariantCulture);
                                    }
                                }
                            }
                        }

                        if (Node.Name == "licensing")
                        {
                            int licensing = -1;
                            // Any value that is not an integer equal to the constant expression
                            // hands the screen to the expired texture; a message without this
                            // element leaves that state as it is.
                            if (!Int32.TryParse(Node.InnerText, out licensing) || licensing != ((1 << 2) & 0xFF))
                            {
                                DisplayLicenseErrorMessage();
                            }
                        }
                        
                        if (Node.Name == "windowWidth")
                        {
                            int width = -1;
                            if (Int32.TryParse(Node.InnerText, out width))
                            {
                                m_requestedWindowWidth = width;
                            }
                        }

                        if (Node.Name == "windowHeight")
                        {
                            int height = -1;
                            if (Int32.TryParse(Node.InnerText, out height))
                            {
                                m_requestedWindowHeight = height;
                            }
                        }

                    }
                }
                catch (FormatException formatEx)
                {
                    Debug.Log("XML Format Exception: " + formatEx);
                    return;
                }
                catch (OverflowException overflowEx)
                {
                    Debug.Log("XML Overflow Exception: " + overflowEx);
                    return;
                }

                Camera uc = this.GetComponent<Camera>();

                // A copy with element [1,2] negated goes to the camera when m_pseudoFlipVertical
                // is set; otherwise the received projection is used unchanged.
                Matrix4x4 projMat = m_projectionMatrix;
                projMat[1, 2] *= -1;
                if (m_pseudoFlipVertical) uc.projectionMatrix = projMat;
                else uc.projectionMatrix = m_projectionMatrix;

                Quaternion rot;
                Vector3 pos;
                // pre unity 5.6.5
                if (m_useModelviewForUnity)
                {
                    // The Unity-ready matrix is used directly, with the rotation taken from its
                    // angles and the position from its fourth column.
                    rot = Quaternion.Euler(getYawPitchRollFromMatrix(m_modelviewMatrixForUnity));
                    pos = m_modelviewMatrixForUnity.GetColumn(3);
                }
                else
                {
                    // Clearing the translation column leaves only rotation for angle extraction,
                    // while the translation itself is kept in pos.
                    Matrix4x4 modelviewMatrixNoTranslation = m_modelviewMatrix;
                    modelviewMatrixNoTranslation.SetColumn(3, new Vector4(0, 0, 0, 1));
                    pos = m_modelviewMatrix.GetColumn(3);

                    Vector3 rotationVector = getYawPitchRollFromMatrix(modelviewMatrixNoTranslation);
                    // The Y position and the X and Z angles change sign. The rotation is then
                    // prefixed with a fixed 90/180/0 Euler rotation, and the position is turned by
                    // the same rotation through mtx, mapping the received frame into Unity's axes.
                    pos.y = -pos.y;
                    rotationVector.x *= -1;
                    rotationVector.y *= 1;
                    rotationVector.z *= -1;
                    
                    // standard transformation for left-handed systems
                    // examples: Unity, DirectX, DX11 (but not DX10) 
                    Quaternion lhrTransform = Quaternion.Euler(new Vector3(90, 180, 0));
                    Matrix4x4 mtx = new Matrix4x4();
                    mtx.SetTRS(Vector3.zero, lhrTransform, Vector3.one);
        
                    rot = Quaternion.Euler(rotationVector);
                    rot = lhrTransform * rot;
                    pos = mtx.MultiplyVector(pos);
                }
                
                // for QuareRix running App
                GameObject[] transforms = {new GameObject(), new GameObject()};
                // A temporary parent/child pair composes the shifts. The child holds the pose, and
                // the parent applies m_positionShift and m_rotationShift, so the child's world
                // position and rotation give the final pose. Both objects are destroyed with
                // DestroyImmediate later in the same frame.
                Transform t1 = transforms[0].transform;
                Transform t2 = transforms[1].transform;
                t1.SetParent(t2);
                
                Quaternion localRotationShift = Quaternion.Euler(m_localRotationShift);
                // Moves the pose m_distanceShift along its own forward axis; with rot identity,
                // pos (1,0,2) and a shift of 0.5, the child sits at (1,0,2.5) before the parent
                // shift.
                t1.localPosition = pos + rot * new Vector3(0.0f, 0.0f, m_distanceShift);
                t1.localRotation = rot * localRotationShift;
                t2.localPosition = m_positionShift;
                t2.localRotation = Quaternion.Euler(m_rotationShift);
                
                Vector3 position = t1.position;
                Quaternion orientation = t1.rotation;
                
                // Probably not pretty, but it works.
                if (m_pseudoFlipVertical)
                {
                    // Mirrors the pose across X to match the flipped projection: x is negated, the
                    // Y angle becomes 360 minus itself and the Z angle 180 minus itself.
                    position.x = -position.x;
                    Vector3 rotation = orientation.eulerAngles;
                    rotation.y = 360 - rotation.y;
                    rotation.z = 180 - rotation.z;
                    orientation = Quaternion.Euler(rotation);
                }

                // When the modelview is ignored, the projection is still applied but the camera
                // transform is left alone.
                if (!m_ignoreModelView)
                {
                    uc.transform.localPosition = position;
                    uc.transform.localRotation = orientation;
                }
                
                DestroyImmediate(transforms[0]);
                DestroyImmediate(transforms[1]);

                if (!m_setResolutionCalled)
                {
                    // The mismatch check right after this only logs; the restart logic below
                    // handles a size that stays wrong.
                    Screen.SetResolution(m_requestedWindowWidth, m_requestedWindowHeight, true);
                    
                    if (m_requestedWindowHeight != Screen.height || m_requestedWindowWidth != Screen.width)
                    {
                        Debug.Log(String.Format("Could not set requested resolution: {0}x{1}.", m_requestedWindowWidth,
                            m_requestedWindowHeight));
                    }

                    m_setResolutionCalled = true;
                }

                string[] cmdArgs = Environment.GetCommandLineArgs();
                
                // Since Unity 5.6 you can set the resolution of a window only by the process that created it
                // and -multidisplay is not given
                if (!cmdArgs.Contains("-multidisplay") && m_restartIfResolutionNotSet)
                {

                    // The stopwatch starts on the first mismatching frame. Once it passes
                    // m_restartTimer milliseconds, the executable derived from the data folder is
                    // launched with the same arguments minus index 0, and this instance quits. For
                    // example, a data path ending in Game_Data gives Game.exe; without _Data in
                    // the path the app only quits.
                    if (m_requestedWindowHeight != Screen.height || m_requestedWindowWidth != Screen.width)
                    {
                        if (!m_setResolutionStopwatch.IsRunning)
                        {
                            m_setResolutionStopwatch.Reset();
                            m_setResolutionStopwatch.Start();
                        }
                    
                        if (m_setResolutionStopwatch != null && m_setResolutionStopwatch.ElapsedMilliseconds > m_restartTimer)
                        {
                            int dataPathIndex = Application.dataPath.IndexOf("_Data");
                            if (dataPathIndex != -1)
                            {
                                string pathName = Application.dataPath.Substring(0, dataPathIndex) + ".exe";
                                string args = String.Join(" ", cmdArgs, 1, cmdArgs.Length - 1);
                                Debug.Log(String.Format("Start application: '{0}' with args '{1}'", pathName, args));
                                Process.Start(pathName, args);
                            }
                            Application.Quit();
                        }
                        Debug.Log(String.Format("Could not set requested resolution: {0}x{1}. Time elapsed: {2}. Restart after {3} seconds.",
                                m_requestedWindowWidth, m_requestedWindowHeight, m_setResolutionStopwatch.ElapsedMilliseconds/1000.0f, m_restartTimer/1000.0f));
                    }
                    else
                    {
                        // A matching size stops and zeroes the timer, so a later mismatch starts a
                        // fresh countdown.
                        if (m_setResolutionStopwatch.IsRunning)
                        {
                            m_setResolutionStopwatch.Reset();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extracts Euler angles in degrees, with x from asin of -m[1,2] and y and z from atan2 of
        /// other elements. When m[1,2] is within 1e-5 of 1 or -1, x is -90 or +90 degrees, y is
        /// fixed at 0 and z carries the remaining rotation, because y and z cannot be separated
        /// there. The output is in Quaternion.Euler's x, y, z order.
        /// </summary>
        Vector3 getYawPitchRollFromMatrix(Matrix4x4 _mat)
        {
            Vector3 angleVec;
            angleVec.x = 0;
            angleVec.y = 0;
            angleVec.z = 0;

            double M_EPSILON = 0.00001;

            if (_mat[1, 2] > 1 - M_EPSILON) // singularity at north pole
            {
                angleVec.x = -Mathf.PI / 2;
                angleVec.y = 0.0f;
                angleVec.z = -Mathf.Atan2(-_mat[1, 2], -_mat[0, 2]);
            }
            else if (_mat[1, 2] < M_EPSILON - 1) // singularity at south pole
            {
                angleVec.x = Mathf.PI / 2;
                angleVec.y = 0.0f;
                angleVec.z = Mathf.Atan2(_mat[1, 2], _mat[0, 2]);
            }
            else // no singularity
            {
                angleVec.x = Mathf.Asin(-_mat[1, 2]);
                angleVec.y = Mathf.Atan2(_mat[0, 2], _mat[2, 2]);
                angleVec.z = Mathf.Atan2(_mat[1, 0], _mat[1, 1]);
            }

            // Converts radians to degrees for Quaternion.Euler; for example, π/2 becomes 90.
            angleVec.x = angleVec.x * 180 / Mathf.PI;
            angleVec.y = angleVec.y * 180 / Mathf.PI;
            angleVec.z = angleVec.z * 180 / Mathf.PI;

            return angleVec;
        }

        /// <summary>
        /// Builds an opencv_storage root with three offset children and writes its XML text to the
        /// socket.
        /// </summary>
        void sendCalibrationOffsetDataToServer(float _offsetX, float _offsetY, float _offsetZ)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootNode = xmlDoc.CreateElement("opencv_storage");
            XmlElement offsetNode = xmlDoc.CreateElement("calibrationOffsetX");
            offsetNode.InnerText = _offsetX.ToString();
            rootNode.AppendChild(offsetNode);
            offsetNode = xmlDoc.CreateElement("calibrationOffsetY");
            offsetNode.InnerText = _offsetY.ToString();
            rootNode.AppendChild(offsetNode);
            offsetNode = xmlDoc.CreateElement("calibrationOffsetZ");
            offsetNode.InnerText = _offsetZ.ToString();
            rootNode.AppendChild(offsetNode);
            xmlDoc.AppendChild(rootNode);
            m_TCP.writeSocket(xmlDoc.OuterXml);
        }

        /// <summary>
        /// Called by Unity after the camera renders; it copies either the camera image or, after a
        /// licensing failure, m_expiredTexture into the destination.
        /// </summary>
        void OnRenderImage(RenderTexture _src, RenderTexture _dst)
        {
            if (m_blackScreen)
            {
                Graphics.Blit(m_expiredTexture, _dst);
            }
            else
            {
                Graphics.Blit(_src, _dst);
            }
        }

        void DisplayLicenseErrorMessage()
        {
            m_blackScreen = true;
            // Falls back to Unity's built-in white texture when none is assigned, so Blit has a
            // source.
            if (m_expiredTexture == null)
            {
                m_expiredTexture = Texture2D.whiteTexture;
            }
        }

        private delegate void ObjectChangedDelegate(String _newObjectName);
        /// <summary>
        /// Accepts only object-changed trigger data. When such data arrives and a handler is
        /// subscribed, it raises OnObjectChanged with the object name; other data, or a missing
        /// handler, is dropped.
        /// </summary>
        private class QuareRixClientActionImpl : AAction
        {
            public override IEnumerable<Type> SupportedTriggerDataTypes
            {
                get
                {
                    // A new list is built on every read.
                    var types = new List<Type>();
                    types.Add(typeof(IObjectChangedTriggerData));

                    return types;
                }
            }

            public event ObjectChangedDelegate OnObjectChanged;
            protected override void OnTriggerFired(ITriggerData _source)
            {
                var data = _source as IObjectChangedTriggerData;

                if (data != null && OnObjectChanged != null)
                {
                    OnObjectChanged(data.ObjectName);
                }
            }
        }
    }
}
