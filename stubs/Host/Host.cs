// Stand-in for the host program (a poster display program that loads media-player plug-ins; not
// rebuilt). It does the host's part and no more: loads one plug-in, writes its settings as the
// host's settings screen would, starts it, prints every event it raises, and then runs one command
// a line against it, printing what comes back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using MediaPlayerInterface;
using MediaPlayerInterface.MediaPlayerInterface;

namespace Host
{
    public class Host
    {
        /// <summary>
        /// Host.exe &lt;plugin dll&gt; &lt;config folder&gt; &lt;player address&gt; &lt;port&gt;
        /// </summary>
        public static void Main(string[] args)
        {
            var type = Assembly.LoadFrom(args[0]).GetTypes().First(t => t.IsClass && typeof(IMediaPlayerInterface).IsAssignableFrom(t));
            var plugin = (IMediaPlayerInterface)Activator.CreateInstance(type);
            plugin.PlaybackStarted += (s, e) => Console.WriteLine("event PlaybackStarted: " + dump(e));
            plugin.PlaybackStopped += (s, e) => Console.WriteLine("event PlaybackStopped: " + dump(e));
            plugin.AddToLog += (s, e) => Console.WriteLine("event AddToLog: " + dump(e));
            plugin.mediaPlayerConnectionStatusChanged += (s, e) => Console.WriteLine("event mediaPlayerConnectionStatusChanged: " + dump(e));
            plugin.testMediaPlayerConnectionStatusChanged += (s, e) => Console.WriteLine("event testMediaPlayerConnectionStatusChanged: " + dump(e));
            plugin.LibraryUpdated += (s, e) => Console.WriteLine("event LibraryUpdated: " + dump(e));

            plugin.setPluginConfigLocation(args[1], 0);
            plugin.loadSettings();
            writeSettings(plugin.getSettings(), new Dictionary<string, string> { { "active", "true" }, { "playeraddress", args[2] }, { "port", args[3] } });
            plugin.loadSettings();
            plugin.InitInterface();
            plugin.startListening();

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim() != "")
                {
                    try
                    {
                        run(plugin, line.Trim());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
            }
            plugin.stopListening();
            Environment.Exit(0);
        }

        /// <summary>
        /// Writes the given values into the settings file of the plug-in, as the host's settings
        /// screen saves them.
        /// </summary>
        public static void writeSettings(MediaPlayerSettings settings, Dictionary<string, string> values)
        {
            var file = Path.Combine(settings.fileLocation, "config.xml");
            var doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement setting in doc.SelectNodes("/settings/setting"))
            {
                if (values.ContainsKey(setting["settingname"].InnerText))
                {
                    setting["settingdata"].InnerText = values[setting["settingname"].InnerText];
                }
            }
            doc.Save(file);
        }

        private static void run(IMediaPlayerInterface plugin, string command)
        {
            switch (command)
            {
                case "settings":
                    foreach (var s in plugin.getSettings().settingsList)
                    {
                        Console.WriteLine(s.settingName + " = " + s.settingData);
                    }
                    Console.WriteLine("isActive: " + plugin.isActive() + ", priority: " + plugin.getPriority() + ", list from library: " + plugin.getlistfromlibrary());
                    break;
                case "host":
                    Console.WriteLine("connected host: " + plugin.getConnectedHostProperties().Result);
                    Console.WriteLine("test connected host: " + plugin.getTestConnectedHostProperties().Result);
                    break;
                case "test":
                    Console.WriteLine(dump(plugin.testConnection(plugin.getSettings())));
                    plugin.startListening();
                    break;
                case "status":
                    Console.WriteLine("status: " + plugin.getPlaybackStatus());
                    Console.WriteLine("playing: " + plugin.isMediaPlaying());
                    break;
                case "nowplaying":
                    Console.WriteLine(dump(plugin.getNowPlaying()));
                    break;
                case "artwork":
                    var artwork = plugin.getNowPlayingArtwork();
                    Console.WriteLine("poster: " + (artwork.posterImage != null ? artwork.posterImage.Size.ToString() : "none") + ", fanart: " + (artwork.fanartImage != null ? artwork.fanartImage.Size.ToString() : "none"));
                    break;
                case "progress":
                    Console.WriteLine(dump(plugin.getPlayerProgress().Result));
                    break;
                default:
                    Console.WriteLine(plugin.executeCommand(command, new string[0]));
                    foreach (var p in plugin.getPosterLibrary())
                    {
                        Console.WriteLine(p.posterid + " " + p.title + " (" + p.source + ")");
                    }
                    break;
            }
        }

        /// <summary>
        /// The public fields and properties of an object, a collection given by its count.
        /// </summary>
        private static string dump(object o)
        {
            var values = o.GetType().GetFields().Select(f => new { f.Name, Value = f.GetValue(o) })
                .Concat(o.GetType().GetProperties().Select(p => new { p.Name, Value = p.GetValue(o) }));
            return string.Join(", ", values.Select(v => v.Name + "=" + (v.Value is ICollection ? ((ICollection)v.Value).Count + " items" : v.Value)));
        }
    }
}
