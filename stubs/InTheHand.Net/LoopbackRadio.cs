// Stand-in for the Bluetooth library and radio: no Bluetooth radio exists here, so a service
// is reached over loopback TCP instead.
using System;

namespace InTheHand.Net.Bluetooth
{
    public static class LoopbackRadio
    {
        /// <summary>
        /// The TCP port that a service listens on: BLUETOOTH_PORT when set, else the service
        /// UUID's 16-bit short form (0x1101 = 4353 for the serial port profile).
        /// </summary>
        public static int PortFor(Guid service)
        {
            string port = Environment.GetEnvironmentVariable("BLUETOOTH_PORT");
            if (!string.IsNullOrEmpty(port))
            {
                return int.Parse(port);
            }
            return Convert.ToInt32(service.ToString().Substring(4, 4), 16);
        }
    }
}
