using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;
using QuareRix.Base.Scripts.Common;
using UnityEngine;

namespace QuareRix.Base.Scripts
{
	/// <summary>
	/// Listens for HTTP requests on m_port and hands each one to the main thread as a command: the
	/// raw URL with '/' turned into ':', so "/base/Key/abc" gives ":base:Key:abc". The response body
	/// is GetResponseString(rawUrl), written from the listener thread.
	/// </summary>
	public abstract class AHttpCommandListenerTrigger : AMonoBehaviourTriggerAction
	{
		public string m_baseURL;
		public int m_port = 8080;

		private HttpListener m_listener;
		private readonly ConcurrentQueue<string> m_commands = new ConcurrentQueue<string>();

		public abstract void AStart();

		public abstract void AUpdate();

		public abstract void AOnEnable();

		public abstract void AOnDisable();

		public abstract void OnCommandReceived(string _command);

		public abstract string GetResponseString(string _rawUrl);

		public abstract string GetConfiguration();

		private void OnEnable()
		{
			StartListener();
			AStart();
			AOnEnable();
		}

		private void OnDisable()
		{
			AOnDisable();
			StopListener();
		}

		private void OnApplicationQuit()
		{
			StopListener();
		}

		private void Update()
		{
			string _command;
			while (m_commands.TryDequeue(out _command))
			{
				OnCommandReceived(_command);
			}

			AUpdate();
		}

		private void StartListener()
		{
			try
			{
				m_listener = new HttpListener();
				m_listener.Prefixes.Add(string.Format("http://*:{0}/", m_port));
				m_listener.Start();
			}
			catch (Exception _e)
			{
				Debug.LogErrorFormat("HTTP command listener could not listen on port {0}: {1}", m_port, _e.Message);
				m_listener = null;
				return;
			}

			HttpListener _listener = m_listener;
			new Thread(() => Listen(_listener)) { IsBackground = true, Name = "HTTP command listener" }.Start();
			Debug.LogFormat("HTTP command listener on port {0}", m_port);
		}

		private void StopListener()
		{
			if (m_listener != null)
			{
				m_listener.Close();
				m_listener = null;
			}
		}

		private void Listen(HttpListener _listener)
		{
			while (_listener.IsListening)
			{
				HttpListenerContext _context;
				try
				{
					_context = _listener.GetContext();
				}
				catch (Exception)
				{
					break;
				}

				try
				{
					string _rawUrl = _context.Request.RawUrl;
					m_commands.Enqueue(_rawUrl.Replace('/', ':'));

					byte[] _body = Encoding.UTF8.GetBytes(GetResponseString(_rawUrl) ?? string.Empty);
					_context.Response.ContentType = "text/plain; charset=utf-8";
					_context.Response.ContentLength64 = _body.Length;
					_context.Response.OutputStream.Write(_body, 0, _body.Length);
					_context.Response.Close();
				}
				catch (Exception _e)
				{
					Debug.LogErrorFormat("HTTP command listener: {0}", _e.Message);
				}
			}
		}
	}
}
