/*
 * Builds outgoing command strings and parses incoming reply lines into EventMessage objects.
 * parseCommandResponse checks the checksum first, splits the line on ':', rejoins fields whose ':'
 * was escaped, then takes header, message name, parameters and checksum by position. Each
 * parameter is decoded with scrubcommandmessage. EventMessage then serves every parameter by
 * index, with out-of-range indexes reading as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KaleidescapeMediaInterface
{
    public class Command
    {
        private string deviceid { get; set; }
        private string sequencenumber { get; set; }
        private string messagebody { get; set; }
        public Command(string DeviceID, string Sequence, string Message)
        {
            deviceid = DeviceID;
            sequencenumber = Sequence;
            messagebody = Message;
        }
        #region Command Methods

        /// <summary>
        /// Joins the three parts with '/', so ("01", "1", "PLAY:") gives "01/1/PLAY:", the same
        /// layout as the prefix the listener class puts before its commands.
        /// </summary>
        public static string buildCommandString(string DeviceID, string Sequence, string Message)
        {
            return DeviceID + "/" + Sequence + "/" + Message;
        }

        /// <summary>
        /// Decodes one field up to its terminating ':'; a backslash makes the next character
        /// literal, so "A\:B:" gives "A:B". An unescaped '/' or a character outside space to tilde
        /// ends the field early, and any ending without a ':' is logged as unterminated. The text
        /// decoded so far is returned either way.
        /// </summary>
        private static string scrubcommandmessage(string message)
        {
            var str = "";
            var terminated = false;
            var escaped = false;
            var escapedchar = '\0';
            foreach (var ch in message)
            {
                if (escaped)
                {
                    // An escaped 'n', 'r' or 't' becomes the matching control character; a 'd' or
                    // any other character stands for itself.
                    escapedchar = ch;
                    switch (ch)
                    {
                        case 'n':
                            escapedchar = '\n';
                            break;
                        case 'r':
                            escapedchar = '\r';
                            break;
                        case 't':
                            escapedchar = '\t';
                            break;
                    }

                    str += escapedchar;
                    escaped = false;
                    continue;
                }

                switch (ch)
                {
                    case '\\':
                        escaped = true;
                        continue;
                    case ':':
                        terminated = true;
                        break;
                    case '/':
                        break;
                    default:
                        if (ch < ' ' || ch > '~')
                        {
                            System.Console.WriteLine("Error, char out of range");
                            break;
                        }

                        str += ch;
                        continue;
                }

                // Reached only by ':', '/' or an out-of-range character, since every other path
                // continues; it leaves the loop and drops the rest of the field.
                break;
            }

            if (!terminated)
            {
                System.Console.WriteLine("Error, field not terminated");
            }

            return str;
        }

        /// <summary>
        /// Sums character codes modulo 100 over the line minus its last two characters and compares
        /// the result with the number after the last ':', once a leading '/' is trimmed. For
        /// "A:/70": 65, then (65+58)%100 = 23, then (23+47)%100 = 70, which matches 70. A
        /// non-numeric checksum or a line too short to trim throws and is logged, giving false.
        /// </summary>
        public static bool validateChecksum(string message)
        {
            var valid = false;
            try
            {
                var checksum = 0;
                var expectedchecksum = Convert.ToInt32(message.Split(':').ToList().Last().TrimStart('/'));

                message = message.Substring(0, message.Length - 2);

                foreach (var c in message)
                {
                    checksum += c;
                    checksum %= 100;
                }

                valid = (checksum == expectedchecksum);

            }
            catch
            {
                Console.WriteLine("error validatingchecksum");
            }
            return valid;
        }

        #endregion
        #region static methods

        /// <summary>
        /// Always returns a message, even when the checksum fails, so callers must check
        /// isvalidchecksum. With two or fewer fields, only the empty parameter list and the
        /// checksum flag are set.
        /// </summary>
        public static EventMessage parseCommandResponse(string rawresponse)
        {
            var valid = validateChecksum(rawresponse);
            
            var em = new EventMessage();
            em.responseparameters = new List<string>();


            List<string> bits = rawresponse.Split(':').ToList();

            for (var i = 0; i < bits.Count; i++)
            {
                // A field ending in a backslash had its ':' escaped, so it is rejoined with the
                // next field, as often as it has escaped ':', before the fields are counted.
                while (bits[i].EndsWith("\\") && bits.Count > i + 1)
                {
                    bits[i] += ":" + bits[i + 1];
                    bits.RemoveAt(i + 1);
                }
            }

            // Field 0 is the '/'-separated header, field 1 the name and the last field the
            // checksum; everything between is a parameter, so a line of exactly three fields has
            // none.
            if (bits.Count > 2 )
            {
                var rdbits = bits[0].Split('/');
                if (rdbits.Length >  0)
                {
                    em.deviceid = rdbits[0];
                }
                if (rdbits.Length > 1)
                {
                    em.sequencenumber = rdbits[1];
                }
                if (rdbits.Length > 2)
                {
                    em.statuscode = rdbits[2];
                }
                em.checksum = bits.Last();
            
                em.messagename = bits[1];
                for (var i = 2; i < bits.Count - 1; i++)
                {
                    // The ':' lost to Split is put back so scrubcommandmessage sees a terminated
                    // field and decodes escapes such as \r into control characters.
                    em.responseparameters.Add(scrubcommandmessage(bits[i] + ":"));
                }
            }

            em.isvalidchecksum = valid;
            return em;
        }
        #endregion
    }

    /// <summary>
    /// Holds the reply header and checksum alone, without a message name or parameters.
    /// </summary>
    public class CommandResponse
    {
        public string deviceid { get; set; }
        public string sequencenumber { get; set; }
        public string statuscode { get; set; }
        public string checksum { get; set; }
    }
    public class EventMessage
    {
        public string deviceid { get; set; }
        public string sequencenumber { get; set; }
        public string statuscode { get; set; }
        public string messagename { get; set; }
        public List<string> responseparameters { get; set; }
        public string checksum { get; set; }

        public bool isvalidchecksum { get; set; }

        /// <summary>
        /// Gives an empty string for an index past the end, so wrapper getters read missing
        /// trailing parameters as empty instead of failing on the list index.
        /// </summary>
        public string getStringParameter(int index)
        {
            if(responseparameters.Count > index )
            {
                return responseparameters[index];
            }
            return "";
            
        }
    }
}
