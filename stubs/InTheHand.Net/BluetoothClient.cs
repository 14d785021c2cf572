// Stand-in for the Bluetooth library and radio: one connection over loopback TCP.
using System;
using System.IO;
using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient : IDisposable
    {
        private readonly TcpClient connection;

        internal BluetoothClient(TcpClient connection)
        {
            this.connection = connection;
        }

        public Stream GetStream()
        {
            return connection.GetStream();
        }

        public void Close()
        {
            connection.Close();
        }

        public void Dispose()
        {
            ((IDisposable)connection).Dispose();
        }
    }
}
