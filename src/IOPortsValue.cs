/*
 * Links a plugin node to a simulator over a named pipe on the local machine, using three polling
 * loops that share this object's fields. PipeConnect creates the pipe client, connects it and sets
 * the reader and writer. Once those exist, PipeSend writes the port C value and PipeRead parses
 * port B values from incoming lines. Each loop keeps running until StopThreads sets the volatile
 * stop flag, and all three write _Connected.
 */
using System;
using System.IO.Pipes;
using System.Text.RegularExpressions;

namespace AXE000_PE6PLUGINV5
{
    public class IOPortsValue
    {
        #region Public fields

        /// <summary>
        /// Holds the number parsed from the last received line containing "pinsB". It keeps its
        /// value while the link is down.
        /// </summary>
        public int _PortBValue;
        /// <summary>
        /// Set through SetPortCValue and written to the pipe on each PipeSend pass.
        /// </summary>
        public int _PortCValue;
        public NamedPipeClientStream _PipeClient;
        public bool _Connected;
        /// <summary>
        /// Volatile, so that loops on other threads see the stop request without caching the old
        /// value.
        /// </summary>
        public volatile bool _StopThreads;

        #endregion Public fields

        #region Public constructors

        public IOPortsValue()
        {
            _PipeClient = null;
            _PortBValue = 0;
            _Connected = false;
            _StopThreads = false;
            _sr = null;
            _sw = null;
        }

        #endregion Public constructors

        #region Public Methods

        public void SetPortCValue(int PortCVal)
        {
            _PortCValue = PortCVal;
        }

        public void StopThreads()
        {
            _StopThreads = true;
        }

        /// <summary>
        /// Loops until stopped, rebuilding the client after a lost link and retrying the connection
        /// until it succeeds.
        /// </summary>
        public void PipeConnect()
        {
            while (!_StopThreads)
            {
                // The pipe object is created once and kept while it waits for the simulator. Once
                // a link breaks, it is disposed with its reader and writer, and a new one connects.
                if (_PipeClient == null || _sr != null && !_PipeClient.IsConnected)
                {
                    _sr = null;
                    _sw = null;
                    _PipeClient?.Dispose();
                    // The server name "." is the local machine.
                    _PipeClient = new NamedPipeClientStream(".", "picaxe-connectio",
                        PipeDirection.InOut, PipeOptions.Asynchronous);
                }

                if (_sr == null)
                {
                    try
                    {
                        // Waits up to 1000 ms. A timeout throws, is caught below, and the next
                        // pass tries again.
                        _PipeClient.Connect(1000);
                        // A non-null _sr is what lets PipeSend and PipeRead start working, and it
                        // arms the broken-link check above.
                        _sr = new System.IO.StreamReader(_PipeClient);
                        _sw = new System.IO.StreamWriter(_PipeClient);
                        _Connected = true;
                    }
                    catch (Exception)
                    {
                        _Connected = false;
                    }
                }
            }
        }

        /// <summary>
        /// While a writer exists, each pass writes a two-line update. For example, a port C value
        /// of 5 gives "number_of_updates:1" then "pinsC:5".
        /// </summary>
        public void PipeSend()
        {
            while (!_StopThreads)
                if (_sw != null)
                {
                    try
                    {
                        _sw.WriteLine("number_of_updates:1");
                        _sw.WriteLine("pinsC:" + _PortCValue);
                    }
                    catch (Exception)
                    {
                        _Connected = false;
                    }
                }
        }

        /// <summary>
        /// Sets _Connected from each read and updates _PortBValue from lines that mention pinsB.
        /// </summary>
        public void PipeRead()
        {
            while (!_StopThreads)
            {
                if (_sr != null)
                {
                    // ReadLine blocks until a line arrives. A null result, or a read that fails
                    // because either end closed the pipe, marks the link down.
                    string received_data;
                    try
                    {
                        received_data = _sr.ReadLine();
                    }
                    catch (Exception)
                    {
                        received_data = null;
                    }
                    if (received_data != null)
                    {
                        _Connected = true;
                        if (received_data.Contains("pinsB"))
                        {
                            // Takes the first run of digits in the line, so "pinsB:12" gives 12.
                            _PortBValue = int.Parse(Regex.Match(received_data, @"\d+").Value);
                        }
                    }
                    else
                    {
                        _Connected = false;
                    }
                }
            }
        }

        #endregion Public Methods

        /// <summary>
        /// Null while there is no link. Only PipeConnect assigns a live reader and writer, and it
        /// clears both before rebuilding the client.
        /// </summary>
        public System.IO.StreamReader _sr;
        public System.IO.StreamWriter _sw;
    }
}
