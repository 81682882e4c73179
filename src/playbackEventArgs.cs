using System;
using MediaPlayerInterface;
using MoviePoster.Providers;
using MoviePoster.Common;

namespace KaleidescapeMediaInterface
{
    /// <summary>
    /// Carries a playback status to handlers.
    /// </summary>
    public class playbackEventArgs : EventArgs
    {
        public playbackStatus status { get; set; }
    }
}
