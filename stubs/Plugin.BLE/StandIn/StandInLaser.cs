// Stand-in laser: a plain device stand-in behind the serial characteristic. A table of readings
// with starting values answers the read commands; the writes the app sends change what later reads
// return; RLED and RP follow from the state and RATIME is a running clock. It never accepts an
// unlock password (WPWD, WKEY, WTALM answer ERROR): the laser's lock stays in force.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Plugin.BLE.StandIn
{
    public static class StandInLaser
    {
        /// <summary>
        /// The serial-over-BLE service and its one characteristic (written to, notifies).
        /// </summary>
        public static readonly Guid SerialService = new Guid("0000ffe0-0000-1000-8000-00805f9b34fb");
        public static readonly Guid SerialCharacteristic = new Guid("0000ffe1-0000-1000-8000-00805f9b34fb");

        internal static readonly Guid DeviceId = new Guid("00000000-0000-0000-0000-b0a7c0de0001");
        internal const string DeviceName = "BWT-LASER-01";

        /// <summary>
        /// The laser's readings: command name to answer. A value with several lines (separated by
        /// '\n') is answered line by line. RLED and RP are recomputed from REN, RFS, RCPR and RRP
        /// before every command. RATIME holds the clock's value when it was last set; the answer
        /// runs on from there. Any name in the table answers when sent without arguments.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string> Readings = new ConcurrentDictionary<string, string>();

        private const string Ok = "OK";
        private const string Error = "ERROR";
        private const string ClockFormat = "yy MM dd HH mm ss";

        private static readonly object gate = new object();
        private static string clockBase;
        private static DateTime clockBaseAt;

        static StandInLaser()
        {
            Reset();
        }

        /// <summary>
        /// Overrides one reading, before or while running (e.g. Set("RFS", "14")). Setting RATIME
        /// sets the clock. A null value removes the reading, so that command answers ERROR.
        /// </summary>
        public static void Set(string name, string value)
        {
            name = name.Trim().ToUpperInvariant();
            lock (gate)
            {
                if (value == null)
                {
                    string old;
                    Readings.TryRemove(name, out old);
                }
                else if (name == "RATIME")
                {
                    SetClock(value);
                }
                else
                {
                    Readings[name] = value;
                }
                Refresh();
            }
        }

        /// <summary>
        /// Restores every starting value (and the clock's starting time).
        /// </summary>
        public static void Reset()
        {
            lock (gate)
            {
                Readings.Clear();
                foreach (var reading in StartingReadings())
                {
                    Readings[reading.Key] = reading.Value;
                }
                SetClock(Readings["RATIME"]);
                Refresh();
            }
        }

        private static Dictionary<string, string> StartingReadings()
        {
            return new Dictionary<string, string>
            {
                { "RBWT", "BWTLASER" },
                { "OLOGIN", "OK" },
                { "RSN", "BW2501150001" },
                { "RPN", "FL-1000W" },
                { "RPCB", "230" },
                { "RRP", "1000" },
                { "RSWV", "V1.2.3" },
                { "RFPGA", "V1.0.5" },
                { "RCMFH", "5000" },
                { "RCDCL", "10" },
                { "RTHUNLCKCNT", "3" },
                { "RUONT", "1520" },
                { "RULONT", "1486" },
                { "RONT", "36512" },
                { "RLONT", "35240" },
                { "RPWDV", "V5" },
                { "RTPOS", "1 1 1 0 0 0 0 0" },
                { "RMMODE", "0" },
                { "RIMODE", "0 1" },
                { "RPIMODE", "1" },
                { "RP", "0" },
                { "RCPR", "50" },
                { "RHUMI", "0 45" },
                { "RCMF", "2000" },
                { "RCDC", "50" },
                { "RENMODE", "0" },
                { "RLED", "9" },
                { "RATIME", "25 01 15 08 30 00" },
                { "REN", "0" },
                { "RLOCK", "30" },
                { "RT", "25.1 26.3 24.8" },
                { "REXSIG", "1 0 2048" },
                { "RWAVE", "0" },
                { "RFOUT", "0" },
                { "RRV", "0" },
                { "RRALR", "50" },
                { "RFS", "0" },
                { "RPD", "PD1:1200 PD2:1180" },
                { "RI", "I1:10.2 I2:10.1" },
                { "RFRAM", "1:35 24/11/02 14:20:05\n2:8 25/01/10 09:12:44\n99" },
            };
        }

        /// <summary>
        /// The answer lines (without CR LF) to one command line. An empty line gets no answer.
        /// </summary>
        internal static List<string> Answer(string line)
        {
            var lines = new List<string>();
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return lines;
            }
            string name = parts[0];
            string arg = string.Join(" ", parts, 1, parts.Length - 1);
            string answer;
            lock (gate)
            {
                Refresh();
                answer = Handle(name, arg, parts);
                Refresh();
            }
            foreach (string part in answer.Split('\n'))
            {
                string text = part.TrimEnd('\r');
                if (text.Length > 0)
                {
                    lines.Add(text);
                }
            }
            if (lines.Count == 0)
            {
                lines.Add("");
            }
            return lines;
        }

        // Call with the gate held.
        private static string Handle(string name, string arg, string[] parts)
        {
            switch (name)
            {
                case "WPWD":
                case "WKEY":
                case "WTALM":
                    return Error;
                case "WCPR":
                    return Write("RCPR", arg, @"^\d+(\.\d+)?$");
                case "WCMF":
                    return Write("RCMF", arg, @"^\d+(\.\d{1,2})?$");
                case "WCDC":
                    return Write("RCDC", arg, @"^\d+$");
                case "WMMODE":
                    return Write("RMMODE", arg, "^(0|1)$");
                case "WENMODE":
                    return Write("RENMODE", arg, "^(0|1)$");
                case "RNWAVE":
                    return Write("RWAVE", arg, @"^\d+$");
                case "WPIMODE":
                    if (!Regex.IsMatch(arg, "^(0|1)$"))
                    {
                        return Error;
                    }
                    Readings["RPIMODE"] = arg;
                    Readings["RIMODE"] = Reading("RIMODE").Split(' ')[0] + " " + arg;
                    return Ok;
                case "WEN":
                    if (arg == "Y" || arg == "N")
                    {
                        Readings["REN"] = arg == "Y" ? "1" : "0";
                        return Ok;
                    }
                    return Error;
                case "WRESET":
                    if (arg.Length > 0)
                    {
                        return Error;
                    }
                    Readings["RFS"] = "0";
                    return Ok;
                case "WATIME":
                    return WriteClock(parts);
                case "RATIME":
                    if (arg.Length > 0 || !Readings.ContainsKey("RATIME"))
                    {
                        return Error;
                    }
                    return ReadClock();
            }
            string value;
            if (arg.Length == 0 && Readings.TryGetValue(name, out value))
            {
                return value;
            }
            return Error;
        }

        private static string Write(string reading, string arg, string pattern)
        {
            if (!Regex.IsMatch(arg, pattern))
            {
                return Error;
            }
            Readings[reading] = arg;
            return Ok;
        }

        private static string Reading(string name)
        {
            string value;
            return Readings.TryGetValue(name, out value) ? value : "";
        }

        // RLED: 0x1 power, 0x2 emitting, 0x4 alarm, 0x8 red light (on while not emitting).
        // RP: RCPR percent of RRP watts while emitting, else 0.
        private static void Refresh()
        {
            bool emitting = Reading("REN").Trim() == "1";
            string faults = Reading("RFS").Trim();
            bool alarm = faults.Length > 0 && faults != "0";
            int led = 0x1 | (emitting ? 0x2 : 0x8) | (alarm ? 0x4 : 0);
            Readings["RLED"] = led.ToString(CultureInfo.InvariantCulture);
            int power = 0;
            double percent;
            double rated;
            if (emitting
                && double.TryParse(Reading("RCPR"), NumberStyles.Float, CultureInfo.InvariantCulture, out percent)
                && double.TryParse(Reading("RRP"), NumberStyles.Float, CultureInfo.InvariantCulture, out rated))
            {
                power = (int)Math.Round(rated * percent / 100);
            }
            Readings["RP"] = power.ToString(CultureInfo.InvariantCulture);
        }

        // WATIME yy MM dd HH mm ss, or with a seventh field yy MM dd W HH mm ss (W is skipped, as
        // the app's RATIME parser skips it).
        private static string WriteClock(string[] parts)
        {
            if (parts.Length != 7 && parts.Length != 8)
            {
                return Error;
            }
            var numbers = new List<int>();
            for (int i = 1; i < parts.Length; i++)
            {
                int number;
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out number))
                {
                    return Error;
                }
                numbers.Add(number);
            }
            if (numbers.Count == 7)
            {
                numbers.RemoveAt(3);
            }
            DateTime time;
            if (!TryMakeTime(numbers, out time))
            {
                return Error;
            }
            SetClock(time.ToString(ClockFormat, CultureInfo.InvariantCulture));
            return Ok;
        }

        private static void SetClock(string value)
        {
            Readings["RATIME"] = value;
            clockBase = value;
            clockBaseAt = DateTime.UtcNow;
        }

        // A value put straight into Readings restarts the clock from there; one that is not a
        // clock value is answered as it is.
        private static string ReadClock()
        {
            string start = Reading("RATIME");
            if (start != clockBase)
            {
                SetClock(start);
            }
            var numbers = new List<int>();
            foreach (string part in start.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int number;
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                {
                    return start;
                }
                numbers.Add(number);
            }
            DateTime time;
            if (!TryMakeTime(numbers, out time))
            {
                return start;
            }
            time += DateTime.UtcNow - clockBaseAt;
            return time.ToString(ClockFormat, CultureInfo.InvariantCulture);
        }

        private static bool TryMakeTime(List<int> numbers, out DateTime time)
        {
            time = default(DateTime);
            if (numbers.Count != 6 || numbers[0] > 99)
            {
                return false;
            }
            try
            {
                time = new DateTime(2000 + numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5]);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }
    }
}
