using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security;
using System.Text;

using Soldebex.GT.Database;
using LogLevel = Soldebex.GT.Logs.LogLevel;

namespace Soldebex.GT.TcpServer
{
	/// <summary>
	/// Main Tcp Server Thread
	/// listens to Tcp and fills Tcp Command Queue
	/// Processes Tcp Command Queue
	/// </summary>
	class GtTcpServer
	{
		/// <summary>
		/// Exit code when the listener cannot be started
		/// </summary>
		public const int TCP_ERROR_CANNOTSTART = 1000;

		/// <summary>
		/// Flag: Receive has been stopped
		/// </summary>
		private bool m_Stopped;
		public bool Stopped {
			get { return m_Stopped; }
		}

		/// <summary>
		/// The order in EventArray must match EVENT_NEWITEM and EVENT_EXITTHREAD. The exit event is
		/// manual-reset so it stays set for both the producer's polling and the consumer's WaitAny.
		/// The new-item event is auto-reset, so one Set wakes one wait.
		/// </summary>
		class SyncEvents : IDisposable
		{
			public SyncEvents()
			{
				m_NewItemEvent = new AutoResetEvent( false );
				m_ExitThreadEvent = new ManualResetEvent( false );
				m_EventArray = new WaitHandle[2];
				m_EventArray[0] = m_NewItemEvent;
				m_EventArray[1] = m_ExitThreadEvent;
			}
			public void Dispose()
			{
				for (int i=0; i<m_EventArray.Length; i++) {
					WaitHandle hdl = m_EventArray[i];
					if (hdl != null) {
						hdl.Close();
					}
					m_EventArray[i] = null;
				}
			}
			public EventWaitHandle ExitThreadEvent {
				get { return m_ExitThreadEvent; }
			}
			public EventWaitHandle NewItemEvent {
				get { return m_NewItemEvent; }
			}
			public WaitHandle[] EventArray {
				get { return m_EventArray; }
			}
			/// <summary>
			/// Event Tcp Command available
			/// </summary>
			private EventWaitHandle m_NewItemEvent;
			/// <summary>
			/// Event close soldebex_resserver
			/// </summary>
			private EventWaitHandle m_ExitThreadEvent;
			/// <summary>
			/// Array of Events
			/// </summary>
			private WaitHandle[] m_EventArray;
			/// <summary>
			/// event arrays index definitions
			/// </summary>
			public const int EVENT_NEWITEM = 0;
			public const int EVENT_EXITTHREAD = 1;
		}

		/// <summary>
		/// Listener for commands on the configured port
		/// </summary>
		private TcpListener m_Listener;

		/// <summary>
		/// Queue of cmds to process
		/// </summary>
		private readonly Queue<TcpClient> m_Queue = new Queue<TcpClient>();

		/// <summary>
		/// Producer thread which listens to Tcp and fills Tcp Command Queue
		/// </summary>
		private Thread m_ProducerThread;
		/// <summary>
		/// Consumer thread which reads command queue and processes commands
		/// </summary>
		private Thread m_ConsumerThread;
		/// <summary>
		/// Synchonization events
		/// </summary>
		private SyncEvents m_SyncEvents;

		/// <summary>
		/// Command threads
		/// </summary>
		private readonly List<Thread> m_CommandsThreads = new List<Thread>();
		private static object threadLock = new Object();

		/// <summary>
		/// Last updated time of clients data
		/// </summary>
		private static Dictionary<GtClientDisplayRefreshTab, DateTime> m_DicDiplayRefresh = new Dictionary<GtClientDisplayRefreshTab, DateTime>();
		private static object thisLock = new Object();
		private static bool m_Initialized = false;

		/// <summary>
		/// Name of the response dump file
		/// </summary>
		private const String DUMP_RESPONSE_FILENAME = "Reponses.txt";
		/// <summary>
		/// Name of the commands dump file
		/// </summary>
		private const String DUMP_COMMAND_FILENAME = "Commands.txt";

		/// <summary>
		/// Size of Tcp listen read buffer in ko
		/// </summary>
		private const int READ_BUFF_SIZE_KO = 16;

		/// <summary>
		/// Invalid command number
		/// </summary>
		private const int INVALID_COMMAND = -1;
		
		/// <summary>
		/// Listen for commands on the specified port.
		/// </summary>
		public GtTcpServer (string AServerInterface, int APort, SslProtocols ASslProtocol, string ACertFile, string ACertpwd, bool ASslVerify)
		{
			m_SslVerify = ASslVerify;
			m_SslProtocol = ASslProtocol;
			// ssl2, ssl3 are not allowed anymore (NET4)
			if (m_SslProtocol == SslProtocols.Ssl2 || m_SslProtocol == SslProtocols.Ssl3)
				m_SslProtocol = SslProtocols.Tls;
			// let exceptions be catched by Main
			if (m_SslProtocol != SslProtocols.None) {
				// Create the new X509 certificate.
				m_ServerCertificate = new X509Certificate2(ACertFile, EncryptionHelper.Decrypt(ACertpwd));
			}

			IPAddress addr;
			if (string.IsNullOrEmpty(AServerInterface)) {
				// check listen ipv4 and ipv6
				if (Socket.OSSupportsIPv6 && Environment.OSVersion.Version.Major >= 6) {
					addr = IPAddress.IPv6Any;
				} else {
					addr = IPAddress.Any;
				}
			} else {
				addr = IPAddress.Parse(AServerInterface);
			}
			m_Listener = new TcpListener(addr, APort);

			if (string.IsNullOrEmpty(AServerInterface) && Socket.OSSupportsIPv6 && Socket.OSSupportsIPv4 && Environment.OSVersion.Version.Major >= 6) {
				// dual mode if os supports
				m_Listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);
			}

			InitDicDiplayRefresh();
		}

		private static void DumpStringToFile( String AFileName, String AString )
		{
		}
		private static void DumSSLToFile( String AFileName, SslStream ASSLStream )
		{
		}

		/// <summary>
		/// returns a string representing client display refresh
		/// </summary>
		/// <param name="ARefresh">client display "tab" to refresh</param>
		/// <returns>zulu time string of the last refresh</returns>
		public static string GetDiplayRefresh( GtClientDisplayRefreshTab ARefresh )
		{
			lock (thisLock) {
				// Throws KeyNotFoundException for any tab not added in InitDicDiplayRefresh.
				return ConvertUtils.AsZuluStr(m_DicDiplayRefresh[ARefresh]);
			}
		}
		
		/// <summary>
		/// sets last refreshed time of displays of clients from command arguments
		/// </summary>
		/// <param name="ACmd">command to take the display refresh instructions from</param>
		public static void SetDiplayRefreshFromCmd( GtCommand ACmd )
		{
			lock (thisLock) {
				DateTime now = DateTime.UtcNow;
				foreach( GtClientDisplayRefreshTab refreshTab in ACmd.GetDisplayRefreshTab() ) {
					if( refreshTab != GtClientDisplayRefreshTab.None ) {
						m_DicDiplayRefresh[ refreshTab ] = now;
					}
				}
			}
		}

		/// <summary>
		/// initialize all display refresh time to current time, to prevent initial false refresh from client
		/// </summary>
		private static void InitDicDiplayRefresh()
		{
			// Dictionary.Add throws on a duplicate key, so the table is filled only once even if a
			// second server is constructed.
			if (!m_Initialized) {
				m_Initialized = true;
				DateTime now = DateTime.UtcNow;
				m_DicDiplayRefresh.Add(GtClientDisplayRefreshTab.Models, now);
				m_DicDiplayRefresh.Add(GtClientDisplayRefreshTab.Actions, now);
				m_DicDiplayRefresh.Add(GtClientDisplayRefreshTab.Campaigns, now);
				m_DicDiplayRefresh.Add(GtClientDisplayRefreshTab.Historique, now);
				m_DicDiplayRefresh.Add(GtClientDisplayRefreshTab.Messages, now);
				// None is stored so lookups with it do not throw. SetDiplayRefreshFromCmd never
				// updates it.
				m_DicDiplayRefresh.Add(GtClientDisplayRefreshTab.None, now);
			}
		}

		private static void AddCertificateErrorsToLog(LogLevel ALevel, X509ChainStatus[] AChainStatus, SslPolicyErrors ASSLPolicyErrors)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(string.Format("Remote certificate error: {0}", ASSLPolicyErrors));
			if (AChainStatus != null) {
				foreach (X509ChainStatus cs in AChainStatus) {
					if (!string.IsNullOrEmpty(cs.StatusInformation))
						sb.AppendLine(cs.StatusInformation);
				}
			}
			GTEnvironment.Instance.AddToLog(ALevel, sb.ToString());
		}
		
		/// <summary>
		/// These settings are static and shared by all instances. Each constructor overwrites them.
		/// </summary>
		private static X509Certificate2 m_ServerCertificate = null;
		private static SslProtocols m_SslProtocol = SslProtocols.None;
		private static bool m_SslVerify = false;
		/// <summary>
		/// Ssl Client Certificate validation
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="certificate"></param>
		/// <param name="chain"></param>
		/// <param name="sslPolicyErrors"></param>
		/// <returns></returns>
		private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			lock (thisLock) {
				// With verification off, every certificate is accepted.
				if (!m_SslVerify || sslPolicyErrors == SslPolicyErrors.None)
					return true;
				
				// Only an exact chain-errors value is accepted, with a warning. Name mismatch, a
				// missing certificate, or chain errors combined with another flag are rejected and
				// logged as an error.
				if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors) {
					if (chain != null) {
						AddCertificateErrorsToLog(LogLevel.Warning, chain.ChainStatus, sslPolicyErrors);
					}
					return true;
				} else {
					if (chain != null) {
						AddCertificateErrorsToLog(LogLevel.Error, chain.ChainStatus, sslPolicyErrors);
					}
					return false;
				}
			}
		}
		
		/// <summary>
		/// Starts socket server threads to ready for receiving of commands via TCP/IP.
		/// </summary>
		public void Start()
		{
			try {
				string sConnectError;
				
				// Sessions and limbo history are cleared in one transaction before the threads
				// start. A failure is logged and startup continues.
				DB _ADB = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.calDBParams, true, out sConnectError );
				if (_ADB != null) {
					try {
						_ADB.BeginTransaction();
						Session.CleanupAllSessions(_ADB);
						Soldebex.GT.TcpServer.Commands.GtCommandDeleteHisto.CleanupInLimbo(_ADB);
						_ADB.CommitTransaction();
					} finally {
						_ADB.Disconnect();
					}
				} else {
					GTEnvironment.Instance.AddToLog( LogLevel.Error, "Cannot connect to GTServer Database : " + sConnectError);
				}
				
			} catch (Exception e) {
				GTEnvironment.Instance.AddToLog( LogLevel.Error, "Cannot delete limbo history: {0}", e.Message);
			}
			
			// delete logs
			IOUtils.DeleteFile(GTEnvironment.Instance.Config.Dirs.TmpDir + "\\" + GtTcpServer.DUMP_RESPONSE_FILENAME);
			IOUtils.DeleteFile(GTEnvironment.Instance.Config.Dirs.TmpDir + "\\" + GtTcpServer.DUMP_COMMAND_FILENAME);

			m_Stopped = false;

			m_SyncEvents = new SyncEvents();
			m_ProducerThread = new Thread(new ThreadStart(ProducerThreadProc));
			m_ConsumerThread = new Thread(new ThreadStart(ConsumerThreadProc));
			
			m_ProducerThread.Start();
			m_ConsumerThread.Start();
		}

		/// <summary>
		/// Stops the server threads, waits for running commands and answers pending clients
		/// </summary>
		public void Stop()
		{
			// Set before stopping the listener, so the Accept exception this causes is not logged
			// as an error.
			m_Stopped = true;
			m_Listener.Stop();
			m_SyncEvents.ExitThreadEvent.Set();
			GTEnvironment.Instance.AddToLog( LogLevel.Debug, "Queue pending  {0}", m_Queue.Count );
			// Both threads are joined before the command-thread list is copied, so no new command
			// thread can be added after the copy.
			m_ProducerThread.Join();
			GTEnvironment.Instance.AddToLog( LogLevel.Debug, "Producer thread joined" );
			m_ConsumerThread.Join();
			GTEnvironment.Instance.AddToLog( LogLevel.Debug, "Consumer thread joined" );

			List<Thread> pendingThreads;
			lock( threadLock ) {
				// A copy is taken because finishing threads remove themselves from the list while
				// they are being joined.
				pendingThreads = new List<Thread>( m_CommandsThreads );
			}
			if (pendingThreads.Count > 0) {
				GTEnvironment.Instance.AddToLog( LogLevel.Debug, "{0} command threads pending...", pendingThreads.Count );
				for (int i = 0; i < pendingThreads.Count; i++) {
					pendingThreads[i].Join();
					GTEnvironment.Instance.AddToLog( LogLevel.Debug, "{0} command threads pending...", pendingThreads.Count - i );
				}
				GTEnvironment.Instance.AddToLog( LogLevel.Debug, "Command Threads done." );
				lock( threadLock ) {
					m_CommandsThreads.Clear();
				}
			}

			GtCommandManager.StopASynch();
			m_ProducerThread = null;
			m_ConsumerThread = null;
			// The handles are closed only after both threads that wait on them have ended.
			m_SyncEvents.Dispose();
			GTEnvironment.Instance.AddToLog( LogLevel.Debug, "SyncEvents closed, pending: {0}", m_Queue.Count );

			// answer clients still waiting in queue
			while (m_Queue.Count > 0) {
				TcpClient client = m_Queue.Dequeue();
				try {
					// Queued clients get "NPR". Command number -1 keeps SendResponse from logging.
					// Errors are ignored so one broken client does not stop the others from being
					// answered.
					SendResponse( GetCliStream( client, m_ServerCertificate, m_SslVerify, m_SslProtocol ), "NPR", -1, null );
				} catch {
				} finally {
					if (client.Connected) {
						client.Close();
					}
				}
			}
		}
		
		/// <summary>
		/// Producer thread: Fills Tcp Command Queue from Tcp Listener Thread
		/// </summary>
		private void ProducerThreadProc()
		{
			try {
			
			GTEnvironment.Instance.AddToLog( LogLevel.Info, "Listening {0}" , m_Listener.LocalEndpoint.ToString() );
			
			try {
				m_Listener.Start();
			} catch (System.Net.Sockets.SocketException se) {
				GTEnvironment.Instance.AddToLog( LogLevel.Error,
					"Cannot start server: {0}\r\nService stopped.", se.Message );
				// If the port cannot be bound, the whole process exits with TCP_ERROR_CANNOTSTART.
				System.Environment.Exit(TCP_ERROR_CANNOTSTART);
				return;
			}
			
			while( !m_SyncEvents.ExitThreadEvent.WaitOne(0,false) ) {
				TcpClient client = null;
				try {
					client = m_Listener.AcceptTcpClient();
				} catch (System.Exception e) {
					if (!m_Stopped)
						GTEnvironment.Instance.AddToLog(LogLevel.Error, "Listener exception: {0}", e.Message);
					// Any Accept failure ends the producer. Stop relies on this, since stopping
					// the listener unblocks Accept with an exception.
					return;
				}
					
				lock( ((ICollection)m_Queue).SyncRoot ) {
					GTEnvironment.Instance.AddToLog( LogLevel.Tcp, "Enqueue incoming {0}" , client.Client.RemoteEndPoint.ToString() );
					m_Queue.Enqueue( client );
					m_SyncEvents.NewItemEvent.Set();
				}
			}
			
			} finally {
				m_Listener.Stop();
				GTEnvironment.Instance.AddToLog( LogLevel.Info, "TcpListener stopped." );
			}
		}

		/// <summary>
		/// Sends a response to the client (and logs the response)
		/// </summary>
		/// <param name="AResponse">response</param>
		private static void SendResponse( Stream AClientStream, String AResponse, int ACmdNum, GtCommand ACmd)
		{
			byte[] _response = System.Text.Encoding.UTF8.GetBytes(AResponse);
			// The length prefix counts UTF-8 bytes, not characters. Example: "é" sends length 2.
			byte[] _responsesize = BitConverter.GetBytes( _response.Length );
			AClientStream.Write(_responsesize, 0, _responsesize.Length );
			AClientStream.Write(_response, 0, _response.Length );
			AClientStream.Flush();

			if (ACmdNum > 0) {
				DumpStringToFile( GTEnvironment.Instance.Config.Dirs.TmpDir + "\\" + GtTcpServer.DUMP_RESPONSE_FILENAME, ACmdNum.ToString() + System.Environment.NewLine + AResponse );
				String s = String.Format( "Response to command {0}", ACmdNum );
				if (ACmd != null && ACmd.Session != null) {
					s = s + String.Format( " session {0} user {1}", ACmd.Session.Id, ACmd.Session.User.Login );
				}
				s = s + ": ";
				// Only the text before the first tab, the status, is logged.
				int ind = AResponse.IndexOf( '\t' );
				if( ind < 0 ) {
					s = s + AResponse;
				} else {
					s = s + AResponse.Remove( ind );
				}
				GTEnvironment.Instance.AddToLog( LogLevel.Info, s );
			}
		}
		
		/// <summary>
		/// Command thread: dequeues new commands from Tcp Command Queue and processes them
		/// </summary>
		private void ConsumerThreadProc()
		{
			while( !m_SyncEvents.ExitThreadEvent.WaitOne(0,false) ) {
				TcpClient Client = null;
				lock( ((ICollection)m_Queue).SyncRoot ) {
					if( m_Queue.Count > 0 ) {
						Client = m_Queue.Dequeue();
						GTEnvironment.Instance.AddToLog( LogLevel.Tcp, "Dequeue incoming {0}" , Client.Client.RemoteEndPoint.ToString() );
					}
				}
				
				if( Client == null ) {
					// The producer enqueues and sets the event under the same lock that was just
					// released. An item that arrives after the empty check leaves the event set,
					// so this wait returns at once.
					int ind = WaitHandle.WaitAny( m_SyncEvents.EventArray );
					if( ind == SyncEvents.EVENT_EXITTHREAD ) {
						break;
					}
				} else {
					if (m_Stopped) {
						return;
					} else {
						// Each client runs on its own thread, which receives itself as the
						// parameter so it can remove itself from the list. It is added under the
						// lock before Start, so the removal cannot come before the add.
						Thread thrd = new Thread(new ParameterizedThreadStart( (parameter) =>
						                                                      { ProcessClient( Client );
							lock( threadLock ) {
								m_CommandsThreads.Remove( (Thread)parameter );
							} } ) ); // always keep reference of which thread is running
						lock( threadLock ) {
							m_CommandsThreads.Add( thrd );
						}
						thrd.Start( thrd ); // this parameter removes itself from cmd threads when finished running
					}
				}
			}
		}

		/// <summary>
		/// gets the incoming commands stream from the client
		/// </summary>
		/// <param name="AClient"></param>
		/// <param name="ACertificate"></param>
		/// <param name="ASslVerify"></param>
		/// <param name="AProtocol"></param>
		/// <returns>a NetworkStream or an SSLStream</returns>
		private static Stream GetCliStream( TcpClient AClient, X509Certificate2 ACertificate, bool ASslVerify, SslProtocols AProtocol )
		{
			if( AProtocol == SslProtocols.None ) {
				NetworkStream result = AClient.GetStream();
				// Configured timeouts are in seconds. Example: 30 becomes 30000 ms.
				result.ReadTimeout = GTEnvironment.Instance.Config.TcpReadTimeout * 1000;
				result.WriteTimeout = GTEnvironment.Instance.Config.TcpWriteTimeout * 1000;
				return result;
			} else {
				SslStream result = new SslStream(AClient.GetStream(), false, new RemoteCertificateValidationCallback( ValidateRemoteCertificate ) );
				result.ReadTimeout = GTEnvironment.Instance.Config.TcpReadTimeout * 1000;
				result.WriteTimeout = GTEnvironment.Instance.Config.TcpWriteTimeout * 1000;
				// The handshake runs here, on the calling thread. A client certificate is
				// requested only when ASslVerify is set, and revocation is checked.
				result.AuthenticateAsServer( ACertificate, ASslVerify, AProtocol, true );
				DumSSLToFile( GTEnvironment.Instance.Config.Dirs.TmpDir + "\\" + GtTcpServer.DUMP_COMMAND_FILENAME, result );
				return result;
			}
		}
		
		/// <summary>
		/// returns the command number from a buffer or -1 if not valid
		/// </summary>
		/// <param name="buffer">buffer containing command number followed by a non digit</param>
		/// <param name="maxSize">size of buffer to scan</param>
		/// <param name="tabPos">position of first tab</param>
		/// <returns></returns>
		private int GetCommandNumber( byte[] buffer, int maxSize, out int tabPos )
		{
			// Parses leading ASCII digits. Example: "12\tabc" returns 12 with tabPos 2. "0\t…", a
			// leading tab, or any other non-digit returns -1. Values above 65536 are rejected, so
			// cmdNum*10+9 cannot overflow int.
			int cmdNum = 0;
			tabPos = -1;
			
			for(int pos = 0; pos < maxSize; pos++) {
				byte b = buffer[pos];
				if( b >= (byte)'0' && b <= (byte)'9' ) {
					cmdNum *= 10;
					cmdNum += b - (byte)'0';
					if( cmdNum > 65536 ) {
						return -1;
					}
				} else {
					if( b == (byte)'\t' && cmdNum > 0 ) {
						tabPos = pos;
						return cmdNum;
					}
					return -1;
				}
			}
			
			// No non-digit found within maxSize: the number is returned with tabPos still -1.
			if( cmdNum == 0 ) {
				return -1;
			} else {
				return cmdNum;
			}
		}
		
		/// <summary>
		/// grows the buffer as data arrives, up to the announced size
		/// </summary>
		private static void EnsureCapacity( ref byte[] ABuf, int ANeeded, int AMax )
		{
			if (ANeeded > ABuf.Length) {
				// Doubles the buffer, but never below the amount needed and never above the
				// announced size. Example for size 40000: 16384, then 32768, then 40000.
				int newLen = (int)Math.Min((long)AMax, Math.Max((long)ANeeded, (long)ABuf.Length * 2));
				Array.Resize(ref ABuf, newLen);
			}
		}

		/// <summary>
		/// Processes a client connection
		/// </summary>
		/// <param name="AParam"></param>
		private void ProcessClient( Object AParam )
		{
			Stream clientStream = null;
			TcpClient Client = (TcpClient)AParam;

			try {

			// check if this address is allowed
			if( Client.Client.RemoteEndPoint is IPEndPoint ) {
				string strAddress = ((IPEndPoint)Client.Client.RemoteEndPoint).Address.ToString();
				// A denied address is logged and closed before any TLS handshake, with no
				// response.
				if(!HostAllow.Allow(strAddress)) {
					string s = String.Format("Access denied to {0}", strAddress);
					GTEnvironment.Instance.AddToLog(LogLevel.Error, s);
					return;
				}
			}

			clientStream = GetCliStream( Client, m_ServerCertificate, m_SslVerify, m_SslProtocol );
			
			byte[] buf = new byte[READ_BUFF_SIZE_KO*1024];
			byte[] ssize = new byte[4]; // nombre d'octets devant composer la commande
			
			PerfCounter stopWatch = new PerfCounter();
						
			// on lit ds la websock 4 octets pennant la taille de la commande a venir
			if( clientStream.Read(ssize,0, ssize.Length) == 0 ) {
				return;
			}
			int size = System.BitConverter.ToInt32(ssize, 0); // on recupere dans size la taille de la commande
			if( size < 0 ) {
				GTEnvironment.Instance.AddToLog( LogLevel.Error, "Invalid stream size: {0}" , size );
				return;
			}
			
			// The command number must be found within the first 32 bytes, or within the whole
			// payload if it is shorter.
			int headSize = size <= 32 ? size : 32;
			// Starts at most one read buffer long and grows as data arrives, so a large announced
			// size does not allocate up front.
			byte [] cmdBuf = new byte[Math.Min(size, buf.Length)];
			int cmdNum = -1;
			int cmdTabPos = -1;
			int i = 0;
			int cmdBufPos = 0;
			
			// on recupere la commande
			while( i < size ) {
				int nb = clientStream.Read(buf, 0, Math.Min(buf.Length, size - i));
				if (nb==0) {
					break;
				} else {
					// Only before the number is parsed: keep reading until the header bytes are
					// present, because a single Read may return fewer bytes.
					while (cmdNum == -1 && nb < headSize) {
						int more = clientStream.Read(buf, nb, headSize - nb);
						if (more == 0)
							break;
						nb += more;
					}
					if (cmdNum == -1 && nb >= headSize) {
						cmdNum = GetCommandNumber( buf, headSize, out cmdTabPos );
						if (cmdNum == -1) {
							string sHead = StringUtils.ReplaceControlChars( Encoding.Default.GetString(buf,0,headSize), '?', false ) + "...";
							GTEnvironment.Instance.AddToLog( LogLevel.Error, "Received malformed command {0}\nNot responding.", sHead );
							return;
						} else {
							// Only the text after the first tab is kept. Without a tab in the
							// header, the whole payload, digits included, is passed on.
							if (cmdTabPos > 0) {
								// remove command prefix
								EnsureCapacity(ref cmdBuf, cmdBufPos + nb-cmdTabPos-1, size);
								System.Array.Copy(buf, cmdTabPos+1, cmdBuf, cmdBufPos, nb-cmdTabPos-1);
								cmdBufPos += nb-cmdTabPos-1;
							} else {
								EnsureCapacity(ref cmdBuf, cmdBufPos + nb, size);
								System.Array.Copy(buf, 0, cmdBuf, cmdBufPos, nb);
								cmdBufPos += nb;
							}
						}
					} else {
						EnsureCapacity(ref cmdBuf, cmdBufPos + nb, size);
						System.Array.Copy(buf, 0, cmdBuf, cmdBufPos, nb);
						cmdBufPos += nb;
					}
				}
				i += nb;
			}
			
			// Covers a zero size and a stream that ended before the header was complete. No
			// response is sent.
			if (cmdNum == -1) {
				GTEnvironment.Instance.AddToLog( LogLevel.Error, "Received malformed command\nNot responding.");
				return;
			}
			
			// remove tab und numcmd prefix
			int cmdStrSize = cmdTabPos > 0 ? size-cmdTabPos-1 : size;
			// convert to string
			string cmdStr = Encoding.UTF8.GetString(cmdBuf,0, Math.Min(cmdStrSize, cmdBufPos)); 
			DumpStringToFile( GTEnvironment.Instance.Config.Dirs.TmpDir + "\\" + GtTcpServer.DUMP_COMMAND_FILENAME, cmdStr );
			
			GtCommand aCommand = GtCommandManager.GetCommand(cmdNum);
			
			try {
				if (aCommand == null)
					throw new EGtCommandUkn(cmdNum);
				
				// store endpoint inside command for it to compare on disconnect
				if( Client.Client.RemoteEndPoint is IPEndPoint ) {
					aCommand.EndPoint = (IPEndPoint)Client.Client.RemoteEndPoint;
				}
				
				// execute command in main thread
				if (aCommand is GtCommandNoSessionCheck) {
					string sResponse = GtCommandManager.ExecuteCommand(aCommand, cmdStr);
					SendResponse( clientStream, sResponse, cmdNum, null );
					stopWatch.Point();
					GTEnvironment.Instance.AddToLog( LogLevel.Timings, "Processing command {0} took {1:0.00} ms.", cmdNum, stopWatch.GetMSec() );
				} else {
					// set session and permissions and demo conditions
					aCommand.SetAndCheckSession(cmdStr);
					
					GTEnvironment.Instance.AddToLog(LogLevel.Info, "Processing command {0} session {1} user {2}", cmdNum, aCommand.Session.Id, aCommand.Session.User.Login);
					
					if (aCommand is GtCommandAsynchronous) {
						// return ack and execute command in asynch thread
						long ackId = ((GtCommandAsynchronous)aCommand).PreExecute(cmdStr);
						SendResponse( clientStream, GtCommand.BuildResponse( "ACK", ackId.ToString() ), cmdNum, aCommand );
						GtCommandManager.ExecuteCommandASynch(aCommand, cmdStr);
					} else {
						// execute command in main thread
						string sResponse = GtCommandManager.ExecuteCommand(aCommand, cmdStr);
						SendResponse( clientStream, sResponse, cmdNum, aCommand );
						stopWatch.Point();
						GTEnvironment.Instance.AddToLog( LogLevel.Timings, "Processing command {0} took {1:0.00} ms.", cmdNum, stopWatch.GetMSec() );
					}
				}
			} catch ( EGtException e ) {
				// Only EGtException produces an ERR response. Any other exception is only logged,
				// and the client gets no answer.
				SendResponse( clientStream, GtCommand.BuildResponse( "ERR", e.ErrCode().ToString(), e.Message ), cmdNum, aCommand );
				GTEnvironment.Instance.AddToLog( LogLevel.Error, String.Format( "{0}", e.Message ) );
				return;
			}
				
			} catch (Exception e) {
				GTEnvironment.Instance.AddToLog(LogLevel.Error, "Client Handling Exception({0}): {1}\n{2}", e.GetType().ToString(), e.Message, e.StackTrace );
				if (e.InnerException != null) {
					GTEnvironment.Instance.AddToLog( LogLevel.Error, "Internal Exception({0}: {1}", e.InnerException.GetType().ToString(),  e.InnerException.Message );
				}
				return;
			} finally {
				// Closing the stream also closes the socket stream, because both stream types own
				// it.
				if (clientStream != null) {
					clientStream.Close();
					clientStream.Dispose();
				}
				if (Client != null && Client.Connected) {
					GTEnvironment.Instance.AddToLog(LogLevel.Info, "Connection to {0} closed", Client.Client.RemoteEndPoint.ToString());
					Client.Close();
				}
			}
		}
	}
}
