// Stand-in written for the device manager: replaces the maker's TuningLibrary, which is not available.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.Factories.ConnectionFactory
{
    /// <summary>
    /// The link to the controller, over a serial port or a TCP socket. Every request and every
    /// reply travels in one frame: 0xAA, the packet's length (low byte, high byte), the packet, and
    /// a checksum byte (the sum of the packet's bytes modulo 256). A request's packet starts with
    /// its packet ID: 253 product info, 252 setup table, 254 followed by the table ID a realtime
    /// table, 250 the limit table; a Command sends its CommandData as the packet (249
    /// classification, 251 setup table write, 248 bootloader). The reply's packet is what the
    /// methods return; a write is accepted when the reply's first byte echoes the packet ID.
    /// </summary>
    public class ConnectionFactory
    {
        internal const byte ProductInfoPacket = 253;
        private const byte FrameStart = 0xAA;
        private const byte SetupTablePacket = 252;
        private const byte RealTimeTablePacket = 254;
        private const byte LimitTablePacket = 250;
        private const int BaudRate = 115200;
        private const int ReadTimeout = 1000;
        private const int ConnectTimeout = 2000;
        private const int BluetoothChunkSize = 20;

        private readonly object exchangeLock = new object();
        private readonly string portName;
        private readonly string address;
        private readonly int port;

        /// <summary>
        /// Opens the serial port of that name.
        /// </summary>
        public ConnectionFactory(string portName)
        {
            try
            {
                this.IsSerial = true;
                this.portName = portName;
                this.Open();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the port " + portName + ". Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Connects a TCP socket to that address and port.
        /// </summary>
        public ConnectionFactory(string address, int port)
        {
            try
            {
                this.IsSerial = false;
                this.address = address;
                this.port = port;
                this.Open();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured connecting to " + address + ". Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// The open serial port; null when it could not be opened, closed after Disconnect.
        /// </summary>
        public SerialPort SerialPort { get; private set; }

        /// <summary>
        /// The connected socket; null when it could not connect.
        /// </summary>
        public Socket Socket { get; private set; }

        public bool IsSerial { get; private set; }

        /// <summary>
        /// Sends the command's packet and returns the reply's packet, or null when none came in
        /// time. A Bluetooth link gets the frame in small pieces, paced by bluetoothDeviceDelay
        /// milliseconds.
        /// </summary>
        public byte[] WriteToSerial(Command command, bool bluetoothDevice, int bluetoothDeviceDelay)
        {
            return this.Exchange(command.CommandData, bluetoothDevice, bluetoothDeviceDelay);
        }

        /// <summary>
        /// Reads the device's setup table.
        /// </summary>
        public byte[] ReadSetupDataTable()
        {
            return this.Exchange(new byte[] { SetupTablePacket }, false, 0);
        }

        /// <summary>
        /// Reads the realtime table of that ID; an empty array when no reply came, which the
        /// callers read as a failed poll or, on opening, as a device in bootloader mode.
        /// </summary>
        public byte[] ReadRealTimeTable(int tableID)
        {
            return this.Exchange(new byte[] { RealTimeTablePacket, (byte)tableID }, false, 0) ?? new byte[0];
        }

        /// <summary>
        /// Reads the limit table: ID, minimum, maximum triples ending in 250, 250, 250.
        /// </summary>
        public byte[] ReadLimitTable()
        {
            return this.Exchange(new byte[] { LimitTablePacket }, false, 0);
        }

        /// <summary>
        /// Closes whatever is open; never throws.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (this.SerialPort != null)
                {
                    this.SerialPort.Close();
                }
                if (this.Socket != null)
                {
                    this.Socket.Close();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured closing the connection. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Closes the link and opens the same port or address again.
        /// </summary>
        public void Reopen()
        {
            try
            {
                this.Disconnect();
                this.Open();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reopening the connection. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Sends one packet in a frame and returns the packet of the reply's frame, or null when no
        /// valid reply came in time.
        /// </summary>
        internal byte[] Exchange(byte[] packet, bool paced, int delay)
        {
            try
            {
                lock (this.exchangeLock)
                {
                    Stream stream = this.OpenStream();
                    if (stream == null)
                    {
                        return null;
                    }

                    byte[] frame = new byte[packet.Length + 4];
                    frame[0] = FrameStart;
                    frame[1] = (byte)(packet.Length & 0xFF);
                    frame[2] = (byte)(packet.Length >> 8);
                    packet.CopyTo(frame, 3);
                    frame[frame.Length - 1] = Checksum(packet);

                    int chunk = paced ? BluetoothChunkSize : frame.Length;
                    for (int offset = 0; offset < frame.Length; offset += chunk)
                    {
                        stream.Write(frame, offset, Math.Min(chunk, frame.Length - offset));
                        if (paced)
                        {
                            Thread.Sleep(delay);
                        }
                    }

                    byte[] header = ReadExactly(stream, 3);
                    if (header[0] != FrameStart)
                    {
                        return null;
                    }
                    byte[] reply = ReadExactly(stream, header[1] | (header[2] << 8));
                    byte[] checksum = ReadExactly(stream, 1);
                    return checksum[0] == Checksum(reply) ? reply : null;
                }
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is SocketException)
            {
                // No reply in time: the callers read null as a failed read.
                return null;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured exchanging a packet with the device. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Opens the serial port or connects the socket.
        /// </summary>
        private void Open()
        {
            try
            {
                if (this.IsSerial)
                {
                    this.SerialPort = null;
                    SerialPort serialPort = new SerialPort(this.portName, BaudRate, Parity.None, 8, StopBits.One);
                    serialPort.ReadTimeout = ReadTimeout;
                    serialPort.WriteTimeout = ReadTimeout;
                    serialPort.Open();
                    this.SerialPort = serialPort;
                }
                else
                {
                    this.Socket = null;
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IAsyncResult connecting = socket.BeginConnect(this.address, this.port, null, null);
                    if (connecting.AsyncWaitHandle.WaitOne(ConnectTimeout) && socket.Connected)
                    {
                        socket.EndConnect(connecting);
                        socket.ReceiveTimeout = ReadTimeout;
                        socket.SendTimeout = ReadTimeout;
                        this.Socket = socket;
                    }
                    else
                    {
                        socket.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the connection. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// The open link as a stream, with any bytes left over from an earlier exchange dropped;
        /// null when nothing is open.
        /// </summary>
        private Stream OpenStream()
        {
            try
            {
                if (this.IsSerial)
                {
                    if (this.SerialPort == null || !this.SerialPort.IsOpen)
                    {
                        return null;
                    }
                    this.SerialPort.DiscardInBuffer();
                    return this.SerialPort.BaseStream;
                }
                if (this.Socket == null || !this.Socket.Connected)
                {
                    return null;
                }
                while (this.Socket.Available > 0)
                {
                    this.Socket.Receive(new byte[this.Socket.Available]);
                }
                return new NetworkStream(this.Socket, false);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the connection's stream. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// The sum of the bytes modulo 256.
        /// </summary>
        private static byte Checksum(byte[] bytes)
        {
            int sum = 0;
            foreach (byte b in bytes)
            {
                sum += b;
            }
            return (byte)(sum & 0xFF);
        }

        /// <summary>
        /// Reads exactly count bytes; throws IOException when the link ends first.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int got = stream.Read(buffer, read, count - read);
                if (got <= 0)
                {
                    throw new IOException("The device closed the link.");
                }
                read += got;
            }
            return buffer;
        }
    }
}
