/*
 * Connects the host's media-player plugin interface to a networked movie player. It writes a
 * default XML config, loads settings into fields, and builds a `Kaleidescape` connection object
 * whose events and cached state (_playstatus, _uiState, _powerstate, _contentdetails) drive
 * playback status, progress and now-playing answers. Title metadata and artwork come from TMDb,
 * matched by an IMDb id from a local custom_ids.xml when one is listed and otherwise by a
 * title-and-year search. The calls must run in order: setPluginConfigLocation, then loadSettings
 * (which reads ConfigRootLocation and the address), then InitInterface, because many methods use
 * the player without checking it for null. A connection test uses a separate, short-lived player,
 * and a library scan steps through the player's on-screen movie list and reports its results
 * through LibraryUpdated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;

using MediaPlayerInterface;
using MoviePosterCommon;
using WatTmdb.V3;

using System.IO;
using System.Xml;

namespace KaleidescapeMediaInterface
{
    /// <summary>
    /// One instance serves one configured plugin instance; setPluginConfigLocation gives each
    /// instance number its own config folder, and all connection, status and library state below
    /// lives in instance fields.
    /// </summary>
    public class kaleidescapeMediaInterface : MediaPlayerInterface.MediaPlayerInterface.IMediaPlayerInterface
    {
        /// <summary>
        /// Set by loadSettings to the name of the folder holding the executing assembly, and copied
        /// into every connection status event as the plugin's identity.
        /// </summary>
        string pluginID;
        bool connectioninProgress = false;
        //TCP SERVER CONNECTION DETAILS
        public bool tcpConnected { get; internal set; }
        System.Threading.Thread listenThread;
        /// <summary>
        /// Shared TMDb client used by getNowPlaying and buildLibrary; the static getArtworkFromTmdb
        /// cannot see it and builds its own client on each call.
        /// </summary>
        private WatTmdb.V3.Tmdb tmdb = new WatTmdb.V3.Tmdb(MoviePosterCommon.APIKeys.tmdbkey);
        private List<ContentDetails> selectedContentHistory = new List<ContentDetails>();
        // playstatus
        private MediaPlayerInterface.playbackStatus playStatus;
        //settings
        bool listenForMediaPlayer = false;

        //server details
        string ServerAddress;
        /// <summary>
        /// Both come from loadSettings; a port that fails to parse falls back to 10000. initPlayer
        /// reads them, so a changed address only takes effect the next time the player is rebuilt.
        /// </summary>
        int ServerPort;
        //end server details

        private int priority;
        /// <summary>
        /// Set from the "uselibrary" setting and returned by getlistfromlibrary.
        /// </summary>
        public bool getposterlistfromlibrary = false; //default to false because if we are loading from library users will want to buildlibrayr.
        /// <summary>
        /// Set from the "buildonnextrun" setting; startListening checks it and, when true, starts a
        /// library scan on a background thread.
        /// </summary>
        public bool buildlibraryonnextrun = false;
        /// <summary>
        /// Set only from an "onlyrecent" setting, which the default config does not contain, so it
        /// stays true unless that entry is added by hand.
        /// </summary>
        public bool onlygetrecentfromlibrary = true;
        /// <summary>
        /// Although the field starts true, the default config sets getlocalart to False, so after
        /// loadSettings the player's own cover art is used only when the user turns it on.
        /// </summary>
        bool getlocalart = true; // will attempt to get kaleidescape's high res coverart
        //media player details;
        //setting details
        public const string TMDbApiKey = "YOUR_TMDB_API_KEY";
        private string ApplicationVersion;
        private bool active = false;
        private double medialength = 0;
        /// <summary>
        /// Current connection object. initPlayer replaces it whenever trycommand finds it
        /// disconnected, so a reference held elsewhere may point to a player that has already been
        /// stopped.
        /// </summary>
        private Kaleidescape player;
        /// <summary>
        /// Per-instance folder set by setPluginConfigLocation; loadSettings reads the settings from
        /// here, so it must be set first.
        /// </summary>
        private string ConfigRootLocation;
        private string filename = "";
        /// <summary>
        /// Written as config.xml only when that file is missing. loadSettings matches entries by
        /// settingname; the "button" entry build_library carries no setting value and matches the
        /// "build_library" case in executeCommand instead.
        /// </summary>
        private const string defaultconf = @"<?xml version=""1.0""?>
<settings>
  <setting>
    <settingorder>0</settingorder>
    <datatype>bool</datatype>
    <settingname>active</settingname>
    <settingdescription>Indicates whether this plugin should be active</settingdescription>
    <settingdata>false</settingdata>
  </setting>
  <setting>
    <settingorder>1</settingorder>
    <datatype>int</datatype>
    <settingname>priority</settingname>
    <settingdescription>Plugin Priority. A lower Value indicates a higher priority.</settingdescription>
    <settingdata>2</settingdata>
  </setting>
  <setting>
    <settingorder>2</settingorder>
    <datatype>string</datatype>
    <settingname>playeraddress</settingname>
    <settingdescription>IP address of the Plex server</settingdescription>
    <settingdata>192.168.0.100</settingdata>
  </setting>
  <setting>
  <settingorder>3</settingorder>
    <datatype>bool</datatype>
    <settingname>getlocalart</settingname>
    <settingdescription>Indicates whether this plugin should attempt to get local coverArt from the Kaleidescape player. Posters in the Cache will use the Cached art.</settingdescription>
    <settingdata>False</settingdata>
  </setting>
  <setting>
    <settingorder>4</settingorder>
    <datatype>int</datatype>
    <settingname>port</settingname>
    <settingdescription>Network port the Plex server is running on</settingdescription>
    <settingdata>10000</settingdata>
  </setting>
  <setting>
  <settingorder>5</settingorder>
    <datatype>bool</datatype>
    <settingname>uselibrary</settingname>
    <settingdescription>Indicates whether this plugin should be used to populate the poster list from the movie library.</settingdescription>
    <settingdata>False</settingdata>
  </setting>
<setting>
   <settingorder>6</settingorder>
    <datatype>bool</datatype>
    <settingname>buildonnextrun</settingname>
    <settingdescription>Indicates whether the Kaleidescape library will be scanned the next time MoviePoster is launched. This will allow MoviePoster to take control of your player and should only be enabled when you want to rebuild the library.</settingdescription>
    <settingdata>False</settingdata>
  </setting>
<setting>
   <settingorder>7</settingorder>
    <datatype>button</datatype>
    <settingname>build_library</settingname>
    <settingdescription>Initiates a process to scan the Kaleidescape library. This will allow MoviePoster to take control of your player and should only be enabled when you want to rebuild the library.</settingdescription>
    <settingdata>build_library</settingdata>
  </setting>
</settings>";

        /// <summary>
        /// Reflects the "active" setting, so it stays false until loadSettings has run.
        /// </summary>
        public bool isActive()
        {
            return active;
        }

        public bool getlistfromlibrary()
        {
            return this.getposterlistfromlibrary;
        }

        /// <summary>
        /// Builds the folder name from a fixed prefix, the assembly version and an instance suffix.
        /// For example, instance 0 gives KALEIDESCAPE_&lt;version&gt; and instance 2 gives
        /// KALEIDESCAPE_&lt;version&gt;_2, so a new assembly version starts in a fresh folder with
        /// default settings.
        /// </summary>
        public void setPluginConfigLocation(string configRootPath, int instance)
        {
            string instanceId = "";
            // An instance of zero or below gets no suffix, so it shares the unsuffixed folder.
            if (instance > 0) {
                instanceId = "_" + instance;
            }
            this.ConfigRootLocation = Path.Combine(configRootPath, "KALEIDESCAPE_" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version + instanceId);
            if (!System.IO.Directory.Exists(this.ConfigRootLocation))
            {
                System.IO.Directory.CreateDirectory(this.ConfigRootLocation);
            }

            string configfile = Path.Combine(this.ConfigRootLocation, "config.xml");

            // The default config is written only when no file exists, so edits the user has saved
            // are never overwritten.
            if (!System.IO.File.Exists(configfile))
            {
                System.IO.File.WriteAllText(configfile, defaultconf);
            }
        }

        /// <summary>
        /// Asks the player to refresh its play status, then computes times from whatever
        /// _playstatus holds. If no status has arrived yet, the placeholder with progress 0 and
        /// empty strings is returned.
        /// </summary>
        public async Task<playerProgress> getPlayerProgress()
        {
            playerProgress pp = new playerProgress(0, new DateTime(), new DateTime(), "", "");
            player.updatePlayStatus();
            if (player._playstatus != null)
            {
                // The file is the content handle cached by getNowPlaying, so it is only meaningful
                // after getNowPlaying has run for the current title.
                pp.file = this.pdo.filename;
                pp.duration = "";
                // For example, with a length of 7200 s and a position of 1800 s, remaining is 5400
                // s: the finish time is now plus 1.5 h, the start time is the finish minus 2 h
                // (now minus 30 min), and progress is 1800/7200*100 = 25.
                int remainingtime = player._playstatus.title_length_secs - player._playstatus.title_loc_secs;

                pp.finishTime = System.DateTime.Now + new TimeSpan(0, 0, remainingtime);
                pp.startTime = pp.finishTime - new TimeSpan(0, 0, player._playstatus.title_length_secs);
                // The cast to double comes before the division, so the percentage keeps its
                // fraction instead of being cut to 0 by integer division.
                pp.progress = (double)player._playstatus.title_loc_secs / player._playstatus.title_length_secs * 100.0;

                if (player._playstatus.mode != playmode.playing)
                {
                    // There is no persistentstatus check here, so every progress poll made while
                    // the player reports stopped raises PlaybackStopped again, carrying the
                    // playStatus field.
                    if (player._playstatus.mode == playmode.stopped)
                    { //if we stopped the movie, report it as stopped.
                        playbackEventArgs pea = new playbackEventArgs();
                        pea.status = this.playStatus;
                        OnPlaybackStopped(pea);
                    }
                }

            }

            return pp;
        }

        /// <summary>
        /// Cached host description. Null means never tried, "" means details must be fetched again,
        /// and any other value is a description that can be reused without querying the player.
        /// </summary>
        private string persitconnectedhost;
        /// <summary>
        /// If the player is connected and a description is cached, it is returned and reported at
        /// once. If the cache is empty, the device is queried through trycommand, which also
        /// rebuilds a dropped player. A first call while disconnected (cache still null) skips the
        /// queries and reports an empty, disconnected status. The connection status event fires
        /// only when foundfromcache ends up true.
        /// </summary>
        public async Task<string> getConnectedHostProperties()
        {
            bool foundfromcache = false;
            string connectedtostring = "";
            if (player == null || !player.isConnected())
            { //we haven't tried to connect before based on player values
                if (this.persitconnectedhost == null)
                {
                    foundfromcache = true; //we tried to find it from the cache
                }
                // Clearing the cache on disconnect forces the next connected call to query again,
                // rather than returning the details of the previous device.
                this.persitconnectedhost = ""; //set persitconnectedhost so that we will attempt to try to get new details.
            }
            if ((this.persitconnectedhost == "" || this.persitconnectedhost == null) && foundfromcache == false)
            {
                //we didnt get values in the call back or we've never tried before
                try
                {
                    // Each pass calls trycommand, which itself sends the command five times 200 ms
                    // apart, so one property can be sent up to 10 times (about 2 s) while its
                    // field, filled by player_deviceInfoChanged, is still null.
                    int retrycount = 2; //we try to get the values twice per property to handle a bug with the callbacks. 
                    //get the ip value
                    for (int i = 0; this.conecteddeviceip == null && i < retrycount; i++)
                    {
                        this.trycommand(commands.GET_DEVICE_INFO);
                    }

                    for (int i = 0; this.devicename == null && i < retrycount; i++)
                    {
                        this.trycommand(commands.GET_FRIENDLY_NAME);
                    }
                    for (int i = 0; this.devicetype == null && i < retrycount; i++)
                    {
                        this.trycommand(commands.GET_DEVICE_TYPE_NAME);
                    }
                    // Readiness and power state are requested once each; their replies update the
                    // player's own state, not fields of this class.
                    this.trycommand(commands.GET_SYSTEM_READINESS_STATE);
                    this.trycommand(commands.GET_DEVICE_POWER_STATE);

                    if (player != null && player.isConnected() == true)
                    { //if we're still connected give this device a name.
                        try
                        {
                            // Built from the player's cached objects, not from the
                            // devicename/devicetype/conecteddeviceip fields, in the order type |
                            // name | address. If any of those objects is null the access throws,
                            // and the catch stores an empty string instead.
                            connectedtostring = ((player._deviceTypename.device_name != null) ? player._deviceTypename.device_name : "") + " | " + ((player._friendlyname.name != null) ? player._friendlyname.name : "") + " | " + ((player._deviceInfo.ip_address != null) ? player._deviceInfo.ip_address : "");
                            this.persitconnectedhost = connectedtostring;
                            foundfromcache = true;
                        }
                        catch
                        {
                            this.persitconnectedhost = "";
                            connectedtostring = "";
                            foundfromcache = true;
                        }
                    }
                    else
                    {
                        //we disconnected
                        //meaning that this value needs to be in the "retrieveing data" mode when its called again.
                        foundfromcache = (this.persitconnectedhost == connectedtostring);
                        this.persitconnectedhost = "";
                        connectedtostring = "";
                    }
                }
                catch
                {

                }


            }
            else
            {
                connectedtostring = this.persitconnectedhost;
                foundfromcache = true;
            }
            if (foundfromcache)
            {
                //fire the event to update the connection state.
                MediaPlayerInterface.connectionStatusEventArgs e = new MediaPlayerInterface.connectionStatusEventArgs();
                e.pluginID = this.pluginID;

                string iconfilename = "";
                e.connectedHostProperties = connectedtostring;
                // The connected flag is read live from the player, so the icon matches the
                // connection at the moment the event is raised, even if the description came from
                // the cache.
                e.isConnected = (player != null) ? player.isConnected() : false;
                if (e.isConnected)
                {
                    iconfilename = "icon_connected.png";
                }
                else
                {
                    iconfilename = "icon_disconnected.png";
                }
                try
                {
                    // Finds the plugin's folder from the assembly's CodeBase URI, unescaped into a
                    // file path. The icon image is loaded only if the file exists, but the web
                    // path "plugins/<folder>/<icon>" is set either way.
                    UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    var executingDirectory = new FileInfo(Uri.UnescapeDataString(uri.Path)).DirectoryName;
                    string iconfile = Path.Combine(executingDirectory, iconfilename);
                    if (File.Exists(iconfile))
                    {
                        e.icon = Image.FromFile(iconfile);
                    }
                    e.iconWebPath = "plugins/" + new DirectoryInfo(executingDirectory).Name + "/" + iconfilename;
                }
                catch { }

                // Raised at the end so that listeners see the description, the icon and the
                // connected flag together.
                this.OnMediaPlayerConnectionStatusChanged(e);

            }
            return connectedtostring;
        }

        void initPlayer()
        {
            // Each call builds a new player and subscribes its handlers. trycommand calls this
            // repeatedly while disconnected, so the player it replaces is stopped and disconnected,
            // and the new one listens in its place while listening is on.
            if (this.player != null)
            {
                this.player.stoplistenanddisconnect();
            }
            // Handlers are attached to each new instance. The replaced player is stopped above but
            // keeps its subscriptions, so this class's handlers stay attached to the old object as
            // well.
            this.player = new Kaleidescape(this.ServerAddress, this.ServerPort);
            this.player.dataRecieved += player_dataRecieved;
            this.player.highlightedSlectionChanged += player_highlightedSlectionChanged;
            this.player.contentDetailsChanged += player_contentDetailsChanged;
            this.player.playStatusChanged += player_playStatusChanged;
            this.player.powerStateChanged += player_powerStateChanged;
            this.player.uiStateChanged += player_uiStateChanged;
            this.player.deviceInfoChanged += player_deviceInfoChanged;
            if (this.listenForMediaPlayer)
            {
                this.player.listen();
            }
        }

        /// <summary>
        /// Always returns true; whether the connection actually opened is not checked here. The
        /// player is built from ServerAddress/ServerPort, so loadSettings must have run first.
        /// </summary>
        public bool InitInterface()
        {
            initPlayer();
            return true;
        }


        /// <summary>
        /// Always makes five passes, even after a send succeeds. A connected pass sends the
        /// prefixed command and waits 200 ms; a disconnected pass rebuilds the player and waits 500
        /// ms. For example, one rebuild followed by four sends blocks the caller for about 1.3 s
        /// and returns true; five failed rebuilds return false after about 2.5 s.
        /// </summary>
        bool trycommand(string command)
        {
            bool success = false;
            for (int i = 0; i < 5; i++)
            {
                
                if (this.player != null && this.player.isConnected())
                {
                    this.player.executeCommand(this.commandPrefix + command,false);
                    System.Threading.Thread.Sleep(200);
                    success = true;
                }
                else
                {
                    this.initPlayer();
                    System.Threading.Thread.Sleep(500);
                }
                
            }
            return success;
        }

        /// <summary>
        /// Filled only by player_deviceInfoChanged and never reset to null here, so once a value
        /// has arrived, the retry loops in getConnectedHostProperties skip that query on every
        /// later call.
        /// </summary>
        string devicename = null;
        string devicetype = null;
        string conecteddeviceip = null;
        /// <summary>
        /// A device-info event may carry only some of its three parts; only the parts that are
        /// present overwrite a field, so a partial reply keeps the values learned earlier.
        /// </summary>
        private void player_deviceInfoChanged(object sender, EventArgs e)
        {
            if (((deviceInfoEventArgs)e).friendlyname != null)
            {
                this.devicename = ((deviceInfoEventArgs)e).friendlyname.name;
            }
            if (((deviceInfoEventArgs)e).devicetype != null)
            {
                this.devicetype = ((deviceInfoEventArgs)e).devicetype.device_name;
            }
            if (((deviceInfoEventArgs)e).deviceinfo != null)
            {
                this.conecteddeviceip = ((deviceInfoEventArgs)e).deviceinfo.ip_address;
            }
        }

        /// <summary>
        /// Subscribed by initPlayer but empty, like the power, content-details,
        /// highlighted-selection and data handlers below; the polling methods read the player's
        /// cached state directly instead.
        /// </summary>
        private void player_uiStateChanged(object sender, EventArgs e)
        {
            
        }

        private void player_powerStateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Acts only when the power is on and the movie-playing screen is showing; otherwise
        /// playStatus is left as it was. Unlike getPlaybackStatus, it raises PlaybackStarted on
        /// every play-status event in playing mode and PlaybackStopped on every event in stopped
        /// mode, not only on a change.
        /// </summary>
        private void player_playStatusChanged(object sender, EventArgs e)
        {
            if (player._powerstate != null && player._powerstate.state == powerstate.powered_on)
            { //we are powered on
                if (player._uiState != null && player._uiState.screen == screen.playing_a_movie)
                { //we are on the playing a movie screen
                    if (player._playstatus != null)
                    {
                        if (player._playstatus.mode == playmode.playing)
                        {
                            this.playStatus = MediaPlayerInterface.playbackStatus.PLAYING;

                            playbackEventArgs pea = new playbackEventArgs();
                            pea.status = this.playStatus;
                            OnPlaybackStarted(pea);

                            // Requesting the highlighted selection fills the player's content
                            // details, which getNowPlaying needs for the title and the content
                            // handle.
                            if (player._contentdetails == null || string.IsNullOrEmpty(player._contentdetails.Content_handle))
                            { //this can happen when we restart MP while playing a file.
                                player.updateHighlightedSelection();
                            }
                            
                        }
                        else if (player._playstatus.mode == playmode.paused)
                        {
                            // A pause only updates the field; no event is raised for it.
                            this.playStatus = MediaPlayerInterface.playbackStatus.PAUSED;
                        }
                        else if (player._playstatus.mode == playmode.stopped)
                        {
                            this.playStatus = MediaPlayerInterface.playbackStatus.STOPPED;
                            playbackEventArgs pea = new playbackEventArgs();
                            pea.status = this.playStatus;
                            OnPlaybackStopped(pea);
                        }
                    }
                }
            }
         }

        private void player_contentDetailsChanged(object sender, EventArgs e)
        {
         }

        private void player_highlightedSlectionChanged(object sender, EventArgs e)
        {
           
        } 

        private void player_dataRecieved(object sender, EventArgs e)
        {

        }

        #region IMediaPlayerInterface Members
            
        /// <summary>
        /// False until both the power and the UI state have arrived.
        /// </summary>
        public bool isMediaPlaying()
        {
            bool m = false;
            // Only the power and screen are checked, not _playstatus.mode, so a paused movie also
            // counts as playing here. The player must already exist.
            if (player._powerstate != null && player._powerstate.state == powerstate.powered_on && player._uiState != null && player._uiState.screen == screen.playing_a_movie)
            {
                m = true;
            }

            return m;
        }

        /// <summary>
        /// The default config describes a lower value as a higher priority; a value that fails to
        /// parse in loadSettings becomes 10.
        /// </summary>
        public int getPriority()
        {
            return this.priority;
        }

        /// <summary>
        /// Cleared and refilled by buildLibrary. getPosterLibrary and the LibraryUpdated event both
        /// hand out this same list object, so holders see it being cleared when a rescan starts.
        /// </summary>
        private List<posterListObject> library = new List<posterListObject>();

        public List<posterListObject> getPosterLibrary() {
            return this.library;
        }

        /// <summary>
        /// Cached now-playing details. Its filename holds the player's content handle and acts as
        /// the cache key for getNowPlaying.
        /// </summary>
        PosterDisplayObject pdo = new MoviePosterCommon.PosterDisplayObject();
        public PosterDisplayObject getNowPlaying() {
            // Rebuilt only when the player's content handle differs from the cached one, so
            // repeated polls for the same title do not query TMDb again.
            if (player != null && player._contentdetails != null && player._contentdetails.Content_handle != this.pdo.filename)
            {
                this.pdo = new MoviePosterCommon.PosterDisplayObject();
                this.pdo.title = (player._contentdetails.Title != null)?player._contentdetails.Title:"";
                this.pdo.header = PosterDisplayHeader.NOW_PLAYING;
                try
                {
                    // A missing or non-numeric year throws, and the tagline then falls back to the
                    // bare title; otherwise it reads, for example, "Title (1999)". The TMDb
                    // tagline below replaces it if that lookup gets that far.
                    this.pdo.year = Convert.ToInt32((player._contentdetails.Year != null)?player._contentdetails.Year:"");
                    this.pdo.tagline = this.pdo.title + " ("+this.pdo.year+")";
                }
                catch
                {
                    this.pdo.tagline = this.pdo.title;
                }
                try
                {
                    // An aspect ratio that fails to convert leaves the new object's default value.
                    this.pdo.aspectRatio = Convert.ToDouble((player._contentdetails.Aspect_ratio != null)? player._contentdetails.Aspect_ratio : "");
                }
                catch { }
                // The cache key is set before the TMDb lookup, so if that lookup fails, the same
                // title is not retried on later polls.
                this.pdo.filename = (player._contentdetails.Content_handle != null) ? player._contentdetails.Content_handle : "";


                //now get some tmdb information.

                try
                {

                    int year = this.pdo.year;

                    TmdbMovie movie = new TmdbMovie();
                    string imdbid = null;
                    try
                    {
                        // A title/year entry in custom_ids.xml takes precedence over a search; any
                        // error while reading the file just falls through to the search.
                        imdbid = getImdbFromCustomID(this.pdo.title, this.pdo.year);
                    }
                    catch { }

                    if (!String.IsNullOrWhiteSpace(imdbid))
                    {
                        movie = tmdb.GetMovieByIMDB(imdbid);

                    }
                    else
                    {
                        // Only the first search result for the title and year is used; if there
                        // are no results, movie stays a blank TmdbMovie.
                        var moviesearch = tmdb.SearchMovie(this.pdo.title, 1, "", false, year);
                        if (moviesearch.results.Count > 0)
                        {
                            movie = tmdb.GetMovieInfo(moviesearch.results[0].id);
                        }
                        
                    }
                    // These two fields are given fixed values, since no codec or resolution is
                    // read from the player here.
                    this.pdo.audioCodec = "unknown";
                    this.pdo.resolution = "0";
                    this.pdo.tagline = movie.tagline;
                    // The first listed production company becomes the studio, or "" if TMDb lists
                    // none.
                    this.pdo.studio = (movie.production_companies.Count > 0) ? movie.production_companies[0].name : "";
                    this.pdo.tmdbid = movie.id;
                    this.pdo.imdbid = movie.imdb_id;
                    this.pdo.TmdbHomepage = movie.homepage;
                    this.pdo.TmdbVoteCount = movie.vote_count;
                    this.pdo.TmdbVoteAverage = movie.vote_average;
                    // These hold TMDb relative image paths, not full URLs; getArtworkFromTmdb
                    // shows the full form: base URL, then size, then path.
                    this.pdo.thumbnail = movie.poster_path;
                    this.pdo.background = movie.backdrop_path;
                    this.pdo.plotOutline = movie.overview;

                }
                catch
                {

                }
            }
            return pdo;
        }

        /// <summary>
        /// Reads custom_ids.xml beside the assembly one &lt;movie&gt; element at a time and returns
        /// the id of the first entry whose title matches without regard to case and whose year is
        /// equal. Runtime and tmdbid are read but take no part in the match. The result is null
        /// when the file is missing or nothing matches, and "" when the matching entry has no id
        /// element.
        /// </summary>
        public static string getImdbFromCustomID(string title, int? year = null, int? runtime = null) {
            string imdbid = null;
            string customidsfile = "custom_ids.xml";
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            var executingDirectory = new FileInfo(Uri.UnescapeDataString(uri.Path)).DirectoryName;
            customidsfile = Path.Combine(executingDirectory, customidsfile);

            if (File.Exists(customidsfile))
            {
                XmlTextReader tr = new XmlTextReader(customidsfile);
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                tr.XmlResolver = null;
                try
                {
                    while (tr.Read()) {
                        try
                        {
                            switch (tr.NodeType)
                            {
                                case XmlNodeType.Element:
                                    string parentitem = tr.Name;
                                    switch (parentitem)
                                    {
                                        case "movie":
                                            XmlDocument doc = new XmlDocument();
                                            // ReadOuterXml moves the reader past the whole <movie>
                                            // element, so its children are not seen again as
                                            // separate elements by the outer loop; each movie is
                                            // parsed on its own as a small document.
                                            string streamitemxml = tr.ReadOuterXml().Replace("\r\n", "");
                                            doc.LoadXml(streamitemxml);
                                            foreach (XmlElement streamitem in doc)
                                            {
                                                string xmltitle = "";
                                                int? xmlyear = null;
                                                int? xmlruntime = null;
                                                string xmlimdbid = "";
                                                // Every child is cast to XmlElement; a child node of
                                                // another kind throws, and the per-node catch below
                                                // skips that movie while the scan goes on.
                                                foreach (XmlElement responseitem in streamitem.ChildNodes)
                                                {
                                                    parentitem = responseitem.Name;
                                                    switch (parentitem)
                                                    {
                                                        case "title":
                                                            // Both sides are lower-cased but not trimmed, so
                                                            // "Alien" matches <title>ALIEN</title> but not a
                                                            // title with extra spaces.
                                                            xmltitle = responseitem.InnerText.ToLower();
                                                            break;
                                                        case "year":
                                                            try
                                                            {
                                                                xmlyear = Convert.ToInt32(responseitem.InnerText.ToLower());
                                                            }
                                                            catch(Exception ex)
                                                            {
                                                                // A year that fails to parse stays null, which can
                                                                // then match only a call whose year is also null.
                                                                Console.WriteLine("Error getting year" + ex.Message);
                                                            }
                                                            break;
                                                        case "runtime":
                                                            try
                                                            {
                                                                xmlruntime = Convert.ToInt32(responseitem.InnerText.ToLower());
                                                            }
                                                            catch { }
                                                            break;
                                                        case "id":
                                                            try
                                                            {
                                                                xmlimdbid = responseitem.InnerText.ToLower();
                                                            }
                                                            catch
                                                            {

                                                            }
                                                            break;
                                                        case "tmdbid":
                                                            string tmdbidstr = "";
                                                            try
                                                            {
                                                                tmdbidstr = responseitem.InnerText.ToLower();
                                                            }
                                                            catch
                                                            {

                                                            }
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                }
                                                if (title.ToLower() == xmltitle)
                                                {
                                                    // This compares two nullable ints, so null equals
                                                    // null. A call without a year therefore matches only
                                                    // entries without a valid year; for example, year
                                                    // 1979 matches <year>1979</year> only.
                                                    if (year == xmlyear)
                                                    {
                                                        imdbid = xmlimdbid;
                                                        //found the movie, stop reading.
                                                        tr.Close();
                                                        return imdbid;
                                                    }
                                                }
                                            }
                                            break;
                                    }
                                    break;
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Errors outside the per-node handling end the scan; the message is logged and
                    // null is returned unless a match was already found.
                    if(ex is XmlException)
                    {
                        tr.Close();
                    }
                    Console.WriteLine("Error loading userRating from cache: " + ex.Message);
                }
                tr.Close();
                tr.Dispose();
            }

            return imdbid;
        }

        /// <summary>
        /// Returns PLAYING, PAUSED or STOPPED. It raises PlaybackStopped only on a change into
        /// STOPPED, which is tracked by persistentstatus, so a repeated stop is reported only once.
        /// It requests the UI and power states when they have not arrived, although the replies may
        /// come too late for this call, which then reports STOPPED.
        /// </summary>
        public MediaPlayerInterface.playbackStatus getPlaybackStatus()
        {
            MediaPlayerInterface.playbackStatus pbs = playbackStatus.STOPPED;
            
            // These requests are sent before the decision below, but their replies arrive through
            // the player's events and may not be in place yet, in which case this call reports
            // STOPPED.
            if (player._uiState == null)
            {
                player.updateUiState();
            }
            if (player._powerstate == null)
            {
                player.executeCommand(commandPrefix + commands.GET_DEVICE_POWER_STATE);
            }

            if (player._powerstate != null && player._powerstate.state == powerstate.powered_on && player._uiState != null && player._uiState.screen == screen.playing_a_movie)
            { //we are powered on and on the playing a movie screen
                // Once the power is on and the movie screen is showing, the result defaults to
                // PLAYING, even if no play status has arrived yet.
                pbs = playbackStatus.PLAYING;
                if (player._playstatus != null)
                {
                    if (player._playstatus.mode == playmode.playing)
                    {

                        playStatus = playbackStatus.PLAYING;
                        // A play mode updates the stored status but raises no PlaybackStarted
                        // here; that event comes only from player_playStatusChanged.
                        persistentstatus = playStatus;
                        if (player._contentdetails == null || string.IsNullOrEmpty(player._contentdetails.Content_handle))
                        { //this can happen when we restart MP while playing a file.
                            player.updateHighlightedSelection();
                        }

                    }
                    else if (player._playstatus.mode == playmode.paused)
                    {
                        this.playStatus = MediaPlayerInterface.playbackStatus.PAUSED;
                        pbs = playbackStatus.PAUSED;
                        persistentstatus = playStatus;

                    }
                    else if (player._playstatus.mode == playmode.stopped)
                    {
                        this.playStatus = MediaPlayerInterface.playbackStatus.STOPPED;
                        pbs = playbackStatus.STOPPED;
                        playbackEventArgs pea = new playbackEventArgs();
                        pea.status = this.playStatus;
                        // For example, polls that see PLAYING, STOPPED, STOPPED raise
                        // PlaybackStopped once, on the second poll, because persistentstatus
                        // already reads STOPPED on the third.
                        if (persistentstatus != this.playStatus)
                        {
                            OnPlaybackStopped(pea);
                            persistentstatus = this.playStatus;
                        }
                    }
                }
            }
            else
            {
                // This covers every way of failing the test above except a power state other than
                // on or off while the movie screen is showing; in that case STOPPED is returned
                // without updating playStatus or raising an event.
                if (player._powerstate == null || player._powerstate.state == powerstate.off || player._uiState == null || player._uiState.screen != screen.playing_a_movie)
                {//this case happens when we start MP but are not playing any media.

                    this.playStatus = MediaPlayerInterface.playbackStatus.STOPPED;
                    pbs = playbackStatus.STOPPED;
                    playbackEventArgs pea = new playbackEventArgs();
                    pea.status = this.playStatus;
                    if (persistentstatus != this.playStatus)
                    {
                        OnPlaybackStopped(pea);
                        persistentstatus = this.playStatus;
                    }
                }
            }
            return pbs;
        }
        /// <summary>
        /// Starts as STOPPED, so polling while nothing plays raises no stop event until something
        /// has played first.
        /// </summary>
        playbackStatus persistentstatus = playbackStatus.STOPPED;

        /// <summary>
        /// Returns an empty MediaArtwork when no content details are cached. A year that fails to
        /// convert stays null, so the TMDb path then searches by title alone.
        /// </summary>
        public MediaPlayerInterface.MediaArtwork getNowPlayingArtwork() {
            MediaPlayerInterface.MediaArtwork mediaArtwork = new MediaPlayerInterface.MediaArtwork();

            if (player != null && player._contentdetails != null)
            {
                string title = (player._contentdetails.Title != null) ? player._contentdetails.Title : "";
                int? year = null;
                try
                {
                    year = Convert.ToInt32((player._contentdetails.Year != null) ? player._contentdetails.Year : "");
                }
                catch { }
                // With local art enabled, the poster comes only from the player's high-resolution
                // cover URL, and no TMDb fallback is tried. Backslashes are removed from the URL
                // before the request; without a URL the request fails and no poster is given.
                if (getlocalart)
                {
                    string coverurl = (player._contentdetails.HiRes_Cover_URL != null) ? player._contentdetails.HiRes_Cover_URL.Replace("\\", "") : "";
                    try
                    {
                        System.Drawing.Image img = System.Drawing.Image.FromStream(System.Net.WebRequest.Create(coverurl).GetResponse().GetResponseStream());
                        mediaArtwork.posterImage = img;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error getting nowplaying local kscape hires artwork: " + ex.Message);
                    }
                }
                else
                { 
                    //get artwork from Tmdb
                    try
                    {
                        // Errors are logged and the empty artwork object is kept; this path is
                        // used only when getlocalart is off.
                        mediaArtwork = getArtworkFromTmdb(title, year);
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine("Error getting nowplaying kscape artwork from tmdb: " + ex.Message);
                    }
                }
            }
            return mediaArtwork;
        }

        /// <summary>
        /// Static, so it builds its own TMDb client on every call. The movie is found the same way
        /// getNowPlaying finds it, and the configuration is fetched each time to get the image base
        /// URL. Poster and backdrop are downloaded in separate try blocks, so one failing does not
        /// stop the other.
        /// </summary>
        public static MediaPlayerInterface.MediaArtwork getArtworkFromTmdb(string title, int? year) {
            MediaPlayerInterface.MediaArtwork mediaArtwork = new MediaPlayerInterface.MediaArtwork();
            try
            {
                TmdbMovie movie = new TmdbMovie();
                Tmdb tmdb = new Tmdb(MoviePosterCommon.APIKeys.tmdbkey);
                string imdbid = null;
                try
                {
                    imdbid = getImdbFromCustomID(title,year);
                }
                catch { }
                if (!String.IsNullOrWhiteSpace(imdbid))
                {
                    movie = tmdb.GetMovieByIMDB(imdbid);

                }
                else
                {
                    var moviesearch = tmdb.SearchMovie(title, 1, "", false, year);
                    if (moviesearch.results.Count > 0)
                    {
                        // If the search finds nothing, movie stays blank and its image paths are
                        // empty, so both downloads below fail and are only logged.
                        movie = tmdb.GetMovieInfo(moviesearch.results[0].id);
                    }

                }
                var config = tmdb.GetConfiguration();
                string imagebaseurl = config.images.base_url;
                string imagesize = "original";

                // Built as base URL, then "original", then the relative poster path, which asks
                // for the image at its full stored size.
                String posterurl = imagebaseurl + imagesize + movie.poster_path;
                
                try
                {
                    System.Drawing.Image img = System.Drawing.Image.FromStream(System.Net.WebRequest.Create(posterurl).GetResponse().GetResponseStream());
                    mediaArtwork.posterImage = img;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error getting nowplaying kscape artwork: " + ex.Message);
                }
                try
                {
                    System.Drawing.Image img = System.Drawing.Image.FromStream(System.Net.WebRequest.Create(imagebaseurl + imagesize + movie.backdrop_path).GetResponse().GetResponseStream());
                    mediaArtwork.fanartImage = img;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error getting nowplaying kscape artwork: " + ex.Message);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting nowplaying kscape artwork: " + ex.Message);
            }
            
            
            return mediaArtwork;
        }

        public event EventHandler PlaybackStarted;
        protected virtual void OnPlaybackStarted(EventArgs e)
        {
            // The handler is copied to a local variable before the null check, so a listener
            // removing itself between the check and the call cannot turn it into a null call; the
            // other raisers below do the same.
            EventHandler handler = PlaybackStarted;
            if (handler != null)
                handler(this, e);
        }
        public event EventHandler PlaybackStopped;
        protected virtual void OnPlaybackStopped(EventArgs e)
        {
            EventHandler handler = PlaybackStopped;
            if (handler != null)
                handler(this, e);
        }
        public event EventHandler<EventArgs> AddToLog; //for debug mainly

        public event EventHandler mediaPlayerConnectionStatusChanged;
        protected virtual void OnMediaPlayerConnectionStatusChanged(System.EventArgs e)
        {
            EventHandler handler = mediaPlayerConnectionStatusChanged;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Raised by testConnection with the result of a trial connection, kept separate from the
        /// live status event so a test does not look like the real player's state.
        /// </summary>
        public event EventHandler testMediaPlayerConnectionStatusChanged;
        protected virtual void OnTestMediaPlayerConnectionStatusChanged(System.EventArgs e)
        {
            EventHandler handler = testMediaPlayerConnectionStatusChanged;
            if (handler != null)
                handler(this, e);
        }

        #region connections and starting



        /// <summary>
        /// Requires an existing player. The flag makes players rebuilt later listen too. When a
        /// build is requested for this run, the scan runs on its own thread and shares this player
        /// with the polling methods; any exception from it is only logged.
        /// </summary>
        public void startListening()
        {
            this.listenForMediaPlayer = true;
            this.player.listen();
            if (this.buildlibraryonnextrun)
            {
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        buildLibrary();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error building library: " + ex.Message);
                    }
                }).Start();
            }
        }

        /// <summary>
        /// Clearing the flag stops players rebuilt later by trycommand from listening again.
        /// </summary>
        public void stopListening()
        {
            this.listenForMediaPlayer = false;
            this.player.stoplistenanddisconnect();
        }


        /// <summary>
        /// Each setting is parsed in its own try, so one bad value is logged and skipped without
        /// stopping the rest. Boolean settings are true only when the text equals "true" ignoring
        /// case, and names with no case below, such as build_library, are ignored.
        /// </summary>
        public void loadSettings()
        {

            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            var executingDirectory = new FileInfo(Uri.UnescapeDataString(uri.Path)).DirectoryName;
            this.pluginID = new DirectoryInfo(executingDirectory).Name;

            List<MediaPlayerSetting> al = MediaPlayerInterface.MediaPlayerSettings.getSettingsFromFile(this.ConfigRootLocation);
            // The settings object keeps a reference back to this plugin and its folder, and
            // getSettings returns this same object.
            this.pluginSettings.settingsList = al;
            this.pluginSettings.pluginName = "Kaleidescape";
            this.pluginSettings.fileLocation = this.ConfigRootLocation;
            this.pluginSettings.plugin = this;
            foreach (MediaPlayerInterface.MediaPlayerSetting s in al)
            {
                try
                {
                    switch (s.settingName)
                    {
                        case "active":
                            this.active = (s.settingData.ToLower() == "true") ? true : false;
                            break;
                        case "priority":
                            try
                            {
                                this.priority = Convert.ToInt32(s.settingData);
                            }
                            catch
                            {
                                this.priority = 10;
                            }
                            break;
                        case "playeraddress":
                            this.ServerAddress = s.settingData;
                            break;
                        case "port":
                            try
                            {
                                this.ServerPort = Convert.ToInt32(s.settingData);
                            }
                            catch
                            {
                                this.ServerPort = 10000;
                            }
                            break;
                        case "uselibrary":
                            this.getposterlistfromlibrary = (s.settingData.ToLower() == "true") ? true : false;
                            break;
                        case "onlyrecent":
                            this.onlygetrecentfromlibrary = (s.settingData.ToLower() == "true") ? true : false;
                            break;
                        case "buildonnextrun":
                            this.buildlibraryonnextrun = (s.settingData.ToLower() == "true") ? true : false;
                            break;
                        case "getlocalart":
                            this.getlocalart = (s.settingData.ToLower() == "true") ? true : false;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error Loading Setting. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Put in front of every command string sent to the player by this class.
        /// </summary>
        private string commandPrefix = "01/1/";

        /// <summary>
        /// The command name is matched ignoring case. "test_connection" does nothing and returns
        /// "". "build_library" runs the full scan on the caller's thread, so the call can take
        /// minutes, then returns a count such as "Found 12 movies."
        /// </summary>
        public string executeCommand(string command, string[] args)
        {
            string result = "";

            switch (command.ToLower())
            {
                case "test_connection":
                    break;
                case "build_library":
                    buildLibrary();
                    result = "Found " + library.Count() + " movies.";
                    break;
            }

            return result;
        }

        public MediaPlayerInterface.MediaPlayerSettings getSettings() {
            return this.pluginSettings;
        }

        MediaPlayerInterface.MediaPlayerSettings pluginSettings = new MediaPlayerInterface.MediaPlayerSettings();
        /// <summary>
        /// Stops the main player listening, which is not restarted within this method, then tests
        /// the address and port given in settings, which may not be the saved ones. A port that
        /// does not parse throws out of this method, since this loop has no catch.
        /// </summary>
        public MediaPlayerInterface.PluginTestResult testConnection(MediaPlayerInterface.MediaPlayerSettings settings)
        {
            this.player.stoplisten();
            MediaPlayerInterface.PluginTestResult ptr;
            bool isConnected = false;
            string connectedHostProperties = "";

            string _testPlayerAddress = "";
            int _testPlayerPort = 0;
            foreach (MediaPlayerInterface.MediaPlayerSetting s in settings.settingsList)
            {
                switch (s.settingName)
                {
                    case "playeraddress":
                        _testPlayerAddress = s.settingData;
                        break;
                    case "port":
                        _testPlayerPort = Convert.ToInt32(s.settingData);
                        break;
                }
            }

            // Clears the results of any earlier test before the trial player's handler can write
            // new ones.
            this.testcomplete = false;
            this.testdevicename = "";
            this.testdevicetype = "";
            this.testdeviceip = "";
            Kaleidescape testPlayer = new Kaleidescape(_testPlayerAddress, _testPlayerPort);
            testPlayer.deviceInfoChanged += testplayer_deviceInfoChanged;
            // The queries are sent only if the new player reports a connection straight after it
            // is built.
            if (testPlayer.isConnected())
            {
                testPlayer.listen();
                testPlayer.updateUiState();
                testPlayer.updatePlayStatus();
                testPlayer.updateHighlightedSelection();
                try
                {
                    int retrycount = 2;
                    // Each query goes to the test player, and is sent again every 200 ms, five times a
                    // try as trycommand does, while its field is still empty.
                    for (int i = 0; this.testdeviceip == "" && i < retrycount * 5; i++)
                    {
                        testPlayer.executeCommand(this.commandPrefix + commands.GET_DEVICE_INFO);
                        System.Threading.Thread.Sleep(200);
                    }
                    for (int i = 0; this.testdevicename == "" && i < retrycount * 5; i++)
                    {
                        testPlayer.executeCommand(this.commandPrefix + commands.GET_FRIENDLY_NAME);
                        System.Threading.Thread.Sleep(200);
                    }
                    for (int i = 0; this.testdevicetype == "" && i < retrycount * 5; i++)
                    {
                        testPlayer.executeCommand(this.commandPrefix + commands.GET_DEVICE_TYPE_NAME);
                        System.Threading.Thread.Sleep(200);
                    }
                }
                catch { }
            }

            if (testPlayer.isConnected())
            {
                isConnected = true;
                // Waits up to 20 passes of 500 ms (about 10 s) for testcomplete. Until then the
                // message lists whatever parts have arrived; once complete, it reads name | type |
                // address.
                int waittime = 20;
                int count = 0;
                bool done = false;
                while (done == false && count < waittime)
                {
                    count++;
                    if (this.testcomplete == true)
                    {
                        done = true;
                        connectedHostProperties = this.testdevicename + " | " + this.testdevicetype + " | " + this.testdeviceip;
                    }
                    else
                    {
                        connectedHostProperties = "Unable to get device details. Name: " + (this.testdevicename != null ? this.testdevicename : "") + " | Type: " + (this.testdevicetype != null ? this.testdevicetype : "") + " | Address: " + (this.testdeviceip != null ? this.testdeviceip : "");
                    }
                    System.Threading.Thread.Sleep(500);
                }
                // The trial player is disconnected once the wait ends, whether or not all details
                // arrived.
                testPlayer.stoplistenanddisconnect();
            }
            else
            {
                isConnected = false;
                connectedHostProperties = "";
            } 

            // The event and the returned result carry the same flag and text; pluginID is not set
            // on this event.
            connectionStatusEventArgs e = new connectionStatusEventArgs();
            e.isConnected = isConnected;
            e.connectedHostProperties = connectedHostProperties;
            
            OnTestMediaPlayerConnectionStatusChanged(e);

            ptr = new MediaPlayerInterface.PluginTestResult(isConnected, connectedHostProperties);
            
            
            return ptr;
        }


        /// <summary>
        /// These start as "" rather than null because the retry loops in testConnection test for
        /// "", and testConnection resets them before each test.
        /// </summary>
        private string testdevicename = "";
        private string testdevicetype = "";
        private string testdeviceip = "";
        bool testcomplete = false;
        /// <summary>
        /// The test is complete only when all three values are non-empty; a reply carrying an empty
        /// string keeps testcomplete false, so the wait loop runs its full time.
        /// </summary>
        private void testplayer_deviceInfoChanged(object sender, EventArgs e)
        {
            if (((deviceInfoEventArgs)e).friendlyname != null)
            {
                this.testdevicename = ((deviceInfoEventArgs)e).friendlyname.name;
            }
            if (((deviceInfoEventArgs)e).devicetype != null)
            {
                this.testdevicetype = ((deviceInfoEventArgs)e).devicetype.device_name;
            }
            if (((deviceInfoEventArgs)e).deviceinfo != null)
            {
                this.testdeviceip = ((deviceInfoEventArgs)e).deviceinfo.ip_address;
            }
            if (!string.IsNullOrEmpty(this.testdevicename) && !string.IsNullOrEmpty(this.testdevicetype) && !string.IsNullOrEmpty(this.testdeviceip))
            {
                this.testcomplete = true;
            }
        }

        /// <summary>
        /// Never queries the device; it only reports the cached description. When connected it
        /// returns the cache, or "" with no event if the cache is empty. When disconnected it
        /// returns "" and fires a disconnected event only if nothing was cached before.
        /// </summary>
        public async Task<string> getTestConnectedHostProperties()
        {
            bool foundfromcache = false;
            string connectedtostring = "";
            if (player == null || !player.isConnected())
            { //we haven't tried to connect before based on player values
                if (this.persitconnectedhost == null)
                {
                    foundfromcache = true; //we tried to find it from the cache
                }
                this.persitconnectedhost = ""; //set persitconnectedhost so that we will attempt to try to get new details.
            }
            if (!(this.persitconnectedhost == "" || this.persitconnectedhost == null) || foundfromcache)
            {
                connectedtostring = this.persitconnectedhost;
                foundfromcache = true;
            }
            if (foundfromcache)
            {
                //fire the event to update the connection state.
                MediaPlayerInterface.connectionStatusEventArgs e = new MediaPlayerInterface.connectionStatusEventArgs();
                e.pluginID = this.pluginID;

                // iconfilename stays empty, so the combined path is the folder itself; File.Exists
                // is false for a folder, no icon is loaded, and the web path ends with "/".
                string iconfilename = "";
                e.connectedHostProperties = connectedtostring;
                e.isConnected = (player != null) ? player.isConnected() : false;


                try
                {
                    UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    var executingDirectory = new FileInfo(Uri.UnescapeDataString(uri.Path)).DirectoryName;
                    string iconfile = Path.Combine(executingDirectory, iconfilename);
                    if (File.Exists(iconfile))
                    {
                        e.icon = Image.FromFile(iconfile);
                    }
                    e.iconWebPath = "plugins/" + new DirectoryInfo(executingDirectory).Name + "/" + iconfilename;
                }
                catch { }

                this.OnMediaPlayerConnectionStatusChanged(e);

            }
            return connectedtostring;
        }

        #endregion

        #region library

        #region buildlibrary
       
        /// <summary>
        /// Runs on the calling thread and drives the player's own screen. It leaves standby, waits
        /// until the UI state is known, goes to the movie list, and waits for a highlighted
        /// selection. It then pages up to the top and steps down one movie at a time, looking up
        /// each title and year on TMDb. Every step waits 3 s, so 300 movies take at least 15
        /// minutes.
        /// </summary>
        private void buildLibrary()
        {
            library.Clear();
            buildlibrary = true;
            // Each loop below also checks buildlibrary, which this method sets true on entry and
            // false only when it finishes.
            this.player.executeCommand(this.commandPrefix + commands.LEAVE_STANDBY,false);
            // The UI state and the highlighted selection arrive through the player's events, so
            // these loops re-send the request every 3 s until the cached value appears.
            while (this.buildlibrary && player._uiState == null)
            {
                this.player.executeCommand(this.commandPrefix + commands.GET_UI_STATE, false);
                System.Threading.Thread.Sleep(3000);
            }
            while (this.buildlibrary && (player._uiState != null && player._uiState.screen != screen.movie_list))
            { //make sure we return to the movie screen
                this.player.executeCommand(this.commandPrefix + commands.GO_MOVIE_LIST, false);
                System.Threading.Thread.Sleep(3000);
            }

            while (this.buildlibrary && player._contentdetails == null)
            {
                player.executeCommand(commandPrefix + commands.GET_HIGHLIGHTED_SELECTION, false);
                System.Threading.Thread.Sleep(3000);
            }
            //move to the first one of all letters.
            ContentDetails prev = new ContentDetails();

            // Pages up twice per pass (1 s, then 3 s waits) until a pass leaves the title and year
            // unchanged, which is taken to mean the top of the list. The empty ContentDetails
            // makes the first comparison differ, so at least one pass always runs.
            while (this.buildlibrary && (player._contentdetails.Title != prev.Title || player._contentdetails.Year != prev.Year))
            {
                prev = player._contentdetails;
                player.executeCommand(commandPrefix + commands.PAGE_UP, false);
                System.Threading.Thread.Sleep(1000);
                player.executeCommand(commandPrefix + commands.PAGE_UP, false);
                System.Threading.Thread.Sleep(3000);

            }
            ContentDetails prevdetails = new ContentDetails() ;


            // Steps down until a step leaves the title and year unchanged, taken as the end of the
            // list. Two neighbouring entries with the same title and year also look unchanged, so
            // the scan ends at them.
            while (this.buildlibrary && (player._contentdetails.Title != prevdetails.Title || player._contentdetails.Year != prevdetails.Year))
            {
                if (player._contentdetails != null && !string.IsNullOrEmpty(player._contentdetails.Title))
                {
                    try
                        {
                            // A year that does not convert throws, and the catch skips that movie;
                            // only the first search result is taken.
                            var search = this.tmdb.SearchMovie(player._contentdetails.Title,1,"",false,Convert.ToInt32(player._contentdetails.Year));
                            if (search.results.Count > 0)
                            {
                                var searchresult = tmdb.GetMovieInfo(search.results[0].id);
                                posterListObject plo = new posterListObject(searchresult.imdb_id, searchresult.title, "Kaleidescape");
                                // Entries whose posterid comes out blank are left out of the
                                // library.
                                if (!string.IsNullOrWhiteSpace(plo.posterid))
                                {
                                    library.Add(plo);
                                }
                        }
                        }
                        catch { }
                    }
                prevdetails = player._contentdetails;
                player.executeCommand(commandPrefix + commands.DOWN, false);
                System.Threading.Thread.Sleep(3000);
                
            }

            // Cleared before the event so that the scan counts as finished by the time listeners
            // receive the list.
            buildlibrary = false;

            foreach (posterListObject p in library)
            {
                Console.WriteLine(p.title + " (" + p.posterid + ")");
            }

            Console.WriteLine("Done building library.");
            //generate an event to pull the library.
            MoviePosterCommon.pluginLibraryEventArgs plea = new pluginLibraryEventArgs();
            plea.library = library;
            OnLibraryUpdated(plea);
        }
        /// <summary>
        /// Starts true and is set again on entry to buildLibrary; it acts as the continue condition
        /// for each of the scan's wait loops.
        /// </summary>
        bool buildlibrary = true;
        /// <summary>
        /// Raised once at the end of every completed scan, with pluginLibraryEventArgs holding the
        /// library list.
        /// </summary>
        public event EventHandler LibraryUpdated;
        protected virtual void OnLibraryUpdated(EventArgs e)
        {
            EventHandler handler = LibraryUpdated;
            if (handler != null)
                handler(this, e);
        }
        #endregion

        #endregion
        #endregion
    }
}
