// Stand-in for the host program's plug-in interface library: the host (a poster display program)
// hands these types to its media-player plug-ins. Only what the plug-in uses is here.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MoviePosterCommon;

namespace MediaPlayerInterface.MediaPlayerInterface
{
    /// <summary>
    /// How the host reaches a media-player plug-in.
    /// </summary>
    public interface IMediaPlayerInterface
    {
        bool isActive();
        bool getlistfromlibrary();
        void setPluginConfigLocation(string configRootPath, int instance);
        Task<playerProgress> getPlayerProgress();
        Task<string> getConnectedHostProperties();
        bool InitInterface();
        bool isMediaPlaying();
        int getPriority();
        List<posterListObject> getPosterLibrary();
        PosterDisplayObject getNowPlaying();
        playbackStatus getPlaybackStatus();
        MediaArtwork getNowPlayingArtwork();
        void startListening();
        void stopListening();
        void loadSettings();
        string executeCommand(string command, string[] args);
        MediaPlayerSettings getSettings();
        PluginTestResult testConnection(MediaPlayerSettings settings);
        Task<string> getTestConnectedHostProperties();

        event EventHandler PlaybackStarted;
        event EventHandler PlaybackStopped;
        event EventHandler<EventArgs> AddToLog;
        event EventHandler mediaPlayerConnectionStatusChanged;
        event EventHandler testMediaPlayerConnectionStatusChanged;
        event EventHandler LibraryUpdated;
    }
}
