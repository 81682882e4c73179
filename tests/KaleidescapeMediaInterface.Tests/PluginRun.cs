/*
 * Runs the plug-in the way the host would, for tests. When withPlayer is true, the constructor
 * starts a PlayerStandIn loaded with movies.json and opens a second TCP connection to it, which
 * the test uses to send commands. It then points the plug-in at a new temporary config folder,
 * writes the settings and starts the plug-in listening. Tests call ready() to wait for the
 * plug-in, send() to drive the player, and Dispose to tear everything down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using KaleidescapeMediaInterface;

namespace KaleidescapeMediaInterface.Tests
{
    /// <summary>
    /// The plug-in joined as the host joins it, to a player stand-in run in-process with the shipped
    /// movies, and a controller of its own on the stand-in for the test's commands.
    /// </summary>
    public class PluginRun : IDisposable
    {
        public static string moviesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "movies.json");
        public static string pluginFolder = Path.GetDirectoryName(new Uri(typeof(kaleidescapeMediaInterface).Assembly.CodeBase).LocalPath);

        public PlayerStandIn.PlayerStandIn player;
        public kaleidescapeMediaInterface plugin = new kaleidescapeMediaInterface();
        private TcpClient controller;
        /// <summary>
        /// A random name under the temp folder, so each run gets its own config folder.
        /// </summary>
        private string configFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// With withPlayer false, the plug-in is pointed at a port where nothing listens.
        /// </summary>
        public PluginRun(Dictionary<string, string> settings = null, int port = 0, bool withPlayer = true)
        {
            if (withPlayer)
            {
                player = new PlayerStandIn.PlayerStandIn(port, moviesFile);
                player.Start();
                controller = new TcpClient("127.0.0.1", player.Port);
            }
            // These defaults are set first, so any entry in the caller's settings replaces the
            // matching default.
            var values = new Dictionary<string, string> { { "active", "true" }, { "playeraddress", "127.0.0.1" }, { "port", (withPlayer ? player.Port : freePort()).ToString() } };
            foreach (var s in settings ?? new Dictionary<string, string>())
            {
                values[s.Key] = s.Value;
            }
            // The config location and loadSettings must come before writeSettings, because
            // writeSettings takes its target from plugin.getSettings().
            plugin.setPluginConfigLocation(configFolder, 0);
            plugin.loadSettings();
            writeSettings(values);
            plugin.InitInterface();
            plugin.startListening();
        }

        public void writeSettings(Dictionary<string, string> values)
        {
            Host.Host.writeSettings(plugin.getSettings(), values);
            plugin.loadSettings();
        }

        public static int freePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once, so nothing
            // is listening on the returned port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static bool poll(Func<bool> done, int seconds = 30)
        {
            // Tries every 500 ms until the deadline. A throw from done, such as .Result rethrowing
            // a failed task, counts as not done yet.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(500))
            {
                try
                {
                    if (done())
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Polls as a host does until the plug-in knows the player's power state and the highlighted
        /// title's details.
        /// </summary>
        public bool ready()
        {
            // The second poll runs only if the first one succeeds, so this can wait up to 60
            // seconds with the default timeouts.
            return poll(() => plugin.getConnectedHostProperties().Result != "") && poll(() => !string.IsNullOrEmpty(plugin.getNowPlaying().title));
        }

        public void send(string command)
        {
            // Every command gets the "01/1/" prefix and a newline, and is sent as ASCII.
            var line = Encoding.ASCII.GetBytes("01/1/" + command + "\n");
            controller.GetStream().Write(line, 0, line.Length);
        }

        public void Dispose()
        {
            plugin.stopListening();
            if (player != null)
            {
                controller.Close();
                player.Stop();
            }
            // Deletes the config folder and everything in it.
            Directory.Delete(configFolder, true);
        }
    }
}
