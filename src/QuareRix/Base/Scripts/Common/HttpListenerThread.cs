using System;
using System.Net;
using System.Threading;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common
{
    /// <summary>
    /// The listener core of the HTTP servers: every interface, one thread of its own.
    /// </summary>
    public static class HttpListenerThread
    {
        /// <summary>
        /// Hands each request to _onRequest on the listener thread until the listener is closed;
        /// null when the port cannot be had.
        /// </summary>
        public static HttpListener Start(int _port, string _name, Action<HttpListenerContext> _onRequest)
        {
            var lListener = new HttpListener();
            try
            {
                lListener.Prefixes.Add(string.Format("http://*:{0}/", _port));
                lListener.Start();
            }
            catch (Exception lException)
            {
                Debug.LogErrorFormat("{0} could not listen on port {1}: {2}", _name, _port, lException.Message);
                return null;
            }

            new Thread(() =>
            {
                while (lListener.IsListening)
                {
                    HttpListenerContext lContext;
                    try
                    {
                        lContext = lListener.GetContext();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    _onRequest(lContext);
                }
            }) { IsBackground = true, Name = _name }.Start();
            Debug.LogFormat("{0} on port {1}", _name, _port);
            return lListener;
        }
    }
}
