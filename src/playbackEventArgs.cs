/*
 * Event arguments that carry a single playbackStatus value to handlers.
 */
using System;
using MediaPlayerInterface;

namespace KaleidescapeMediaInterface
{
    public class playbackEventArgs : EventArgs
    {
        public playbackStatus status { get; set; }
    }
}
