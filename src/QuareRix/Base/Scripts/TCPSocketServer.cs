/*
 * Accepts TCP connections on the loopback address in a background thread and reads each one until
 * the client closes. The payload is handed to the caller's thread through one field guarded by a
 * lock. Update, called from that thread, rewinds the stream, raises OnDataAvailable and disposes
 * it. Stop connects to its own port to release the blocking accept before joining the thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace QuareRix.Base.Scripts
{
public class TCPSocketServer
{
	public bool Running { get; private set; }
	public int Port { get; private set; }
	public TCPSocketServer(int _port)
	{
		this.Port = _port;
		this.Running = false;
	}

	/// <summary>
	/// Returns false if the server is already running or its thread has not been cleared by Stop.
	/// </summary>
	public bool Start()
	{
		bool bRet = false;

		if(!this.Running && this.m_thread == null)
		{
			this.m_thread = new Thread(new ThreadStart(this.ListenerThreadStart));
			this.Running = true;
			this.m_thread.Start();
            bRet = true;
		}

		return bRet;
	}

    /// <summary>
    /// Delivers at most one payload per call; the stream is disposed afterwards, so handlers must
    /// copy what they need.
    /// </summary>
    public void Update()
    {
        lock(this.m_lock)
        {
            if(this.m_data != null)
            {
                this.m_data.Seek(0, SeekOrigin.Begin);

                if(this.OnDataAvailable != null)
                {
                    this.OnDataAvailable(this.m_data);
                }

                this.m_data.Dispose();
                this.m_data = null;
            }
        }
    }

	public void Stop()
	{
		if(this.m_thread != null)
		{
			this.Running = false;
			// Running is cleared first, so the listener treats this connection as a wake-up call,
			// drops its bytes and ends its loop.
			Socket s = ConnectSocket("127.0.0.1", this.Port);
			byte[] bytes = Encoding.ASCII.GetBytes("terminate");
			s.Send(bytes, bytes.Length, SocketFlags.None);
			s.Close();

			this.m_thread.Join();
			this.m_thread = null;
		}
	}

	public event Action<MemoryStream> OnDataAvailable;

	private object m_lock = new object();

	/// <summary>
	/// Each connection is read to end of stream; 1024 is only the chunk size, not a size limit.
	/// </summary>
	private void ListenerThreadStart()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, this.Port);
		try
		{
			listener.Start();

			while(this.Running)
			{
				try
				{
					TcpClient client = listener.AcceptTcpClient();
					using(NetworkStream ns = client.GetStream())
					{
						byte[] bytes = new byte[1024];

						var ms = new MemoryStream();
						int read;

						while((read = ns.Read(bytes, 0, bytes.Length)) > 0)
						{
							ms.Write(bytes, 0, read);
						}

                        // The terminate message that Stop sends is not data.
                        if(this.Running)
                        {
                            lock(this.m_lock)
                            {
                                // Only one payload is held: if Update has not taken the last one,
                                // an error is logged and it is replaced.
                                if(this.m_data != null)
                                UnityEngine.Debug.LogError("TextureData Must be NULL");
                                this.m_data = ms;
                            }
                        }
					}

					client.Close();
				}
				catch
				{
					/* Could get the socket close exception... */
				}
			}

		}
		catch(Exception e)
		{
			UnityEngine.Debug.LogErrorFormat("Socket server on port {0} stopped: {1}", this.Port, e.Message);
		}
		finally
		{
			listener.Stop();
		}

		// Also reached after a listener failure, so Start can be called again once Stop has
		// cleared the thread.
		this.Running = false;
	}

	/// <summary>
	/// Resolves the host and returns the first socket that connects, or null if none do.
	/// </summary>
	private static Socket ConnectSocket(string server, int port)
	{
		Socket ret = null;

		foreach(IPAddress address in Dns.GetHostEntry(server).AddressList)
		{
			IPEndPoint endPoint = new IPEndPoint(address, port);
			Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

			socket.Connect(endPoint);

			if(socket.Connected)
			{
				ret = socket;
				break;
			}
		}

		return ret;
	}

	private Thread m_thread = null;
	private MemoryStream m_data;
}
}
