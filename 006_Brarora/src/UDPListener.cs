/*
 * Receives UDP datagrams on one port on a background thread and passes each one, decoded as UTF-8
 * text, to the main form's m_delegatesetInstState on the form's UI thread. StartListener opens the
 * socket and starts the thread; StoptListener closes the socket, which ends the blocking receive
 * and so the thread.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Brarora
{
    public class UDPListener
    {
        private UdpClient      m_UDPlistener;
        private IPEndPoint     m_EP;
        private string         m_Instance;
        private int            m_Port;
        private bool           m_Running;
        private Thread         m_ListenThread;
        private frmMain        MyfrmMain;


		public UDPListener(frmMain AfrmMain, string AInstance, int Aport) {
			MyfrmMain = AfrmMain;
			m_Instance = AInstance;
			m_Port = Aport;
		}

        /// <summary>
        /// Any exception while opening the port or starting the thread is caught and discarded, and
        /// the thread is not started.
        /// </summary>
        public void StartListener()
        {
            try
            {
                m_UDPlistener = new UdpClient(m_Port);
                new IPEndPoint(IPAddress.Loopback, m_Port);

                m_ListenThread = new Thread(new ThreadStart(ListenThreadProc));
                // Background thread, so it does not keep the process alive on exit.
                m_ListenThread.IsBackground = true;

                m_Running = true;
                m_ListenThread.Start();
            }
            catch
            { }
        }

        public void StoptListener()
        {
            if (m_Running)
            {
                m_Running = false;
                // now abort Any Recv()
                m_UDPlistener.Close();
            }
        }

        /// <summary>
        /// Port can only be changed while stopped; it applies at the next StartListener and returns
        /// false while running.
        /// </summary>
        public bool SettListenerPort(int Aport)
        {
            if (!m_Running)
            {
                m_Port = Aport;
                return true;
            }
            return false;

        }


        // Thread for receiving UDP packets
        // this method waits for incoming packet.
        private void ListenThreadProc()
        {
            try
            {
                while (true)
                {
                    Byte[] received_bytes = m_UDPlistener.Receive(ref m_EP);
                    string message = Encoding.UTF8.GetString(received_bytes, 0, received_bytes.Length);
                    // Invoke blocks until the form has handled the message, so datagrams are
                    // handled one at a time on the UI thread.
                    MyfrmMain.Invoke(MyfrmMain.m_delegatesetInstState, message);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return;
            }
            finally
            {
                if(m_UDPlistener != null)
                    m_UDPlistener.Close();
            }
        }
    }
}
