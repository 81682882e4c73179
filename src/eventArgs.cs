/*
 * Event argument types the listener raises, each pairing the raw text read from the connection
 * with a parsed object. dataRecievedEventArgs holds one group of consecutive reply lines.
 * deviceInfoEventArgs carries all three cached device wrappers, any of which may still be null.
 */
using System;
using System.Collections.Generic;

namespace KaleidescapeMediaInterface
{
    #region Event args
    public class dataRecievedEventArgs : EventArgs
    {
        public string rawdata  { get; set; }
        public List<EventMessage> eventMessage { get; set; }
    }
    public class contentDetailsEventArgs : EventArgs
    {
        public string rawdata { get; set; }
        public ContentDetails contentDetails { get; set; }
    }
    public class deviceInfoEventArgs : EventArgs
    {
        public string rawdata { get; set; }
        public DeviceInfo deviceinfo { get; set; }
        public DeviceTypeName devicetype { get; set; }
        public FriendlyName friendlyname{ get; set; }
    }
    /// <summary>
    /// As raised by the listener, this and the UI, readiness and power args below have no
    /// properties set; handlers read the new state from the listener's public fields.
    /// </summary>
    public class playStatusEventArgs : EventArgs
    {
        public string rawdata { get; set; }
        public PlayStatus playStatus { get; set; }
    }
    public class uiStateEventArgs : EventArgs
    {
        public string rawdata { get; set; }
        public UiState uiState { get; set; }
    }
    public class systemReadinessStateEventArgs : EventArgs
    {
        public string rawdata { get; set; }
        public SystemReadiness readinessState { get; set; }
    }
    public class powerStateEventArgs : EventArgs
    {
        public string rawdata { get; set; }
        public PowerState powerState { get; set; }
    }
    public class selectionChangedEventArgs : EventArgs
    {
        public string rawdata { get; set; }
        public EventMessage eventMessage { get; set; }
    } 
    #endregion
}
