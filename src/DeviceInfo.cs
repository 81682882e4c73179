/*
 * Wraps a parsed EventMessage in typed views, one class per kind of device reply, so callers read
 * fields by name instead of by parameter index. Each property reads its parameter through
 * getStringParameter on every access and converts it there, so nothing is cached and a wrapper
 * always reflects the message it holds. Numeric fields go through Convert.ToInt32, which throws on
 * the empty string that getStringParameter returns for a missing parameter. The two name classes
 * catch read errors and yield an empty string instead. Each Equals overload compares the decoded
 * fields, and the listener uses it to raise change events only on new values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KaleidescapeMediaInterface
{
    public class PowerState
    {
        EventMessage e;
        public PowerState(EventMessage em)
        {
            e = em;
        }

        /// <summary>
        /// Parameter 0 holds the overall state; the remaining parameters are per-zone values read
        /// by zonestates.
        /// </summary>
        public powerstate state
        {
            get { return (powerstate) Convert.ToInt32(e.getStringParameter(0)); }
        }

        /// <summary>
        /// Builds a new list on every read from parameters 1 onward; for parameters ("1", "1", "0")
        /// it yields two entries, the casts of 1 and 0, and with only one parameter it is empty.
        /// </summary>
        public List<zonestate> zonestates
        {
            get
            {
                var z = new List<zonestate>();
                for (var i = 1; i < e.responseparameters.Count(); i++)
                {
                    z.Add((zonestate)Convert.ToInt32(e.getStringParameter(i)));
                }

                return z;
            }
        }

        /// <summary>
        /// An overload taking PowerState, not an override of object.Equals, so == and collection
        /// lookups still compare references; zones must match in count and order for SequenceEqual.
        /// </summary>
        public bool Equals(PowerState ps)
        {
            if (this.state == ps.state && this.zonestates.SequenceEqual(ps.zonestates))
                return true;
            return false;
        }
    }

    public class SystemReadiness
    {
        EventMessage e;
        public SystemReadiness(EventMessage em)
        {
            e = em;
        }

        public bool Equals(SystemReadiness ps)
        {
            if (this.state == ps.state)
                return true;
            return false;
        }

        public systemreadinessstate state
        {
            get { return (systemreadinessstate)Convert.ToInt32(e.getStringParameter(0)); }
        }
        
    }

    public class UiState
    {
        EventMessage e;
        public UiState(EventMessage em)
        {
            e = em;
        }

        /// <summary>
        /// Four positional parameters: screen at 0, popup at 1, dialog at 2, saver at 3; a reply
        /// with fewer than four makes the later getters throw on the empty string.
        /// </summary>
        public screen screen
        {
            get { return (screen)Convert.ToInt32(e.getStringParameter(0)); }
        }
        public popup popup
        {
            get { return (popup)Convert.ToInt32(e.getStringParameter(1)); }
        }
        public dialog dialog
        {
            get { return (dialog)Convert.ToInt32(e.getStringParameter(2)); }
        }
        public saver saver
        {
            get { return (saver)Convert.ToInt32(e.getStringParameter(3)); }
        }

        public bool Equals(UiState us)
        {
            if (this.screen == us.screen && this.popup == us.popup && this.dialog == us.dialog && 
            this.saver == us.saver )
                return true;
            return false;
        }
    }

    public class PlayStatus
    {
        EventMessage e;
        public PlayStatus(EventMessage em)
        {
            e = em;
        }
        /// <summary>
        /// Parameters 0 through 7 map in order to mode, speed, title number, title length, title
        /// position, chapter number, chapter length and chapter position, each taken as a plain
        /// integer.
        /// </summary>
        public playmode mode
        {
            get
            {
                return (playmode)Convert.ToInt32(e.getStringParameter(0));
            }
        }

        public int speed
        {
            get
            {
                return Convert.ToInt32(e.getStringParameter(1));

            }
        }

        public int title_num
        {
            get
            {
                return Convert.ToInt32(e.getStringParameter(2));
            }
        }

        public int title_length_secs
        {
            get
            {
                return Convert.ToInt32(e.getStringParameter(3));
            }
        }

        public int title_loc_secs
        {
            get
            {
                return Convert.ToInt32(e.getStringParameter(4));
            }
        }

        public int chap_num
        {
            get
            {
                return Convert.ToInt32(e.getStringParameter(5));
            }
        }

        public int chap_len_secs
        {
            get
            {
                return Convert.ToInt32(e.getStringParameter(6));
            }
        }

        public int chap_loc_secs
        {
            get
            {
                return Convert.ToInt32(e.getStringParameter(7));
            }
        }

        /// <summary>
        /// All eight getters are parsed on both sides, so one comparison parses sixteen parameters
        /// and throws if either message lacks one.
        /// </summary>
        public bool Equals(PlayStatus p)
        {
            if (this.mode == p.mode && speed == p.speed && title_length_secs == p.title_length_secs &&
                title_loc_secs == p.title_loc_secs && title_num == p.title_num &&
                chap_len_secs == p.chap_len_secs && chap_loc_secs == p.chap_loc_secs &&
                chap_num == p.chap_num)
                return true;
            return false;
        }
    }

    public class DeviceTypeName
    {
        EventMessage e;
        public DeviceTypeName(EventMessage em)
        {
            e = em;
        }

        public string device_name
        {
            get
            {
                // The catch covers exceptions from the read itself, such as a null parameter list;
                // a missing index does not throw and already yields an empty string.
                try
                {
                    return e.getStringParameter(0);
                }
                catch
                {
                    return "";
                }
            }
        }

        public bool Equals(DeviceTypeName dtn)
        {
            if (this.device_name == dtn.device_name)
                return true;
            return false;
        }
    }

    public class FriendlyName
    {
        EventMessage e;
        public FriendlyName(EventMessage em)
        {
            e = em;
        }

        public string name
        {
            get
            {
                try
                {
                    return e.getStringParameter(0);
                }
                catch
                {
                    return "";
                }
            }
        }
        public bool Equals(FriendlyName fn)
        {
            if (name == fn.name)
                return true;
            return false;
        }

    }

    public class DeviceInfo
    {

        EventMessage e;
        public DeviceInfo(EventMessage em)
        {
            e = em;
        }

        /// <summary>
        /// Compares all four fields; a reply differing only in ip_address still counts as a change.
        /// </summary>
        public bool Equals(DeviceInfo di)
        {
            if ( this.device_type == di.device_type &&
                this.cpdid == di.cpdid && this.ip_address == di.ip_address && 
               this.serial_num == di.serial_num)
                return true;
            return false;
        }

        /// <summary>
        /// The four string fields come straight from parameters 0 to 3 unconverted, so a short
        /// reply gives empty strings rather than an exception.
        /// </summary>
        public string device_type
        {
            get
            {
                return e.getStringParameter(0);
            }
        }

        public string serial_num
        {
            get
            {
                return e.getStringParameter(1);
            }
        }
        public string cpdid
        {
            get
            {
                return e.getStringParameter(2);
            }
        }
        public string ip_address
        {
            get
            {
                return e.getStringParameter(3);
            }
        }
    }
}
