// Stand-in for a Kaleidescape movie player (a device, not rebuilt). It listens on 127.0.0.1 for any
// number of controllers at once and speaks the player's TCP control protocol from a list of movies,
// with a power state, screen, highlighted row and play state of its own. Commands that change the
// state are announced to every connected controller as events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;

namespace PlayerStandIn
{
    public class PlayerStandIn
    {
        private TcpListener listener;
        private List<Dictionary<string, string>> movies;
        private string coverUrl;
        private List<TcpClient> controllers = new List<TcpClient>();
        private bool power = true;
        private int screen = 1;
        private int row = 0;
        private int mode = 0;
        private int playingRow = 0;
        private int location = 0;
        private DateTime playStart;

        public PlayerStandIn(int port, string moviesFile)
        {
            movies = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(File.ReadAllText(moviesFile));
            coverUrl = new Uri(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(moviesFile)), "cover.png")).AbsoluteUri;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            var player = new PlayerStandIn(Convert.ToInt32(args[0]), args[1]);
            player.Start();
            Console.WriteLine("Player stand-in listening on 127.0.0.1:" + player.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            var accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        lock (controllers)
                        {
                            controllers.Add(client);
                        }
                        var serve = new Thread(() => this.serve(client));
                        serve.IsBackground = true;
                        serve.Start();
                    }
                }
                catch (SocketException)
                {
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (controllers)
            {
                foreach (var c in controllers)
                {
                    c.Close();
                }
                controllers.Clear();
            }
        }

        private void serve(TcpClient client)
        {
            try
            {
                var reader = new StreamReader(client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim() != "")
                    {
                        lock (controllers)
                        {
                            handle(client, line.Trim());
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (controllers)
            {
                controllers.Remove(client);
            }
            client.Close();
        }

        /// <summary>
        /// A command is "id/sequence/NAME:param:...:". Queries are answered to the asking controller
        /// under its id and sequence; changes are announced to all as events.
        /// </summary>
        private void handle(TcpClient client, string line)
        {
            var head = line.Split(new[] { '/' }, 3);
            if (head.Length < 3)
            {
                return;
            }
            var parts = head[2].Split(':');
            var name = parts[0].ToUpper();
            var param = parts.Length > 1 ? parts[1] : "";
            Func<string, string[], string> reply = (n, fields) => message(head[0], head[1], "000", n, fields);
            switch (name)
            {
                case "GET_DEVICE_INFO":
                    // Every field except the address is fixed in this stub, and the address is the
                    // loopback address it listens on; a real player reports values of its own and
                    // its network address.
                    send(client, reply("DEVICE_INFO", new[] { "07", "000000000001", "01", ((IPEndPoint)listener.LocalEndpoint).Address.ToString() }));
                    break;
                case "GET_DEVICE_TYPE_NAME":
                    send(client, reply("DEVICE_TYPE_NAME", new[] { "Movie Player Stand-In" }));
                    break;
                case "GET_FRIENDLY_NAME":
                    // Always "Theater" here, whereas a real player answers with the name it has
                    // been given.
                    send(client, reply("FRIENDLY_NAME", new[] { "Theater" }));
                    break;
                case "GET_DEVICE_POWER_STATE":
                    send(client, reply("DEVICE_POWER_STATE", powerFields()));
                    break;
                case "GET_SYSTEM_READINESS_STATE":
                    // This stub picks only ready (0) or idle (2) from the power flag. It never
                    // reports becoming_ready (1), which the protocol's numbering allows.
                    send(client, reply("SYSTEM_READINESS_STATE", new[] { power ? "0" : "2" }));
                    break;
                case "GET_UI_STATE":
                    send(client, reply("UI_STATE", uiFields()));
                    break;
                case "GET_PLAY_STATUS":
                    send(client, reply("PLAY_STATUS", playFields()));
                    break;
                case "GET_HIGHLIGHTED_SELECTION":
                    send(client, reply("HIGHLIGHTED_SELECTION", new[] { movies[row]["Content_handle"] }));
                    break;
                case "GET_CONTENT_DETAILS":
                    var movie = movies.FirstOrDefault(m => m["Content_handle"] == param);
                    if (movie == null)
                    {
                        send(client, message(head[0], head[1], "017", name, new string[0]));
                        break;
                    }
                    var details = new Dictionary<string, string>(movie);
                    details["Cover_URL"] = coverUrl;
                    details["HiRes_cover_URL"] = coverUrl;
                    var text = reply("CONTENT_DETAILS_OVERVIEW", new[] { details.Count.ToString(), param, "movies" });
                    var number = 0;
                    foreach (var field in details)
                    {
                        number++;
                        text += reply("CONTENT_DETAILS", new[] { number.ToString(), field.Key, field.Value });
                    }
                    send(client, text);
                    break;
                case "LEAVE_STANDBY":
                case "ENTER_STANDBY":
                    if (power != (name == "LEAVE_STANDBY"))
                    {
                        power = !power;
                        announce("DEVICE_POWER_STATE", powerFields());
                    }
                    break;
                case "GO_MOVIE_LIST":
                    setScreen(1);
                    break;
                case "UP":
                case "DOWN":
                case "PAGE_UP":
                case "PAGE_DOWN":
                    var step = (name.EndsWith("UP") ? -1 : 1) * (name.StartsWith("PAGE") ? 10 : 1);
                    var next = Math.Max(0, Math.Min(movies.Count - 1, row + step));
                    if (next != row)
                    {
                        row = next;
                        announce("HIGHLIGHTED_SELECTION", new[] { movies[row]["Content_handle"] });
                    }
                    break;
                case "PLAY":
                    if (mode == 0)
                    {
                        playingRow = row;
                        location = 0;
                    }
                    if (mode != 2)
                    {
                        playStart = DateTime.Now.AddSeconds(-location);
                        mode = 2;
                        setScreen(7);
                        announce("PLAY_STATUS", playFields());
                    }
                    break;
                case "PAUSE":
                    if (mode == 2)
                    {
                        location = (int)(DateTime.Now - playStart).TotalSeconds;
                        mode = 1;
                        announce("PLAY_STATUS", playFields());
                    }
                    break;
                case "STOP":
                    if (mode != 0)
                    {
                        mode = 0;
                        location = 0;
                        setScreen(1);
                        announce("PLAY_STATUS", playFields());
                    }
                    break;
                default:
                    send(client, message(head[0], head[1], "010", name, new string[0]));
                    break;
            }
        }

        private void setScreen(int s)
        {
            if (screen != s)
            {
                screen = s;
                announce("UI_STATE", uiFields());
            }
        }

        private string[] powerFields()
        {
            return new[] { power ? "1" : "0", "1" };
        }

        private string[] uiFields()
        {
            // Popup, dialog and screen saver are always reported as none, none and inactive here,
            // whereas a real player reports what its interface is showing.
            return new[] { screen.ToString("D2"), "00", "00", "0" };
        }

        private string[] playFields()
        {
            var length = mode == 0 ? 0 : Convert.ToInt32(movies[playingRow]["Running_time"]) * 60;
            var loc = mode == 2 ? (int)(DateTime.Now - playStart).TotalSeconds : location;
            var title = mode == 0 ? "0" : (playingRow + 1).ToString();
            return new[] { mode.ToString(), mode == 2 ? "1" : "0", title, length.ToString(), loc.ToString(), title, length.ToString(), loc.ToString() };
        }

        private void announce(string name, string[] fields)
        {
            foreach (var c in controllers.ToList())
            {
                send(c, message("01", "!", "000", name, fields));
            }
        }

        private void send(TcpClient client, string text)
        {
            try
            {
                var buf = System.Text.Encoding.ASCII.GetBytes(text);
                client.GetStream().Write(buf, 0, buf.Length);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// "id/sequence/status:NAME:field:...:/checksum", each field escaped; the checksum is the sum
        /// of the character codes before it, mod 100, in two digits.
        /// </summary>
        private static string message(string id, string sequence, string status, string name, string[] fields)
        {
            var body = id + "/" + sequence + "/" + status + ":" + name + ":";
            foreach (var f in fields)
            {
                body += f.Replace("\\", "\\\\").Replace(":", "\\:").Replace("/", "\\/").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + ":";
            }
            body += "/";
            return body + (body.Sum(c => (int)c) % 100).ToString("D2") + "\r\n";
        }
    }
}
