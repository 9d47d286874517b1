/*
 * The bench power relay: a board on a serial port that switches the ECU supply. Find reads
 * config/relay.ini beside the program ([Relay] Port=COM5 or /dev/ttyUSB0, OffMs=3000); without the file or
 * a Port there is no relay. Set sends one text line, "ON" or "OFF", and the board answers "OK".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;

namespace Welvetro
{
    // The relay's own timing from relay.ini.
    internal sealed class RelayConfig
    {
        public int OffMs;
    }

    // Switches the ECU power through the relay board named in config/relay.ini.
    internal sealed class PowerRelay
    {
        private readonly string _port;

        private PowerRelay(string port) { _port = port; }

        public string Name { get { return "power relay on " + _port; } }

        /// <summary>
        /// Null when relay.ini gives no OffMs, so each caller keeps its own OFF time.
        /// </summary>
        public RelayConfig Config { get; private set; }

        // The relay relay.ini names, or null when there is none.
        public static PowerRelay Find()
        {
            Dictionary<string, string> ini = Rp1210Setup.ReadIni(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "relay.ini"));
            string port, offMs;
            if (!ini.TryGetValue("Relay/Port", out port) || port.Length == 0) return null;
            PowerRelay relay = new PowerRelay(port);
            if (ini.TryGetValue("Relay/OffMs", out offMs)) relay.Config = new RelayConfig { OffMs = int.Parse(offMs, CultureInfo.InvariantCulture) };
            return relay;
        }

        // Null when the board has switched; otherwise what went wrong.
        public string Set(bool ecuOn)
        {
            try
            {
                using (SerialPort port = new SerialPort(_port, 9600))
                {
                    port.NewLine = "\n";
                    port.ReadTimeout = 1000;
                    port.WriteTimeout = 1000;
                    port.Open();
                    port.WriteLine(ecuOn ? "ON" : "OFF");
                    string answer = port.ReadLine().Trim();
                    return answer == "OK" ? null : "the relay answered \"" + answer + "\"";
                }
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
