using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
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
			m_listener = HttpListenerThread.Start(m_port, "HTTP command listener", Respond);
		}

		private void StopListener()
		{
			if (m_listener != null)
			{
				m_listener.Close();
				m_listener = null;
			}
		}

		/// <summary>
		/// On the listener thread: queues the command and writes the response body.
		/// </summary>
		private void Respond(HttpListenerContext _context)
		{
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
