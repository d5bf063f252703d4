using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common
{
    /// <summary>
    /// Keeps a TCP connection and buffers the pose messages received over it
    /// </summary>
    public class TCPConnection
    {
        #region Public Vars

        public string m_connectionHost;
        public int m_connectionPort;
        #endregion

        #region Private Vars

        private string m_receivedData = "";
        private bool m_socketReady;
        /// <summary>
        /// The default delimiters frame each pose as an OpenCV storage XML document. The setters
        /// further down replace them.
        /// </summary>
        private string m_startLabel = "<opencv_storage>";
        private string m_endLabel = "</opencv_storage>";
        private TcpClient m_socket;
        private NetworkStream m_stream;
        private StreamWriter m_writer;
        private StreamReader m_reader;
        #endregion

        #region Getters Setters

        public bool IsSocketReady
        {
            get { return m_socketReady; }
        }
        #endregion

        /// <summary>
        /// Tries to establish a connection to the supplied IP and port.
        /// </summary>
        public void setupSocket()
        {
            // On failure this only logs, and m_socketReady stays false, so write and close calls
            // do nothing.
            try
            {
                m_socket = new TcpClient(m_connectionHost, m_connectionPort);

                m_stream = m_socket.GetStream();
                m_writer = new StreamWriter(m_stream);
                m_reader = new StreamReader(m_stream);
                m_socketReady = true;
            }
            catch (Exception e)
            {
                Debug.LogError("Socket error:" + e);
            }
        }

        /// <summary>
        /// Writes the input string into our socket and flushes the write
        /// </summary>
        public void writeSocket(string theLine)
        {
            if (!m_socketReady)
                return;

            m_writer.Write(theLine + "\r\n");
            m_writer.Flush();
        }

        /// <summary>
        /// Read the data that arrived in the stream, and append it to our receivedData
        /// string that contains the unparsed messages
        /// </summary>
        public bool readSocket()
        {
            // Nothing is read until setupSocket has succeeded.
            if (m_socketReady && m_stream.DataAvailable)
            {
                // Get the buffer size for our stream, create an array with that size
                int bufferSize = m_socket.SendBufferSize;
                // The buffer size is taken from the send buffer setting. Only the bytes actually
                // read are decoded.
                byte[] bytes = new byte[bufferSize];

                // Read the buffersize worth of data (or less) into bytes, which will
                // serve as an output
                int read = m_stream.Read(bytes, 0, bytes.Length);
                if (read >= 0)
                {
                    // Append the received bytes to our receivedData string
                    m_receivedData += Encoding.UTF8.GetString(bytes, 0, read);
                    return true;
                }
                Debug.Log("No data received by socket");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the next pose in our stream of pose frames. IF _getLatestData is set
        /// to true, we only return the LAST (most recent) pose in the buffer
        /// </summary>
        public bool getNextPose(out string _poseStr, bool _getLatestData = false)
        {
            _poseStr = "";
            int _startIndex = -1;
            int _endIndex = -1;
            
            if (_getLatestData)
            {
                // In latest mode the last start and the last end are used. A trailing partial
                // message whose start comes after the last end therefore finds no pose.
                _startIndex = m_receivedData.LastIndexOf(m_startLabel);
                _endIndex = m_receivedData.LastIndexOf(m_endLabel);
            }
            else
            {
                // Find the pose start and end label; in our use case pose data is
                // transferred as XML documents
                _startIndex = m_receivedData.IndexOf(m_startLabel);
                _endIndex = m_receivedData.IndexOf(m_endLabel);
            }

            // Valid pose found!
            if (_startIndex != -1 && _endIndex != -1 && _endIndex > _startIndex)
            {
                // Return the pose string...
                _poseStr = m_receivedData.Substring(_startIndex,
                    (_endIndex - _startIndex) + m_endLabel.Length);

                // ...and cut it from our buffer
                m_receivedData = m_receivedData.Substring(_endIndex + m_endLabel.Length);
                return true;
            }

            // No valid pose found: a started but unfinished pose is kept for the next read
            m_receivedData = _startIndex != -1 ? m_receivedData.Substring(_startIndex) : "";
            readSocket();
            return false;
        }

        /// <summary>
        /// Closes our writer/reader and our socket
        /// </summary>
        public void closeSocket()
        {
            if (!m_socketReady)
                return;
            m_writer.Close();
            m_reader.Close();
            m_socket.Close();
            m_socketReady = false;
        }

        /// <summary>
        /// Make sure our stream is still readable; if not, try to set up the
        /// socket again
        /// </summary>
        public void maintainConnection()
        {
            // Rebuilds the connection when it was never made or the stream can no longer read. The
            // old client is not closed first.
            if (m_stream == null || !m_stream.CanRead)
            {
                setupSocket();
            }
        }

        public void setStartLabel(string _startLabel)
        {
            m_startLabel = _startLabel;
        }

        public void setEndLabel(string _endLabel)
        {
            m_endLabel = _endLabel;
        }
    }
}
