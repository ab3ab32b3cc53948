/*
 * Manages an RFCOMM connection to a paired Bluetooth scanner, chosen by a case-insensitive partial
 * name match among bonded devices. Initialize must succeed first, because SyncConnect and
 * AsyncConnect build their sockets from the stored device and adapter. AsyncConnect starts a
 * background thread that retries the connection and then reads CR- or LF-terminated lines into the
 * shared readData buffer. It passes each cleaned line, plus the status strings "CONNECTED" and
 * "UNABLE_TO_CONNECT", to ReadDelegate subscribers. SyncConnect, SyncRead and SyncWrite work on
 * the same socket and block the caller; Dispose closes the socket and clears the device and
 * adapter, so the next Initialize looks up the device again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Bluetooth;
using Java.Util;

namespace MelsaTix.Droid.DependencyServices
{
    public class BluetoothProvider1
    {
        // UUID required for this Android device to communicate with the STS2D Scanner
        UUID uuid = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

        BluetoothAdapter btAdapter;
        BluetoothDevice btDevice;
        BluetoothSocket socket;
        /// <summary>
        /// Text buffer shared by the reader threads and the ReadData and HaveData properties; the
        /// readers append to it and the ReadData getter empties it.
        /// </summary>
        string readData = "";
        string initError = "";
        bool readingStream;

        Thread readThread;

        const string logTag = "ReturnScanner";
        const string logTag2 = "Scanner";

        public event MelsaTix.DependencyService.BluetoothTalkScannerDelegate ReadDelegate;

        public bool SocketConnected
        {
            get { return ((socket != null) && socket.IsConnected); }
        }

        public bool ActiveReadThread
        {
            get { return readThread != null && readThread.IsAlive; }
        }

        public bool IsConnected
        {
            get { return socket != null && socket.IsConnected; }
        }

        // Returns the buffered data without leading non-alphanumeric characters and clears the buffer
        public string ReadData
        {
            get
            {
                string tempData = readData;
                // The buffer is swapped out before cleaning, so the next read loop starts from an
                // empty buffer.
                readData = "";

                string retData = tempData.Trim();
                char cFirst = retData.ToCharArray().FirstOrDefault();
                // Leading characters are dropped until a letter, digit or '-' appears; for example
                // "\r\n#A123\r\n" trims to "#A123" and then becomes "A123", while "-5" is kept
                // whole; the length test stops the loop on an all-symbol input.
                while (retData.Length > 0 && !(Char.IsLetterOrDigit(cFirst) || cFirst == '-'))
                {
                    retData = retData.Substring(1);
                    cFirst = retData.ToCharArray().FirstOrDefault();
                }
                Android.Util.Log.Info(logTag, retData);
                return retData;
            }
        }

        public bool HaveData
        {
            get { return !String.IsNullOrEmpty(readData); }
        }

        private void initReadThread()
        {
            // The thread body first makes up to ten connect attempts, then loops over reads until
            // a read throws, and always ends by reporting "UNABLE_TO_CONNECT".
            readThread = new Thread(new ParameterizedThreadStart((args) =>
            {
                var scanLoop = true;
                var abendFlag = false;
                bool keepScanning;

                try
                {
                    Android.Util.Log.Info(logTag2, "Starting scan thread");
                    readingStream = false;

                    int max = 10;
                    int ctr = 0;
                    // This loop is skipped when AsyncConnect finds the socket already connected,
                    // so the thread goes straight to reading.
                    while ((!SocketConnected) && (ctr < max))
                    {
                        ctr++;
                        try
                        {
                            Android.Util.Log.Info(logTag2, "Trying to connect...");
                            socket.Connect();
                            Android.Util.Log.Info(logTag2, "Scanner connected");
                            // The keepScanning result is ignored here; the call only tells
                            // subscribers that the connection is up.
                            HandleDelegate("CONNECTED", out keepScanning);
                        }
                        catch (System.Threading.ThreadAbortException)
                        {
                            // ThreadAbortException is rethrown so the outer handler logs it,
                            // rather than it counting as a failed connect.
                            throw;
                        }
                        catch (Exception e)
                        {
                            Android.Util.Log.Error(logTag2, "Connect Failed - retrying a new socket:  " + e.Message);

                            if (btDevice != null)
                            {
                                try
                                {
                                    // If creating the new socket throws, socket stays null; the
                                    // next Connect then throws and lands in this handler again, so
                                    // the loop still stops after max attempts.
                                    socket = null;
                                    socket = btDevice.CreateInsecureRfcommSocketToServiceRecord(uuid);
                                }
                                catch (Exception exc)
                                {
                                    Android.Util.Log.Error(logTag2, "Cannot retry new socket: " + exc.Message);
                                }
                            }
                            else
                            {
                                Android.Util.Log.Error(logTag2, "Cannot retry new socket: NULL btDevice");
                            }
                        }
                    }

                    if (!SocketConnected)
                    {
                        // Reported once all ten attempts have failed.
                        HandleDelegate("UNABLE_TO_CONNECT", out keepScanning);
                    }

                    if (SocketConnected)
                    {
                        while (scanLoop)
                        {
                            Android.Util.Log.Info(logTag2, "Entering read state");
                            byte[] buffer = new byte[256];
                            Encoding enc = Encoding.GetEncoding("utf-8");
                            try
                            {
                                Stream sInput = socket.InputStream;
                                // Read blocks until bytes arrive and the loop runs until a CR or
                                // LF is buffered; for example, chunks "A1" then "23\r" take two
                                // reads and leave "A123\r".
                                while (!readData.Contains("\r") && (!readData.Contains("\n")))
                                {
                                    readingStream = true;
                                    int bytesRead = sInput.Read(buffer, 0, buffer.Length);
                                    // A read that returns zero or less adds nothing, and the loop
                                    // reads again.
                                    if (bytesRead > 0)
                                        readData += enc.GetString(buffer, 0, bytesRead);
                                    string statMsg = "bytes read: " + bytesRead.ToString() + " " + readData;
                                    Android.Util.Log.Info(logTag2, statMsg);
                                }
                                readingStream = false;
                                sInput.Flush();
                                Android.Util.Log.Info(logTag2, "Finished Reading: " + readData);

                                if (HaveData)
                                {
                                    HandleDelegate(ReadData, out scanLoop);
                                    // HandleDelegate always sets its out value to true, and
                                    // scanLoop is reset here as well, so only a read exception
                                    // ends the outer loop.
                                    scanLoop = true;
                                }
                                else
                                {
                                    readData = "";
                                }
                            }
                            catch (System.Threading.ThreadAbortException)
                            {
                                throw;
                            }
                            catch (Exception e)
                            {
                                Android.Util.Log.Error(logTag2, "Excection on Read: " + e.ToString());
                                // A read failure, including one caused by AbortReadThread closing
                                // the stream, ends reading and marks the thread for disposal.
                                scanLoop = false;
                                abendFlag = true;
                            }
                            finally
                            {
                                readingStream = false;
                            }
                        }
                        Android.Util.Log.Info(logTag2, "Leaving Read State");
                    }
                }
                catch (System.Threading.ThreadAbortException tae)
                {
                    Android.Util.Log.Error(logTag2, "ThreadAbortException: " + tae.ToString());
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Error(logTag2, "Exception: " + ex.ToString());
                }
                // This runs on every exit path, so subscribers receive "UNABLE_TO_CONNECT"
                // whenever the thread ends, even after a working session.
                HandleDelegate("UNABLE_TO_CONNECT", out keepScanning);
                // Only a read failure disposes; after a connect failure the device and adapter are
                // kept, so AsyncConnect can retry without calling Initialize again.
                if (abendFlag)
                    Dispose();
            }));
            readThread.Start();
        }

        /// <summary>
        /// Wraps the single-argument overload and copies its error text out to the caller.
        /// </summary>
        public bool Initialize(string deviceName, out string thisInitError)
        {
            thisInitError = "";
            var initOk = Initialize(deviceName);
            thisInitError = initError;
            return initOk;
        }

        public bool Initialize(string deviceName)
        {
            initError = "";

            if (String.IsNullOrEmpty(deviceName))
            {
                initError = "No device specified";
                return false;
            }

            // Don't initialize twice
            if (btAdapter != null && btDevice != null)
            {
                // A later call with a different deviceName also returns true here and keeps the
                // device found the first time.
                return true;
            }

            // get adapter and check for enabled
            btAdapter = BluetoothAdapter.DefaultAdapter;
            if (btAdapter != null && btAdapter.IsEnabled)
            {
                BluetoothDevice foundDevice = null;

                // Every bonded device is checked and the last match wins; with names "STS2D-01"
                // and "sts2d-02" and deviceName "sts2d", the one enumerated later is used.
                foreach (BluetoothDevice thisDevice in btAdapter.BondedDevices)
                {
                    var upDeviceName = thisDevice.Name.ToUpper();
                    if (upDeviceName.Contains(deviceName.ToUpper()))
                    {
                        foundDevice = thisDevice;
                    }
                }

                if (foundDevice != null)
                {
                    // The device is fetched again from the adapter by its address.
                    btDevice = btAdapter.GetRemoteDevice(foundDevice.Address);
                }

                if (btDevice != null)
                {
                    return true;
                }

                initError = "Device: " + deviceName.Trim() + " not located on this device";
            }
            else
            {
                initError = "Bluetooth is disabled";
            }

            return false;
        }

        /// <summary>
        /// Makes up to three blocking connect attempts 500 ms apart; a btDevice or btAdapter that
        /// is still null throws to the caller before any attempt.
        /// </summary>
        public bool SyncConnect()
        {
            if (IsConnected) return true;

            socket = btDevice.CreateInsecureRfcommSocketToServiceRecord(uuid);
            // Discovery is cancelled before connecting, because an active discovery slows RFCOMM
            // connections.
            btAdapter.CancelDiscovery();

            Android.Util.Log.Info(logTag2, "got socket object");

            int attempt = 0;
            while (attempt < 3)
            {
                attempt++;

                try
                {
                    socket.Connect();
                }
                catch (Exception e)
                {
                    string msg = e.Message;

                    Exception innerMost = e;
                    while (innerMost.InnerException != null)
                    {
                        innerMost = innerMost.InnerException;
                    }

                    if (innerMost != null)
                        msg = innerMost.Message;

                    Android.Util.Log.Error(logTag2, "Could not connect: " + e.ToString());

                    if (socket != null)
                    {
                        socket.Close();
                    }
                }

                if (IsConnected) break;
                Thread.Sleep(500);
            }

            if (IsConnected)
            {
                Android.Util.Log.Info(logTag2, "Socket Connected");
            }

            return IsConnected;
        }

        /// <summary>
        /// A helper thread reads into readData while this thread busy-waits up to 10 seconds for a
        /// CR or LF, then closes the socket either way; a line that arrives after 3 s ends the wait
        /// at about 3 s.
        /// </summary>
        public void SyncRead()
        {
            if (IsConnected)
            {
                readData = "";
                DateTime started = DateTime.Now;

                new Thread(new ParameterizedThreadStart((args) =>
                {
                    byte[] buffer = new byte[256];
                    Encoding enc = Encoding.GetEncoding("utf-8");
                    try
                    {
                        // Disposing the input stream at the end of the using block ends reading on
                        // it; any read error just stops the helper thread.
                        using (Stream sInput = socket.InputStream)
                        {
                            while (!readData.Contains("\r") && (!readData.Contains("\n")))
                            {
                                int bytesRead = sInput.Read(buffer, 0, buffer.Length);
                                string statMsg = "bytes read: " + bytesRead.ToString();
                                Android.Util.Log.Info(logTag2, statMsg);
                                readData += enc.GetString(buffer, 0, bytesRead);
                            }
                            sInput.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // the reader simply stops
                    }
                })).Start();

                // wait up to 10 seconds for a complete line
                while (!readData.Contains("\n") && !readData.Contains("\r") && (DateTime.Now - started).TotalSeconds <= 10)
                {
                }
                // Closing the socket on a timeout makes a still-blocked Read throw, and the helper
                // thread swallows that exception.
                socket.Close();

                Android.Util.Log.Info(logTag2, string.Format("Read: {0}", readData));
            }
        }

        /// <summary>
        /// Sends the text as UTF-8 and then blocks the caller for 5 seconds; nothing is written
        /// when the socket is not connected.
        /// </summary>
        public void SyncWrite(string data)
        {
            if (IsConnected)
            {
                Android.Util.Log.Info(logTag2, "Writing...");
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                socket.OutputStream.Write(bytes, 0, bytes.Length);
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Checks run in this order: thread alive and connected reports CONNECTED only; thread
        /// alive alone is left to finish; connected without a thread reports CONNECTED and still
        /// starts a reader; otherwise a new socket is created before the thread starts.
        /// </summary>
        public void AsyncConnect()
        {
            Android.Util.Log.Info(logTag2, "AsyncConnect...");
            var abEnd = false;
            bool keepScanning;

            if (ActiveReadThread && IsConnected)
            {
                Android.Util.Log.Warn(logTag2, "Connected and Read Thread is Already Active");
                HandleDelegate("CONNECTED", out keepScanning);
                return;
            }

            if (ActiveReadThread)
            {
                Android.Util.Log.Warn(logTag2, "Already trying to connect from previously established thread");
                return;
            }

            if (IsConnected)
            {
                Android.Util.Log.Info(logTag2, "Scanner still connected");
                HandleDelegate("CONNECTED", out keepScanning);
            }
            else
            {
                try
                {
                    // This throws when Initialize has not succeeded, because btDevice or btAdapter
                    // is null; abEnd then stops the thread from starting.
                    socket = btDevice.CreateInsecureRfcommSocketToServiceRecord(uuid);
                    btAdapter.CancelDiscovery();
                }
                catch (Exception e)
                {
                    Android.Util.Log.Error(logTag2, "Either btDevice or btAdapter is NULL: Could not get socket object: " + e.Message);
                    abEnd = true;
                }
            }

            if (abEnd)
            {
                return;
            }

            initReadThread();
        }

        /// <summary>
        /// Raises ReadDelegate with the given text when it has subscribers; keepScanning is always
        /// set to true whatever they do.
        /// </summary>
        public void HandleDelegate(string data, out bool keepScanning)
        {
            // default to "keep scanning please"
            keepScanning = true;

            if (ReadDelegate != null)
            {
                ReadDelegate(data);
            }
        }

        /// <summary>
        /// Closing the input stream makes the blocked Read throw, which sends the reader thread
        /// down its failure path, where it reports UNABLE_TO_CONNECT and calls Dispose.
        /// </summary>
        public void AbortReadThread()
        {
            if (ActiveReadThread)
            {
                Android.Util.Log.Info(logTag2, "Attempting to close socket.InputStream");
                socket.InputStream.Close();
                socket.InputStream.Dispose();
            }
        }

        /// <summary>
        /// Each release step has its own try block so a failure in one does not skip the others;
        /// the device and adapter are set to null so Initialize's repeat guard lets the lookup run
        /// again, while socket is closed but kept.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (socket != null)
                {
                    socket.Close();
                    Android.Util.Log.Info(logTag2, "Dispose closed socket");
                }
            }
            catch (Exception)
            {
                // OK to swallow
            }

            try
            {
                if (btDevice != null)
                {
                    btDevice.Dispose();
                    btDevice = null;
                }
            }
            catch (Exception)
            {
                // OK to swallow
            }

            try
            {
                if (btAdapter != null)
                {
                    btAdapter.Dispose();
                    btAdapter = null;
                }
            }
            catch (Exception)
            {
                // OK to swallow
            }
        }
    }
}
