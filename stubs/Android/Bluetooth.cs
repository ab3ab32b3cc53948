// Stand-in for Mono.Android's Android.Bluetooth: the adapter, its paired (bonded) devices and RFCOMM sockets. A
// paired device is a barcode scanner whose bytes a test or the example supplies: they wait in the device until a
// connected socket's InputStream reads them (Read blocks until bytes come or the socket is closed; after Close it
// throws IOException, as a lost connection does on Android). Closing the InputStream closes its socket.
//
// Stub-only API (for tests and the example):
//   AndroidHost.PairBluetoothDevice(name, address)   pairs a device (it shows in BondedDevices); returns it.
//   BluetoothDevice.Supply(bytes) / Supply(text)     what the scanner sends (a scan ends with "\r" or "\n").
//   BluetoothDevice.InRange                          false: Connect throws IOException and a connected socket's
//                                                    read fails (true unless set).
//   BluetoothDevice.Written                          every byte an app wrote to a socket's OutputStream.
//   BluetoothDevice.IsConnected                      whether a socket of the app is connected to it now.
//   AndroidHost.BluetoothEnabled                     BluetoothAdapter.IsEnabled (true unless set).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Bluetooth;
using Java.Util;

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        internal BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter
        {
            get { return AndroidHost.BluetoothAdapter; }
        }

        public bool IsEnabled
        {
            get { return AndroidHost.BluetoothEnabled; }
        }

        public ICollection<BluetoothDevice> BondedDevices
        {
            get { return IsEnabled ? AndroidHost.BondedDevices : new List<BluetoothDevice>(); }
        }

        public BluetoothDevice GetRemoteDevice(string address)
        {
            // Any address string is accepted in this stub; Android throws IllegalArgumentException
            // for a malformed address.
            return AndroidHost.BondedDevices.FirstOrDefault(d => string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase))
                ?? new BluetoothDevice("", address);
        }

        public bool CancelDiscovery()
        {
            return IsEnabled;
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal readonly object Gate = new object();
        readonly Queue<byte> incoming = new Queue<byte>();
        readonly MemoryStream written = new MemoryStream();
        int connected;

        internal BluetoothDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }

        public string Address { get; }

        bool inRange = true;

        // Out of range (or unpaired by AndroidHost.Reset), a connected socket's reads fail as a lost link's do.
        public bool InRange
        {
            get { lock (Gate) { return inRange; } }
            set
            {
                lock (Gate)
                {
                    inRange = value;
                    Monitor.PulseAll(Gate);
                }
            }
        }

        public bool IsConnected
        {
            get { lock (Gate) { return connected > 0; } }
        }

        public byte[] Written
        {
            get { lock (Gate) { return written.ToArray(); } }
        }

        public void Supply(byte[] bytes)
        {
            lock (Gate)
            {
                foreach (var b in bytes)
                {
                    incoming.Enqueue(b);
                }
                Monitor.PulseAll(Gate);
            }
        }

        public void Supply(string text)
        {
            Supply(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// The UUID is ignored in this stub; on Android it selects the service record the socket
        /// connects to.
        /// </summary>
        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(UUID uuid)
        {
            return new BluetoothSocket(this);
        }

        internal void Attach()
        {
            lock (Gate)
            {
                connected++;
            }
        }

        internal void Detach()
        {
            lock (Gate)
            {
                connected--;
                Monitor.PulseAll(Gate);
            }
        }

        // Called with Gate held.
        internal int Take(byte[] buffer, int offset, int count)
        {
            int n = 0;
            while (n < count && incoming.Count > 0)
            {
                buffer[offset + n] = incoming.Dequeue();
                n++;
            }
            return n;
        }

        internal bool HasBytes
        {
            get { return incoming.Count > 0; }
        }

        internal void Write(byte[] buffer, int offset, int count)
        {
            lock (Gate)
            {
                written.Write(buffer, offset, count);
            }
        }
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        readonly BluetoothDevice device;
        bool connected;
        bool closed;

        internal BluetoothSocket(BluetoothDevice device)
        {
            this.device = device;
            InputStream = new SocketInputStream(this);
            OutputStream = new SocketOutputStream(this);
        }

        public bool IsConnected
        {
            get { lock (device.Gate) { return connected; } }
        }

        public Stream InputStream { get; }

        public Stream OutputStream { get; }

        /// <summary>
        /// Succeeds or throws at once in this stub, whereas on Android Connect blocks until the
        /// link is made or fails.
        /// </summary>
        public void Connect()
        {
            lock (device.Gate)
            {
                if (closed)
                {
                    throw new IOException("read failed, socket might closed or timeout, read ret: -1");
                }
                if (connected)
                {
                    return;
                }
                if (!AndroidHost.BluetoothEnabled || !device.InRange || !AndroidHost.BondedDevices.Contains(device))
                {
                    throw new IOException("read failed, socket might closed or timeout, read ret: -1");
                }
                connected = true;
            }
            device.Attach();
        }

        public void Close()
        {
            bool wasConnected;
            lock (device.Gate)
            {
                if (closed)
                {
                    return;
                }
                closed = true;
                wasConnected = connected;
                connected = false;
                Monitor.PulseAll(device.Gate);
            }
            if (wasConnected)
            {
                device.Detach();
            }
        }

        // Blocks until the scanner sent bytes; after Close (or when never connected) it throws as Android does.
        // An Android process ends with all its threads, so a thread blocked here must not keep the host process
        // alive: the reading thread becomes a background thread.
        int Read(byte[] buffer, int offset, int count)
        {
            Thread.CurrentThread.IsBackground = true;
            lock (device.Gate)
            {
                while (true)
                {
                    if (!connected || !device.InRange)
                    {
                        throw new IOException("bt socket closed, read return: -1");
                    }
                    if (device.HasBytes)
                    {
                        return device.Take(buffer, offset, count);
                    }
                    Monitor.Wait(device.Gate);
                }
            }
        }

        void Write(byte[] buffer, int offset, int count)
        {
            if (!IsConnected)
            {
                throw new IOException("socket closed");
            }
            device.Write(buffer, offset, count);
        }

        abstract class SocketStream : Stream
        {
            protected readonly BluetoothSocket Socket;

            protected SocketStream(BluetoothSocket socket)
            {
                Socket = socket;
            }

            public override bool CanSeek => false;

            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }
        }

        sealed class SocketInputStream : SocketStream
        {
            public SocketInputStream(BluetoothSocket socket)
                : base(socket)
            {
            }

            public override bool CanRead => true;

            public override bool CanWrite => false;

            public override int Read(byte[] buffer, int offset, int count)
            {
                return Socket.Read(buffer, offset, count);
            }

            // As on Android, closing a socket's InputStream closes the socket.
            protected override void Dispose(bool disposing)
            {
                Socket.Close();
                base.Dispose(disposing);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
        }

        sealed class SocketOutputStream : SocketStream
        {
            public SocketOutputStream(BluetoothSocket socket)
                : base(socket)
            {
            }

            public override bool CanRead => false;

            public override bool CanWrite => true;

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Socket.Write(buffer, offset, count);
            }
        }
    }
}

namespace Android
{
    public static partial class AndroidHost
    {
        static readonly List<BluetoothDevice> bonded = new List<BluetoothDevice>();

        internal static BluetoothAdapter BluetoothAdapter { get; } = new BluetoothAdapter();

        public static bool BluetoothEnabled { get; set; } = true;

        internal static List<BluetoothDevice> BondedDevices
        {
            get { lock (bonded) { return bonded.ToList(); } }
        }

        public static BluetoothDevice PairBluetoothDevice(string name, string address)
        {
            var device = new BluetoothDevice(name, address);
            lock (bonded)
            {
                bonded.RemoveAll(d => string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase));
                bonded.Add(device);
            }
            return device;
        }

        static void ResetBluetooth()
        {
            List<BluetoothDevice> old;
            lock (bonded)
            {
                old = bonded.ToList();
                bonded.Clear();
            }
            foreach (var device in old)
            {
                device.InRange = false;
            }
            BluetoothEnabled = true;
        }
    }
}
