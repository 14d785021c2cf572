// Stand-in for the Bluetooth library and radio: listens for the service on loopback TCP.
using System;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
    public class BluetoothListener
    {
        private readonly TcpListener listener;

        public BluetoothListener(Guid service)
        {
            listener = new TcpListener(IPAddress.Loopback, LoopbackRadio.PortFor(service));
        }

        public void Start()
        {
            listener.Start();
        }

        /// <summary>Blocks until a client connects.</summary>
        public BluetoothClient AcceptBluetoothClient()
        {
            return new BluetoothClient(listener.AcceptTcpClient());
        }
    }
}
