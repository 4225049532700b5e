/*
 * Listens for and sends UDP broadcast announcements so that servers on the local network learn
 * each other's paths. The abstract base holds the announced path, a pause counter and an optional
 * host, and maps Start, Stop, Pause and Continue onto overridable hooks; subclasses report a
 * discovered server through OnRegisterServer, which forwards it to the host. The socket subclass
 * opens its listener and announces itself in OnContinue, closes everything in OnPause, and handles
 * each datagram in a receive callback that arms the next receive after processing. Messages are
 * ASCII text starting with a fixed signature, followed by a command name and semicolon-separated
 * key=value arguments.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sage.Integration.Server.Model;
using Sage.Integration.Server.Feeds;
using System.Net.Sockets;
using System.Net;
using Sage.Integration.Server.Properties;
using System.Threading;

namespace Sage.Integration.Server
{
	/// <summary>
	/// Basic Server Registration
	/// </summary>
	internal abstract class ServerRegistrationProxy : IServerRegistrationProxy
	{
		private IServerRegistrationProxyHost  _oHost;
		private Uri                           _oPath;
		/// <summary>
		/// Pause depth; Interlocked keeps the increments, decrements and reads atomic across
		/// threads.
		/// </summary>
		private long                          _lPaused;

		protected ServerRegistrationProxy():this(null)
		{
		}

		protected ServerRegistrationProxy(IServerRegistrationProxyHost host)
		{
			Host = host;
		}

		#region IServerRegistrationProxy Members

		public Uri Path
		{
			get
			{
				return _oPath;
			}
		}

		public bool IsPaused
		{
			get
			{
				return (Interlocked.Read(ref _lPaused) > 0);
			}
		}

		public IServerRegistrationProxyHost Host
		{
			get
			{
				return _oHost;
			}
			set
			{
				_oHost = value;
			}
		}

		public void Start(Uri path, string[] args)
		{
			// The path is stored before OnStart because the socket subclass announces it there.
			_oPath = path;

			OnStart(args);
		}

		public void Stop()
		{
			OnStop();
		}

		public void Pause()
		{
			// Only the first of nested Pause calls runs OnPause, and only the Continue that brings
			// the count back to zero runs OnContinue. Example: Pause, Pause gives 2 with one
			// OnPause; Continue gives 1 and does nothing; Continue gives 0 and runs OnContinue. A
			// Continue with no matching Pause drops the count to -1, so the next Pause reaches 0,
			// not 1, and skips OnPause.
			if (Interlocked.Increment(ref _lPaused) ==1)
			{
				OnPause();
			}
		}

		public void Continue()
		{
			if (Interlocked.Decrement(ref _lPaused) == 0)
			{
				OnContinue();
			}
		}

		protected virtual void OnStart(string[] args)
		{
		}

		protected virtual void OnStop()
		{
		}

		protected virtual void OnPause()
		{
		}

		protected virtual void OnContinue()
		{
		}

		#endregion

		protected void OnRegisterServer(string path)
		{
			// Without a host, discovered servers are dropped silently.
			if (_oHost != null)
			{
				_oHost.OnRegisterServer(path);
			}
		}
	}

	/// <summary>
	/// Server Registration proxy that uses UDP based sockets
	/// </summary>
	internal class ServerRegistrationSocket : ServerRegistrationProxy
	{
		private Socket              _oSocket;
		private EndPoint            _oReceiveFromEndPoint;
		private byte[]              _oReceiveFromData;
		private AsyncCallback       _oReceiveFromCallback;
		private IDictionary<string,string>     _oReceiveFromArgs;
		/// <summary>
		/// This machine's addresses, refreshed on each OnContinue and used to ignore the node's own
		/// broadcasts.
		/// </summary>
		private IPAddress[]         _oLocalAddresses;
		private const string        TracePrefix = "Socket:";
		private const int           MaxDataSize = 256;
		private const string        BroadcastAddress = "192.168.1.255";
		private const string        PathArgument = "path";

		public ServerRegistrationSocket() : this(null)
		{
		}

		public ServerRegistrationSocket(IServerRegistrationProxyHost host):base(host)
		{
		}

		#region ServerRegistrationProxy Members

		protected override void OnStart(string[] args)
		{
			base.OnStart(args);

			// Start opens the listener by the same route as resuming from a pause.
			OnContinue();
		}

		protected override void OnContinue()
		{
			try
			{
				// Get our list of local addresses
				_oLocalAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

				// Create socket to listen on
				_oSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

				// Setup receive from
				_oReceiveFromCallback = new AsyncCallback(Broadcast_ReceiveFrom);
				// Listens on every local IPv4 address at the configured registration port; the
				// announcement below targets that same port, so peers running this code receive
				// it.
				_oReceiveFromEndPoint = new IPEndPoint(IPAddress.Any,Settings.Default.ServerRegistrationPort);
				_oReceiveFromData     = new byte[MaxDataSize];
				_oReceiveFromArgs     = new Dictionary<string, string>();

				// Bind to the local address and start listening
				_oSocket.Bind(_oReceiveFromEndPoint);
				// The receive is armed before this node announces itself, and each callback arms
				// the next one.
				_oSocket.BeginReceiveFrom(_oReceiveFromData, 0, MaxDataSize, SocketFlags.None, ref _oReceiveFromEndPoint, _oReceiveFromCallback, null);

				// Register ourselves
				IDictionary<string,string> args = new Dictionary<string,string>();

				// The argument carries the path set by Start to peers, which pass it to
				// OnRegisterServer.
				args[PathArgument] = Path.ToString();

				byte[] data = Command.FormatSocketCommand(Command.Broadcast,args);

				Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				try
				{
					// The announcement goes both to the limited broadcast address and to a fixed
					// subnet broadcast address on the registration port; the Broadcast option must
					// be set on the socket before either send.
					IPEndPoint port = new IPEndPoint(IPAddress.Broadcast, Settings.Default.ServerRegistrationPort);
					IPEndPoint fallback = new IPEndPoint(IPAddress.Parse(BroadcastAddress), Settings.Default.ServerRegistrationPort);

					sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
					sender.SendTo(data,port);
					sender.SendTo(data, fallback);
				}
				finally
				{
					// The sender is closed after the two sends whether or not they succeed; only
					// the listener stays open.
					sender.Close();
				}

			}
			catch (Exception e)
			{
				// Trace any error
				Diagnostics.Trace.TraceError(Diagnostics.Category.Service, TracePrefix + string.Format("Exception caught in OnStartup - {0}", e.Message));
			}
		}

		protected override void OnStop()
		{
			// Stop calls OnPause directly, so it closes the socket without touching the pause
			// counter.
			OnPause();
		}

		protected override void OnPause()
		{
			if (_oSocket != null)
			{
				try
				{
					// Close socket
					_oSocket.Close();
				}
				catch (Exception e)
				{
					// Trace any error
					Diagnostics.Trace.TraceError(Diagnostics.Category.Service, TracePrefix + string.Format("Exception caught during Broadcast Socket close - {0}", e.Message));
				}

				// Free associated elements
				_oReceiveFromArgs = null;
				// Nulling these fields lets a pending callback, which completes once the socket
				// closes, detect the shutdown and return without arming another receive.
				_oReceiveFromData = null;
				_oReceiveFromEndPoint = null;
				_oReceiveFromCallback = null;
				_oSocket = null;
			}

		}
		#endregion

		/// <summary>
		/// Receive Broadcast Announce
		/// </summary>
		private void Broadcast_ReceiveFrom(IAsyncResult asyncResult)
		{
			// Take local references as the socket may be closed on another thread
			Socket socket = _oSocket;
			byte[] receiveData = _oReceiveFromData;
			IDictionary<string,string> receiveArgs = _oReceiveFromArgs;
			AsyncCallback callback = _oReceiveFromCallback;
			// EndReceiveFrom replaces this placeholder with the sender's address.
			EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

			// Check for having already closed our socket
			if (socket == null || receiveData == null || receiveArgs == null || callback == null)
			{
				// Any null field means OnPause has run since this receive was armed.
				return;
			}

			// Get number of bytes received
			int dataReceived = 0;

			try
			{
				dataReceived = socket.EndReceiveFrom(asyncResult, ref remoteEndPoint);
			}
			catch (SocketException e)
			{
				Diagnostics.Trace.TraceError(Diagnostics.Category.Service, TracePrefix + string.Format("Exception caught during Broadcast receive - {0}", e.Message));
				// A socket error on one datagram is traced and listening resumes on the same
				// socket; any other exception ends the receive loop for this socket.
				BeginReceive(socket, receiveData, callback);
				return;
			}
			catch
			{
				// Closed, or a receive begun on a socket since replaced by Continue
				return;
			}

			// Ignore events from our own host
			string remoteIP = ((IPEndPoint)remoteEndPoint).Address.ToString();
			bool   isLocalAddress = false;

			// Compares the sender with every local address as text, so this node's own broadcast,
			// which it also receives, is not registered as a remote server.
			foreach (IPAddress local in _oLocalAddresses)
			{
				if (local.ToString() == remoteIP)
				{
					isLocalAddress = true;
				}
			}
			if (isLocalAddress == false)
			{
				// Get buffer contents
				receiveArgs.Clear();
				// The next receive is armed only after this callback finishes, so one callback
				// runs at a time per socket and the shared dictionary is cleared and refilled by a
				// single datagram.
				string command = Command.GetCommand(receiveData, dataReceived, receiveArgs);

				// Process it if we recognize it
				if (command == Command.Broadcast)
				{
					if (receiveArgs.ContainsKey(PathArgument))
					{
						// A broadcast with no path argument is ignored.
						OnRegisterServer(receiveArgs[PathArgument]);
					}
				}
				else
				{
					// Unsigned or unknown messages are logged as ASCII text at debug level.
					Diagnostics.Debug.TraceInformation(Diagnostics.Category.Service, string.Format("Socket:Received unknown command {0}", ASCIIEncoding.ASCII.GetString(receiveData, 0, dataReceived)));
				}
			}

			// Wait for another broadcast announcement
			BeginReceive(socket, receiveData, callback);
		}

		private static void BeginReceive(Socket socket, byte[] data, AsyncCallback callback)
		{
			try
			{
				EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
				// BeginReceiveFrom needs a fresh placeholder endpoint by reference; a socket
				// already closed raises ObjectDisposedException, which ends the loop quietly.
				socket.BeginReceiveFrom(data, 0, MaxDataSize, SocketFlags.None, ref remoteEndPoint, callback, null);
			}
			catch (ObjectDisposedException)
			{
			}
			catch (SocketException e)
			{
				Diagnostics.Trace.TraceError(Diagnostics.Category.Service, TracePrefix + string.Format("Exception caught during Broadcast receive - {0}", e.Message));
			}
		}

		private static class Command
		{
			/// <summary>
			/// Every message must begin with this exact prefix; GetCommand returns null for
			/// anything else.
			/// </summary>
			private const string Signature = "sageintegrationframeworkv1:";

			public const string Broadcast = "broadcast";

			public static string FormatCommand(string command, IDictionary<string, string> args)
			{
				// Example: command broadcast with args {path=P} gives the signature followed by
				// broadcast;path=P. Values are written as given, so a ; or = inside a value
				// changes how GetCommand splits it.
				string message = Signature + command;

				if (args != null && args.Count > 0)
				{
					foreach (KeyValuePair<string, string> pair in args)
					{
						message += string.Format(";{0}={1}", pair.Key, pair.Value);
					}
				}
				return message;
			}
			
			public static string FormatCommand(string command)
			{
				return FormatCommand(command, null);
			}
			
			public static byte[] FormatSocketCommand(string command,IDictionary<string,string> args)
			{
				// ASCII encoding turns characters outside ASCII into question marks.
				return ASCIIEncoding.ASCII.GetBytes(FormatCommand(command,args));
			}

			public static byte[] FormatSocketCommand(string command)
			{
				return ASCIIEncoding.ASCII.GetBytes(FormatCommand(command));
			}

			public static string GetCommand(string data)
			{
				return GetCommand(data,null);
			}

			public static string GetCommand(byte[] data,int received)
			{
				return GetCommand(data,received,null);
			}

			public static string GetCommand(byte[] data,int received,IDictionary<string,string> args)
			{
				return GetCommand(ASCIIEncoding.ASCII.GetString(data, 0, received),args);
			}

			public static string GetCommand(string data,IDictionary<string,string> args)
			{
				// Ignore anything without our signature
				if (data.Length > Signature.Length)
				{
					if (data.StartsWith(Signature))
					{
						// Parse out command and args returning just command

						string message = data.Substring(Signature.Length);
						// items[0] is the command name; every later item is an argument.
						string[] items = message.Split(';');

						// Populate arg collection
						if (args != null)
						{
							for (int i = 1; i < items.Length;i++)
							{
								// The key is the text before the first = and the value only the
								// text up to a second =, so path=a=b yields key path and value a.
								// An item with no = maps its key to null, and a repeated key keeps
								// its last value.
								string[] arg = items[i].Split('=');
								if (arg.Length == 1)
								{
									args[arg[0]] = null;
								}
								else
								{
									args[arg[0]] = arg[1];
								}
							}
						}
						return items[0];
					}
				}
				// Null never equals Command.Broadcast, so the caller logs such data as an unknown
				// command.
				return null;
			}
		}
	}

}
