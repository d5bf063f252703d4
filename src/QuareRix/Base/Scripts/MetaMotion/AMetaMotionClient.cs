/*
 * Drives a sensor GameObject's rotation from JSON quaternion packages that come either from a TCP
 * connection or, in replay mode, from the lines of a text file read on enable. Each frame, Update
 * takes the next package from the socket or the replay array and, if logging is on, appends the
 * current package to a log file that is erased on the first logged frame. It then parses the
 * package into a quaternion, remaps its axes, applies it to the sensor, and finally calls the
 * subclass hook AUpdate. OnEnable prepares the data source before calling AStart and then
 * AOnEnable, and OnDisable calls AOnDisable before closing the socket.
 */
using QuareRix.Base.Scripts.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

using SimpleJSON;
using System.IO;

namespace QuareRix.Base.Scripts.MetaMotion
{
    public abstract class AMetaMotionClient : AMonoBehaviourTrigger
    {
        public string m_server;
        public int m_port;

        /// <summary>
        /// Never cleared, so the last pose is applied again each frame until a newer package
        /// arrives; while it is empty nothing is parsed.
        /// </summary>
        private string m_lastPackageReceived = "";

        private TCPConnection m_tcpConnection;

        public GameObject m_sensor;

        public bool m_log = false;
        private const string k_quatLogsFilename = "quaternions_logged.txt";
        private const string k_quatReplayFilename = "quaternions.txt";

        /// <summary>
        /// Makes the log file get deleted once, on the first logged frame, so later frames append
        /// to a fresh file.
        /// </summary>
        private bool m_erasedPreviousLogs;

        public bool m_useReplayMode = false;
        /// <summary>
        /// Replay lines loaded in OnEnable, one package per line; m_packageIndex moves forward one
        /// line per frame while m_replayMove is true.
        /// </summary>
        private string[] m_packages;
        protected bool m_replayMove = true;
        private int m_packageIndex = 0;
        protected bool m_replayEnded = false;

        public abstract void AStart();

        public abstract void AUpdate();

        public abstract void AOnEnable();

        public abstract void AOnDisable();

        private void OnEnable()
        {
            // In replay mode no connection is created, so the socket branch in Update does nothing
            // and only the file drives the sensor.
            if (m_useReplayMode)
            {
                var lPackages = new List<string>();
                using (var reader = new StreamReader(k_quatReplayFilename))
                {
                    string lLine = null;
                    while ((lLine = reader.ReadLine()) != null)
                    {
                        lPackages.Add(lLine);
                    }
                }

                m_packages = lPackages.ToArray();
            }
            else
            {
                m_tcpConnection = new TCPConnection();
                m_tcpConnection.m_connectionHost = m_server;
                m_tcpConnection.m_connectionPort = m_port;
                if (!m_tcpConnection.IsSocketReady)
                {
                    m_tcpConnection.setupSocket();
                }

                m_tcpConnection.setStartLabel("[{");
                m_tcpConnection.setEndLabel("}]");
            }

            // Subclass hooks run after the data source is ready, and on every enable, not only the
            // first.
            AStart();
            AOnEnable();
        }

        private void OnDisable()
        {
            AOnDisable();

            if (m_tcpConnection != null && m_tcpConnection.IsSocketReady)
            {
                m_tcpConnection.closeSocket();
            }
        }

        private void OnApplicationQuit()
        {
            if (m_tcpConnection != null && m_tcpConnection.IsSocketReady)
            {
                m_tcpConnection.closeSocket();
            }
        }

        // Update is called once per frame
        private void Update()
        {
            if (m_tcpConnection != null && m_tcpConnection.IsSocketReady)
            {
                // A null or empty read leaves the previous package in place.
                string lPackage = null;
                m_tcpConnection.getNextPose(out lPackage, true);

                if (!string.IsNullOrEmpty(lPackage))
                {
                    m_lastPackageReceived = lPackage;
                }
            }

            if (m_log)
            {
                if (!m_erasedPreviousLogs)
                {
                    if (File.Exists(k_quatLogsFilename))
                    {
                        File.Delete(k_quatLogsFilename);
                    }

                    m_erasedPreviousLogs = true;
                }

                // Opens in append mode each frame, so one line is written per frame, including
                // repeats of the same package.
                using (StreamWriter lFile = new StreamWriter(k_quatLogsFilename, true))
                {
                    lFile.WriteLine(m_lastPackageReceived);
                }
            }

            if (m_useReplayMode && m_replayMove && !m_replayEnded && m_packages != null)
            {
                if (m_packageIndex >= 0 && m_packageIndex < m_packages.Length)
                {
                    m_lastPackageReceived = m_packages[m_packageIndex];
                    m_packageIndex++;
                }
                else
                {
                    m_replayEnded = true;
                }
            }

            if (!string.IsNullOrEmpty(m_lastPackageReceived))
            {
                try
                {
                    // Element [0][0] is read as four numeric strings in w, x, y, z order: indices
                    // 1 to 3 fill x, y, z and index 0 fills w, parsed with the invariant culture
                    // so a decimal point works under any system locale.
                    var lJsonContent = JSON.Parse(m_lastPackageReceived);
                    var lQuat = new Quaternion
                    (
                        float.Parse((string)lJsonContent[0][0][1], CultureInfo.InvariantCulture.NumberFormat),
                        float.Parse((string)lJsonContent[0][0][2], CultureInfo.InvariantCulture.NumberFormat),
                        float.Parse((string)lJsonContent[0][0][3], CultureInfo.InvariantCulture.NumberFormat),
                        float.Parse((string)lJsonContent[0][0][0], CultureInfo.InvariantCulture.NumberFormat)
                    );
                    // The remap swaps y and z and negates the new y, so (0.1, 0.2, 0.3, 0.9) is
                    // applied as (0.1, -0.3, 0.2, 0.9).
                    m_sensor.transform.rotation = new Quaternion(lQuat.x, -lQuat.z, lQuat.y, lQuat.w); // I don't know why but this works
                }
                catch (Exception e)
                {
                    // A malformed package only logs a warning and leaves the rotation unchanged;
                    // AUpdate still runs.
                    Debug.LogWarningFormat("Error setting sensor orientation: {0}. Last package received: {1}", e.Message, m_lastPackageReceived);
                }
            }

            AUpdate();
        }
    }
}
