// Stand-in for the host program's plug-in interface library: the types the host shares with its
// media-player plug-ins. Only what the plug-in uses is here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;

namespace MediaPlayerInterface
{
    public enum playbackStatus
    {
        PLAYING,
        PAUSED,
        STOPPED
    }

    public class connectionStatusEventArgs : EventArgs
    {
        public string pluginID;
        public bool isConnected;
        public string connectedHostProperties;
        public Image icon;
        public string iconWebPath;
    }

    public class MediaPlayerSetting
    {
        public string settingName;
        public string settingData;
    }

    public class MediaPlayerSettings
    {
        public List<MediaPlayerSetting> settingsList = new List<MediaPlayerSetting>();
        public string pluginName;
        public string fileLocation;
        public MediaPlayerInterface.IMediaPlayerInterface plugin;

        /// <summary>
        /// Reads folder/config.xml, one setting per &lt;setting&gt; element with its settingname and
        /// settingdata.
        /// </summary>
        public static List<MediaPlayerSetting> getSettingsFromFile(string folder)
        {
            var settings = new List<MediaPlayerSetting>();
            var doc = new XmlDocument();
            doc.Load(Path.Combine(folder, "config.xml"));
            foreach (XmlElement setting in doc.SelectNodes("/settings/setting"))
            {
                var s = new MediaPlayerSetting();
                s.settingName = setting["settingname"].InnerText;
                s.settingData = setting["settingdata"].InnerText;
                settings.Add(s);
            }
            return settings;
        }
    }

    public class PluginTestResult
    {
        public bool success;
        public string message;

        public PluginTestResult(bool success, string message)
        {
            this.success = success;
            this.message = message;
        }
    }

    public class MediaArtwork
    {
        public Image posterImage;
        public Image fanartImage;
    }

    public class playerProgress
    {
        public double progress;
        public DateTime startTime;
        public DateTime finishTime;
        public string duration;
        public string file;

        public playerProgress(double progress, DateTime startTime, DateTime finishTime, string duration, string file)
        {
            this.progress = progress;
            this.startTime = startTime;
            this.finishTime = finishTime;
            this.duration = duration;
            this.file = file;
        }
    }
}
