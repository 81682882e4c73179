/*
 * Talks to a media player over a TelnetConnection: commands go out as prefixed text lines, and a
 * background thread reads the replies and turns them into cached state and change events.
 * listenfordata polls the connection every 500 ms, splits what it reads into lines and checks each
 * checksum. It groups the lines so that a content overview travels with its detail lines.
 * executeAction reacts to single lines at once, while inpectData handles each finished group,
 * replacing a cached wrapper and raising its event only when the reply differs from the cache.
 * Power state and content details also steer the loop, which asks for the highlighted selection
 * until details have been loaded.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace KaleidescapeMediaInterface
{
    #region response
    /// <summary>
    /// Reply names as they appear in a message's name field; code compares them with the uppercased
    /// name, so replies match whatever their case.
    /// </summary>
    public class response
    {
        public const string CONTENT_DETAILS_OVERVIEW = "CONTENT_DETAILS_OVERVIEW";
        public const string CONTENT_DETAILS = "CONTENT_DETAILS";
        public const string HIGHLIGHTED_SELECTION = "HIGHLIGHTED_SELECTION";
        public const string FRIENDLY_NAME = "FRIENDLY_NAME";
        public const string DEVICE_INFO = "DEVICE_INFO";
        public const string DEVICE_TYPE_NAME = "DEVICE_TYPE_NAME";
        public const string DEVICE_POWER_STATE = "DEVICE_POWER_STATE";
        public const string PLAYER_RESTART = "PLAYER_RESTART";
        public const string PLAY_STATUS = "PLAY_STATUS";
        public const string PLAYING_TITLE_NAME = "PLAYING_TITLE_NAME";
        public const string UI_STATE = "UI_STATE";
        public const string MOVIE_LOCATION = "MOVIE_LOCATION";
        public const string SYSTEM_READINESS_STATE = "SYSTEM_READINESS_STATE";
        public const string LEAVE_IDLE_MODE = "LEAVE_IDLE_MODE";
    }
    #endregion
    #region commands
    /// <summary>
    /// Command bodies; the trailing ':' ends the name field and any arguments are appended after
    /// it, as GET_CONTENT_DETAILS does with a handle and "::".
    /// </summary>
    public class commands
    {
        public const string GET_CONTENT_DETAILS = "GET_CONTENT_DETAILS:";
        public const string GET_HIGHLIGHTED_SELECTION = "GET_HIGHLIGHTED_SELECTION:";
        public const string UP = "UP:";
        public const string DOWN = "DOWN:";
        public const string LEFT = "LEFT:";
        public const string RIGHT = "RIGHT:";
        public const string SELECT = "SELECT:";
        public const string PLAY = "PLAY:";
        public const string STOP = "STOP:";
        public const string PREVIOUS = "PREVIOUS:";
        public const string NEXT = "NEXT:";
        public const string PAGE_UP = "PAGE_UP:";
        public const string PAGE_DOWN = "PAGE_DOWN:";
        public const string GO_MOVIE_COVERS = "GO_MOVIE_COVERS:";
        public const string GO_MOVIE_LIST = "GO_MOVIE_LIST:";
        public const string GET_FRIENDLY_NAME = "GET_FRIENDLY_NAME:";
        public const string GET_DEVICE_INFO = "GET_DEVICE_INFO:";
        public const string GET_DEVICE_TYPE_NAME = "GET_DEVICE_TYPE_NAME:";
        public const string GET_DEVICE_POWER_STATE = "GET_DEVICE_POWER_STATE:";
        public const string PLAYER_RESTART = "PLAYER_RESTART:";
        public const string ENTER_STANDBY = "ENTER_STANDBY:";
        public const string LEAVE_STANDBY = "LEAVE_STANDBY:";
        public const string GET_PLAY_STATUS = "GET_PLAY_STATUS:";
        public const string GET_PLAYING_TITLE_NAME = "GET_PLAYING_TITLE_NAME:";
        public const string GET_UI_STATE = "GET_UI_STATE:";
        public const string GET_MOVIE_LOCATION = "GET_MOVIE_LOCATION:";
        public const string GET_SYSTEM_READINESS_STATE = "GET_SYSTEM_READINESS_STATE:";
        public const string LEAVE_IDLE_MODE = "LEAVE_IDLE_MODE:";
    }
    #endregion
    /// <summary>
    /// The state fields are written by the listening thread and read by callers and handlers; each
    /// cache is assigned before its event is raised, so a handler already sees the reply that
    /// raised it.
    /// </summary>
    public class Kaleidescape
    {
        #region Event Handlers
        public event EventHandler dataRecieved;
        protected virtual void OnDataRecieved(EventArgs e)
        {
            // Copying the delegate to a local first keeps a handler removed on another thread from
            // turning the invoke into a null call between the check and the call.
            EventHandler dr = dataRecieved;
            dr?.Invoke(this, e);
        }

        public event EventHandler rawDataRecieved;
        protected virtual void OnRawDataRecieved(EventArgs e)
        {
            EventHandler dr = rawDataRecieved;
            dr?.Invoke(this, e);
        }

        /// <summary>
        /// Every event is a plain EventHandler, so handlers receive EventArgs and must cast to the
        /// specific args type the raiser passes.
        /// </summary>
        public event EventHandler highlightedSlectionChanged;
        protected virtual void OnHighlightedSlectionChanged(EventArgs e)
        {
            EventHandler dr = highlightedSlectionChanged;
            dr?.Invoke(this, e);
        }

        public event EventHandler contentDetailsChanged;
        protected virtual void OnContentDetailsChanged(EventArgs e)
        {
            EventHandler dr = contentDetailsChanged;
            dr?.Invoke(this, e);
        }
        public event EventHandler playStatusChanged;
        protected virtual void OnPlayStatusChanged(EventArgs e)
        {
            EventHandler dr = playStatusChanged;
            dr?.Invoke(this, e);
        }
        public event EventHandler uiStateChanged;
        protected virtual void OnUiStateChanged(EventArgs e)
        {
            EventHandler dr = uiStateChanged;
            dr?.Invoke(this, e);
        }

        public event EventHandler powerStateChanged;
        protected virtual void OnPowerStateChanged(EventArgs e)
        {
            EventHandler dr = powerStateChanged;
            dr?.Invoke(this, e);
        }
        public event EventHandler systemReadinessChanged;
        protected virtual void OnSystemReadinessChanged(EventArgs e)
        {
            EventHandler dr = systemReadinessChanged;
            dr?.Invoke(this, e);
        }

        public event EventHandler deviceInfoChanged;
        protected virtual void OnDevcieInfoChanged(EventArgs e)
        {
            EventHandler dr = deviceInfoChanged;
            dr?.Invoke(this, e);
        }
        #endregion

        // device info can be updated for multiple messages lets keep an eye on it 
        public DeviceInfo _deviceInfo = null;
        /// <summary>
        /// Each of these caches stays null until its first reply arrives and is then replaced only
        /// by a reply that differs from it.
        /// </summary>
        public DeviceTypeName _deviceTypename = null;
        public FriendlyName _friendlyname = null;
        public PlayStatus _playstatus = null;
        public UiState _uiState = null;
        public string _playingTitlename = null;
        public SystemReadiness _systemReadiness = null;
        public PowerState _powerstate = null;
        /// <summary>
        /// Replaced on every content overview, without comparison; while it is null and the player
        /// reports powered_on, the listener keeps asking for the highlighted selection.
        /// </summary>
        public ContentDetails _contentdetails = null;

        private string hostaddress = "";
        private int tcpPort = 10000;
        private TelnetConnection tc;
        private Thread listenthread;
        /// <summary>
        /// Handle from the latest highlighted-selection reply, used to ask for that title's
        /// details.
        /// </summary>
        private string HIGHLIGHTED_SELECTION_HANDLE = "";
        /// <summary>
        /// Device id and sequence fields in the '/'-separated layout of buildCommandString, put
        /// before every command body.
        /// </summary>
        private string commandPrefix =  "01/1/";

        /// <summary>
        /// Checked on each loop pass and again when the loop ends; clearing it stops both listening
        /// and reconnecting.
        /// </summary>
        private bool _listen = true;
        /// <summary>
        /// A failed connection is only logged, leaving tc null: isConnected then reports false, and
        /// listen goes straight to one reconnect attempt.
        /// </summary>
        public Kaleidescape(string host, int port)
        {
            hostaddress = host;
            tcpPort = port;
            HIGHLIGHTED_SELECTION_HANDLE = "";
            try
            {
                
                tc = new TelnetConnection(hostaddress, tcpPort);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error connecting: " + ex.Message);

            }
        }

        public bool isConnected()
        {
            if (tc == null)
                return false;
            return tc.IsConnected;
        }

        /// <summary>
        /// Asks for the details of the given title and returns an empty ContentDetails at once;
        /// the details arrive later through contentDetailsChanged.
        /// </summary>
        public ContentDetails getContent(string content_handle)
        {
            // With handle "H" the line sent is "01/1/GET_CONTENT_DETAILS:H::".
            string mess = string.Format("{0}{1}{2}::", commandPrefix, commands.GET_CONTENT_DETAILS, content_handle);
            executeCommand(mess);
            return new ContentDetails();
        }
        /// <summary>
        /// Each call starts another thread running listenfordata; only the newest is kept in
        /// listenthread, so only that one is aborted by the stop methods.
        /// </summary>
        public void listen()
        {
            _listen = true;
            listenthread = new Thread(new ThreadStart(listenfordata));
            listenthread.Start();
        }

        public void stoplistenanddisconnect()
        {
            // The flag is cleared before the disconnect so that the listener, whose loop ends when
            // the connection drops, does not reconnect.
            _listen = false;

            // Nothing is disconnected when no listening thread was ever started.
            if(listenthread != null)
            {
                try
                {
                    if (tc != null)
                        tc.disconnect();
                    // Thread.Abort throws PlatformNotSupportedException on .NET Core and later;
                    // the empty catch swallows it, and the thread is left to end when its loop
                    // next checks the cleared flag.
                    listenthread.Abort();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Stops reading but keeps the connection, so commands can still be sent; their replies are
        /// then read only through executeCommand with getreponse set.
        /// </summary>
        public void stoplisten()
        {
            _listen = false;

            if (listenthread != null)
            {
                try
                {
                    listenthread.Abort();
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// Runs on the listening thread; each pass may send a selection query, then reads whatever
        /// the connection returns and processes it line by line before sleeping.
        /// </summary>
        public void listenfordata()
        {
            try
            {
                while (_listen && tc != null && tc.IsConnected)
                {
                    // Polls on every pass, about every 500 ms, until a content overview arrives;
                    // each selection reply then requests details through executeAction.
                    if (_contentdetails == null && _powerstate != null && _powerstate.state == powerstate.powered_on)
                    {
                        updateHighlightedSelection();
                    }

                    string s = tc.Read();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        Console.WriteLine(s);
                        
                        var d = new dataRecievedEventArgs();
                        d.eventMessage = new List<EventMessage>();
                        // Splitting on '\r' and '\n' separately turns each "\r\n" into an empty
                        // piece, which the whitespace check then drops.
                        foreach (var dat in s.Split("\r\n".ToCharArray()).ToList())
                        {
                            if (!string.IsNullOrWhiteSpace(dat))
                            {
                                var rawdata = Command.parseCommandResponse(dat);
                                // Lines with a bad checksum are logged and dropped without closing
                                // the current group.
                                if (rawdata != null && rawdata.isvalidchecksum)
                                {
                                    // Every reply but a content detail line starts a new group,
                                    // so the group before it is inspected first.
                                    if (d.eventMessage.Count > 0 && rawdata.messagename != response.CONTENT_DETAILS)
                                    {
                                        inpectData(d);
                                        OnDataRecieved(d);
                                        d = new dataRecievedEventArgs();
                                        d.eventMessage = new List<EventMessage>();
                                    }
                                    try
                                    {
                                        // rawdata is the whole read, not this line, so every group
                                        // formed from one read carries the same text. An exception
                                        // from executeAction is swallowed, and the line stays in
                                        // the group.
                                        d.eventMessage.Add(rawdata);
                                        d.rawdata = s;
                                        executeAction(rawdata);
                                        continue;
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                }
                                Console.WriteLine("ChecksumInvalid, skipping");
                            }
                        }
                     
                        // inpectData dispatches on the first line of a group, which carries a
                        // content overview's detail lines with it.
                        inpectData(d);
                        // The last group of each read is closed here, so grouping never spans two
                        // reads.
                        OnDataRecieved(d);
                    }
                    // Sets the pace of polling: passes, and the selection queries they send, are
                    // at least 500 ms apart.
                    Thread.Sleep(500);
                }
            }
            catch
            {

            }

            // Reached once the loop ends or throws. Unless stoplisten has cleared _listen, it
            // reconnects if the link is gone, and starts listening again by recursion. A failed
            // reconnect is only logged and ends the listening.
            if (_listen)
            {
                if (tc == null || !tc.IsConnected)
                {
                    // trying to reconnect
                    try
                    {
                        // Any old connection object is disconnected before a new one replaces it.
                        if (tc != null)
                            tc.disconnect();
                        tc = new TelnetConnection(hostaddress, tcpPort);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error connecting: " + ex.Message);
                        return;
                    }
                }
                // Restarts listening on the same thread by calling itself, also when the
                // connection is still up but the loop ended through an exception.
                listenfordata();
            }
               
        }

        #region Commands

        /// <summary>
        /// The update methods only send a query; its reply arrives through the listener and its
        /// events, not as a return value.
        /// </summary>
        public void updateHighlightedSelection()
        {
            executeCommand(commandPrefix + commands.GET_HIGHLIGHTED_SELECTION);
        }

        public void updateUiState()
        {
            executeCommand(commandPrefix + commands.GET_UI_STATE);
        }

        public void updatePlayStatus()
        {
            executeCommand(commandPrefix + commands.GET_PLAY_STATUS);
        }


        /// <summary>
        /// Runs for each valid line as it is parsed, before its group is inspected; only
        /// highlighted-selection replies do anything here.
        /// </summary>
        public void executeAction(EventMessage em)
        {
            var actionName = em.messagename.ToUpper();
            switch (actionName)
            {
                case response.HIGHLIGHTED_SELECTION:
                    // Parameter 0 is the selected handle; a reply without parameters throws here,
                    // and the catch in listenfordata skips the rest of this action.
                    HIGHLIGHTED_SELECTION_HANDLE = em.responseparameters[0];
                    var sel = new selectionChangedEventArgs();
                    sel.eventMessage = em;
                    OnHighlightedSlectionChanged(sel);
                    // Chains the details request, so each selection reply is followed by a request
                    // for that title's details.
                    executeCommand(commandPrefix + commands.GET_CONTENT_DETAILS + HIGHLIGHTED_SELECTION_HANDLE + "::");
                    break;
            }
        }

        /// <summary>
        /// Dispatches on the first line's name only. An overview group is read line by line; every
        /// other branch wraps that first line and compares it with its cache through the typed
        /// Equals. It replaces the cache and raises the event only when the reply is new or
        /// changed. An exception in a branch, such as a getter failing on a short reply during
        /// comparison, is swallowed and leaves the cache as it was.
        /// </summary>
        public void inpectData(dataRecievedEventArgs e)
        {
            try
            {
                if (e.eventMessage.Count > 0)
                {
                    if (e.eventMessage[0].messagename != null)
                    {
                        if (e.eventMessage[0].messagename.ToUpper() == response.CONTENT_DETAILS_OVERVIEW)
                        {
                            // A fresh object per overview, so fields absent from this group stay
                            // at their defaults: "" for Title and Year, null for the rest.
                            _contentdetails = new ContentDetails();
                            foreach (var ev in e.eventMessage)
                            {
                                try
                                {
                                    var msg = ev.messagename.ToUpper();
                                    if (msg == response.CONTENT_DETAILS_OVERVIEW)
                                    {
                                        continue;
                                    }

                                    if (msg == response.CONTENT_DETAILS)
                                    {
                                        // Parameter 1 names the field and parameter 2 holds its
                                        // value; with parameters (x, "Title", "Up") the name
                                        // uppercases to "TITLE" and Title becomes "Up". Unknown
                                        // names are ignored. A line with too few parameters throws
                                        // into the per-line catch without stopping the others.
                                        var action = ev.responseparameters[1].ToUpper();
                                        switch (action)
                                        {
                                            case "TITLE":
                                                _contentdetails.Title = ev.responseparameters[2];
                                                break;
                                            case "COVER_URL":
                                                _contentdetails.Cover_URL = ev.responseparameters[2];
                                                break;
                                            case "HIRES_COVER_URL":
                                                _contentdetails.HiRes_Cover_URL = ev.responseparameters[2];
                                                break;
                                            case "RATING":
                                                _contentdetails.Rating = ev.responseparameters[2];
                                                break;
                                            case "RATING_REASON":
                                                _contentdetails.Rating_reason = ev.responseparameters[2];
                                                break;
                                            case "YEAR":
                                                _contentdetails.Year = ev.responseparameters[2];
                                                break;
                                            case "RUNNING_TIME":
                                                _contentdetails.Running_time = ev.responseparameters[2];
                                                break;
                                            case "ACTORS":
                                                _contentdetails.Actors = ev.responseparameters[2];
                                                break;
                                            case "DIRECTORS":
                                                // scrubcommandmessage turns an escaped r into a
                                                // carriage return, and this split uses it as the
                                                // separator: "A\rB" becomes ["A", "B"]. The single
                                                // Director and Genre fields are not set here.
                                                _contentdetails.Directors = ev.responseparameters[2].Split('\r').ToList();
                                                break;
                                            case "GENRES":
                                                _contentdetails.Genres = ev.responseparameters[2].Split('\r').ToList();
                                                break;
                                            case "SYNOPSIS":
                                                _contentdetails.Synopsis = ev.responseparameters[2];
                                                break;
                                            case "COLOR_DESCRIPTION":
                                                _contentdetails.Color_description = ev.responseparameters[2];
                                                break;
                                            case "COUNTRY":
                                                _contentdetails.Country = ev.responseparameters[2];
                                                break;
                                            case "ASPECT_RATIO":
                                                _contentdetails.Aspect_ratio = ev.responseparameters[2];
                                                break;
                                            case "DISC_LOCATION":
                                                _contentdetails.Disc_location = ev.responseparameters[2];
                                                break;
                                            case "CONTENT_HANDLE":
                                                _contentdetails.Content_handle = ev.responseparameters[2];
                                                break;
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // Raised for every overview group, even one identical to the last.
                            var d = new contentDetailsEventArgs();
                            d.contentDetails = _contentdetails;
                            d.rawdata = e.rawdata;
                            // trigger event
                            OnContentDetailsChanged(d);
                        }
                        else if (e.eventMessage[0].messagename.ToUpper() == response.DEVICE_INFO)
                        {
                            try
                            {
                                // The args carry the other two cached wrappers as well, so a
                                // handler gets the whole device picture; those may be null until
                                // their replies arrive.
                                var reply = new DeviceInfo(e.eventMessage[0]);
                                if (_deviceInfo == null || !_deviceInfo.Equals(reply))
                                {
                                    _deviceInfo = reply;
                                    var d = new deviceInfoEventArgs();
                                    d.deviceinfo = _deviceInfo;
                                    d.devicetype = _deviceTypename;
                                    d.friendlyname = _friendlyname;
                                    // trigger event
                                    OnDevcieInfoChanged(d);
                                }
                            }
                            catch
                            {
                            }
                        }
                        else if (e.eventMessage[0].messagename.ToUpper() == response.DEVICE_TYPE_NAME)
                        {
                            try
                            {
                                var reply = new DeviceTypeName(e.eventMessage[0]);

                                if (_deviceTypename == null || !_deviceTypename.Equals(reply))
                                {
                                    _deviceTypename = reply;
                                    var d = new deviceInfoEventArgs();
                                    d.deviceinfo = _deviceInfo;
                                    d.devicetype = _deviceTypename;
                                    d.friendlyname = _friendlyname;
                                    // trigger event
                                    OnDevcieInfoChanged(d);
                                }
                            }
                            catch
                            {
                            }
                        }
                        else if (e.eventMessage[0].messagename.ToUpper() == response.DEVICE_POWER_STATE)
                        {
                            try
                            {
                                // Unlike the device branches, the args carry nothing; handlers
                                // read _powerstate, which also gates the selection polling in
                                // listenfordata.
                                var reply = new PowerState(e.eventMessage[0]);
                                if (_powerstate == null || !_powerstate.Equals(reply))
                                {
                                    _powerstate = reply;
                                    // trigger event
                                    var d = new powerStateEventArgs();
                                    OnPowerStateChanged(d);
                                }
                            }
                            catch
                            {
                            }

                        }
                        else if (e.eventMessage[0].messagename.ToUpper() == response.FRIENDLY_NAME)
                        {
                            try
                            {
                                // Raises the same deviceInfoChanged event as the device info and
                                // type branches.
                                var reply = new FriendlyName(e.eventMessage[0]);
                                if (_friendlyname == null || !_friendlyname.Equals(reply))

                                {
                                    _friendlyname = reply;
                                    var d = new deviceInfoEventArgs();
                                    d.deviceinfo = _deviceInfo;
                                    d.devicetype = _deviceTypename;
                                    d.friendlyname = _friendlyname;
                                    // trigger event
                                    OnDevcieInfoChanged(d);
                                }

                            }
                            catch
                            {
                            }
                        }
                        else if (e.eventMessage[0].messagename.ToUpper() == response.PLAY_STATUS)
                        {
                            try
                            {
                                // A difference in any of the eight play fields, such as an
                                // advancing position, counts as a change and raises the event.
                                var reply = new PlayStatus(e.eventMessage[0]);

                                if (_playstatus == null || !_playstatus.Equals(reply))
                                {
                                    _playstatus = reply;
                                    // trigger event
                                    var d = new playStatusEventArgs();
                                    OnPlayStatusChanged(d);
                                }
                            }
                            catch
                            {
                            }
                        }
                        else if (e.eventMessage[0].messagename.ToUpper() == response.PLAYING_TITLE_NAME)
                        {
                        }
                        else if (e.eventMessage[0].messagename.ToUpper() == response.PLAYER_RESTART)
                        {
                        }
                        else if (e.eventMessage[0].messagename.ToUpper() == response.SYSTEM_READINESS_STATE)
                        {
                            try
                            {
                                // Compares only the readiness value, parameter 0.
                                var reply = new SystemReadiness(e.eventMessage[0]);
                                if (_systemReadiness == null || !_systemReadiness.Equals(reply))
                                {
                                    _systemReadiness = reply;
                                    var d = new systemReadinessStateEventArgs();
                                    OnSystemReadinessChanged(d);
                                }
                            }
                            catch
                            {
                            }
                        }
                        else if (e.eventMessage[0].messagename.ToUpper() == response.UI_STATE)
                        {
                            try
                            {
                                // A change in screen, popup, dialog or saver raises the event; the
                                // args are empty, so handlers read _uiState.
                                var reply = new UiState(e.eventMessage[0]);
                                if (_uiState == null || !_uiState.Equals(reply))
                                {
                                    _uiState = reply;
                                    var d = new uiStateEventArgs();
                                    OnUiStateChanged(d);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the line and, only if getreponse is set, reads once from the connection and
        /// returns that text; by default it returns an empty string at once and leaves any reply
        /// for the listener.
        /// </summary>
        public string executeCommand (string command, bool getreponse = false)
        {
            tc.WriteLine(command);
            string results = "";
            if (getreponse)
            {
                results = tc.Read();
            }
            return results;
        }
        #endregion
    }


}
