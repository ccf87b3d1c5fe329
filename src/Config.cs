/*
 * Holds network, debug-simulation, logging and input settings with built-in defaults.
 * UpdateFromCommandLine overwrites individual fields when the matching switch is present, and
 * ToString dumps most of them one per line for logging. Fields not named on the command line keep
 * their defaults, and the order of the checks does not matter because each switch sets one field.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

using Gnomic.IO;

using Microsoft.Xna.Framework.Content;

using Microsoft.Xna.Framework.Graphics;
using Gnomic.Inputs;

namespace SquareHeroes
{
    public class Config
    {
        /// <summary>
        /// All three ports share one default, so local, remote and server traffic use the same port
        /// unless overridden.
        /// </summary>
        public int LocalPort = 37895;
        public int RemotePort = 37895;
        public int ServerPort = 37895;
        public string ServerAddress = "server.example";

        /// <summary>
        /// The latency, jitter and packet-loss values stay zero unless set by /simlatency,
        /// /simjitter or /simpacketloss.
        /// </summary>
        public int SimulateLatencyMillisecondsDelay = 0;
        public int SimulateLatencyJitter = 0;
        public double SimulatePacketLossPercentage = 0.0;

        public LogCategory LogCategory = LogCategory.Status;

        public bool IsGundashMode = false;

        public InputDevice DefaultInputDevice = InputDevice.GamePad | InputDevice.Keyboard;

        public void UpdateFromCommandLine(SquareHeroesGame game)
        {
            string arg = game.CommandLine.GetArgValue("/localport");
            // A missing or empty value keeps the default. A non-numeric value such as "abc" makes
            // int.Parse throw a FormatException.
            if (!string.IsNullOrEmpty(arg))
            {
                LocalPort = int.Parse(arg);
            }

            arg = game.CommandLine.GetArgValue("/remoteport");
            if (!string.IsNullOrEmpty(arg))
            {
                RemotePort = int.Parse(arg);
            }

            arg = game.CommandLine.GetArgValue("/serverport");
            if (!string.IsNullOrEmpty(arg))
            {
                ServerPort = int.Parse(arg);
            }

            arg = game.CommandLine.GetArgValue("/simlatency");
            if (!string.IsNullOrEmpty(arg))
            {
                SimulateLatencyMillisecondsDelay = int.Parse(arg);
            }

            arg = game.CommandLine.GetArgValue("/simjitter");
            if (!string.IsNullOrEmpty(arg))
            {
                SimulateLatencyJitter = int.Parse(arg);
            }
            
            arg = game.CommandLine.GetArgValue("/simpacketloss");
            if (!string.IsNullOrEmpty(arg))
            {
                // double.Parse uses the current culture, so the decimal separator depends on the
                // machine's locale.
                SimulatePacketLossPercentage = double.Parse(arg);
            }

            arg = game.CommandLine.GetArgValue("/log");
            if (!string.IsNullOrEmpty(arg))
            {
                // When parsing fails, Enum.TryParse sets its out argument to the enum's default
                // value, so an unknown name replaces Status rather than leaving it.
                System.Enum.TryParse<LogCategory>(arg, out LogCategory);
            }

            if (game.CommandLine.HasArg("/offline"))
            {
                // This sets a global flag on Guide and stores nothing in this object.
                Guide.SimulateOffline = true;
            }

            if (game.CommandLine.HasArg("/gundash"))
            {
                IsGundashMode = true;
            }
        }

        public override string ToString()
        {
            // IsGundashMode and DefaultInputDevice do not appear in this dump.
            return string.Format("\r\nLocalPort:      {0}\r\nRemotePort:     {1}\r\nSim Latency:    {2}\r\n"
                + "Sim Jitter:     {3}\r\nSim PacketLoss: {4}\r\nServer Port:    {5}\r\nServer Address: {6}\r\nLog Category:   {7}",
                LocalPort, RemotePort, SimulateLatencyMillisecondsDelay, SimulateLatencyJitter, 
                SimulatePacketLossPercentage, ServerPort, ServerAddress, LogCategory);
        }
    }
}
