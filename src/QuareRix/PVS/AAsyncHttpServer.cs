/*
 * Serves HTTP on m_port through HttpListenerThread, and the listener thread only queues each
 * request context. Update, on the main thread, dequeues every queued request, builds a
 * URLQueryData from its path and raw query string, and starts one MakeResponse coroutine for it.
 * Subclasses answer through SendResponse, which writes GetResponseString's text with the given
 * status and then closes the response. The listener starts in OnEnable and closes in OnDisable or
 * on quit.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using QuareRix.Base.Scripts.Common;
using UnityEngine;

namespace QuareRix.PVS
{
    /// <summary>
    /// Listens for HTTP requests on m_port and answers each one from a MakeResponse coroutine on
    /// the main thread.
    /// </summary>
    public abstract class AAsyncHttpServer : AMonoBehaviourTriggerAction
    {
        /// <summary>
        /// The values are the HTTP status numbers, so (int)StatusCode.UnprocessableEntity passes
        /// 422 to SendResponse.
        /// </summary>
        public enum StatusCode
        {
            OK = 200,
            BadRequest = 400,
            UnprocessableEntity = 422,
            NotImplemented = 501
        }

        public int m_port = 8081;

        private HttpListener m_listener;
        private readonly ConcurrentQueue<HttpListenerContext> m_requests = new ConcurrentQueue<HttpListenerContext>();

        protected virtual void InitializeServerPort()
        {
        }

        /// <summary>
        /// _urlQueryData is the path with the raw (still URL-encoded) query string, or null for a
        /// request that cannot be read.
        /// </summary>
        protected abstract IEnumerator MakeResponse(HttpListenerContext _context, URLQueryData _urlQueryData);

        public abstract string GetResponseString(HttpListenerContext _context);

        /// <summary>
        /// Sends the status with GetResponseString as the body, and closes the response.
        /// </summary>
        protected void SendResponse(HttpListenerContext _context, int _statusCode)
        {
            try
            {
                // A null from GetResponseString gives an empty body. ContentLength64 is set before
                // the write because it cannot change once output has started.
                byte[] lBody = Encoding.UTF8.GetBytes(GetResponseString(_context) ?? string.Empty);
                _context.Response.StatusCode = _statusCode;
                _context.Response.ContentLength64 = lBody.Length;
                _context.Response.OutputStream.Write(lBody, 0, lBody.Length);
                _context.Response.Close();
            }
            catch (Exception lException)
            {
                Debug.LogWarningFormat("Exception while trying to send response: {0}", lException.Message);
            }
        }

        private void OnEnable()
        {
            // Runs before the listener starts, so a subclass can set m_port here; if the port
            // cannot be bound, m_listener stays null and no request arrives.
            InitializeServerPort();
            // Only the queue is touched on the listener thread, so Unity objects are used from
            // Update alone.
            m_listener = HttpListenerThread.Start(m_port, "HTTP server", m_requests.Enqueue);
        }

        private void OnDisable()
        {
            StopListener();
        }

        private void OnApplicationQuit()
        {
            StopListener();
        }

        private void StopListener()
        {
            if (m_listener != null)
            {
                m_listener.Close();
                m_listener = null;
            }
        }

        private void Update()
        {
            HttpListenerContext lContext;
            while (m_requests.TryDequeue(out lContext))
            {
                URLQueryData lQuery = null;
                try
                {
                    string lRawUrl = lContext.Request.RawUrl;
                    // For example, "/snap?view=2&w=a%20b" gives the query "view=2&w=a%20b", and a
                    // URL with no '?' gives an empty query.
                    int lQueryStart = lRawUrl.IndexOf('?');
                    lQuery = new URLQueryData(lContext.Request.Url.AbsolutePath, lQueryStart < 0 ? string.Empty : lRawUrl.Substring(lQueryStart + 1));
                }
                catch (Exception lException)
                {
                    Debug.LogWarningFormat("Could not read request: {0}", lException.Message);
                }
                // This also runs when reading failed, so MakeResponse receives a null query and
                // must still send a response.
                StartCoroutine(MakeResponse(lContext, lQuery));
            }
        }
    }
}
