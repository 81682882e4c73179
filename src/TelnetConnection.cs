using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace KaleidescapeMediaInterface
{
    /// <summary>
    /// A plain TCP line connection to the player; the player negotiates nothing.
    /// </summary>
    public class TelnetConnection
    {
        TcpClient tcpSocket;
        int TimeOutMs = 100;

        /// <summary>
        /// Throws when the host can't be reached.
        /// </summary>
        public TelnetConnection(string Hostname, int Port)
        {
            tcpSocket = new TcpClient(Hostname, Port);
        }

        public bool IsConnected
        {
            get { return tcpSocket.Client != null && tcpSocket.Connected; }
        }

        public void WriteLine(string cmd)
        {
            byte[] buf = Encoding.ASCII.GetBytes(cmd + "\n");
            lock (tcpSocket)
            {
                tcpSocket.GetStream().Write(buf, 0, buf.Length);
            }
        }

        /// <summary>
        /// Returns what has arrived, waiting up to TimeOutMs for it; "" when nothing has.
        /// </summary>
        public string Read()
        {
            var sb = new StringBuilder();
            var buf = new byte[4096];
            for (int waited = 0; waited < TimeOutMs && tcpSocket.Available == 0; waited += 10)
            {
                Thread.Sleep(10);
            }
            while (tcpSocket.Available > 0)
            {
                int n = tcpSocket.GetStream().Read(buf, 0, buf.Length);
                sb.Append(Encoding.ASCII.GetString(buf, 0, n));
            }
            return sb.ToString();
        }

        public void disconnect()
        {
            tcpSocket.Close();
        }
    }
}
