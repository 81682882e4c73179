// Stand-in for the host program's common library: the poster types and keys the host shares with
// its plug-ins. Only what the plug-in uses is here.
using System;
using System.Collections.Generic;

namespace MoviePosterCommon
{
    public static class APIKeys
    {
        // The host's TMDb key; the TMDb stand-in reads a local catalogue and needs none.
        public static string tmdbkey = "";
    }

    public enum PosterDisplayHeader
    {
        NOW_PLAYING
    }

    public class PosterDisplayObject
    {
        public string title;
        public PosterDisplayHeader header;
        public int year;
        public string tagline;
        public double aspectRatio;
        public string filename;
        public string audioCodec;
        public string resolution;
        public string studio;
        public int tmdbid;
        public string imdbid;
        public string TmdbHomepage;
        public int TmdbVoteCount;
        public double TmdbVoteAverage;
        public string thumbnail;
        public string background;
        public string plotOutline;
    }

    public class posterListObject
    {
        public string posterid;
        public string title;
        public string source;

        public posterListObject(string posterid, string title, string source)
        {
            this.posterid = posterid;
            this.title = title;
            this.source = source;
        }
    }

    public class pluginLibraryEventArgs : EventArgs
    {
        public List<posterListObject> library;
    }
}
