using System;
using System.Linq;
using System.IO.Ports; //references the SerialPort library
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;

namespace BluetoothAppPomidor15
{
    /// <summary>
    /// Wraps one SerialPort; the watchdog started in the constructor runs for the object's
    /// lifetime, as nothing here cancels it.
    /// </summary>
    class Connection
    {
        SerialPort serial;
        BackgroundWorker bw;
        object locker = new object();
        public event EventHandler connectionEstablished;

        public event EventHandler<string> connectionClosed; //<string> is the type of data the event has to pass forward

        public event EventHandler<string> dataReceived;

        public event EventHandler<string> dataSent;

        public bool IsConnected
        {
            get
            {
                return serial.IsOpen;
            }
        }

        int timeout;
        DateTime timeLastReceived;

        public Connection()
        {
            serial = new SerialPort();

            bw = new BackgroundWorker();
            bw.DoWork += connectionChecker;
            bw.RunWorkerAsync();

        }

        void connectionChecker(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;

            while (!worker.CancellationPending)
            {
                var timeSinceData = DateTime.Now - timeLastReceived;
                // A timeout of 0 turns the watchdog off; otherwise the link is dropped once no
                // line has arrived for more than timeout ms, checked every 100 ms.
                if (serial.IsOpen && timeSinceData.TotalMilliseconds > timeout && timeout != 0)
                {
                    Disconnect();
                }
                Thread.Sleep(100);
            }
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //this method runs on a different thread than the main program when data is received from the device

            try
            {
                //AVOID SHARED RESOURCES by using locker object.
                while (serial.BytesToRead > 0) //one event may bring several lines
                {
                    lock (locker)
                    {
                        // ReadLine runs under the same lock as Close in Disconnect, so the port
                        // can't be closed mid-read; each line goes to the thread pool, so
                        // dataReceived handlers may run concurrently and out of order.
                        ThreadPool.QueueUserWorkItem(dataReceivedPasser, serial.ReadLine());
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }
        }

        void dataReceivedPasser(object o)
        {
            // The watchdog measures from the last full line that was handed on, not from raw
            // bytes.
            timeLastReceived = DateTime.Now;
            if (dataReceived != null)
                dataReceived(this, (string)o);
                           
        }

        public void Connect(int baudRate, string portName, int timeout)
        {
            this.timeout = timeout;

            // PortName can't be changed on an open port, so any old link is closed first.
            Disconnect();

            serial.BaudRate = baudRate;
            serial.PortName = portName;
            serial.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            serial.ReadTimeout = 100;//ms
            timeLastReceived = DateTime.Now; //before Open, or the watchdog may drop the new link
            serial.Open();

            // Raised only if Open didn't throw.
            connectionEstablished(this, EventArgs.Empty);

        }

        public void Disconnect()
        {
            if (IsConnected)
            {
                if (serial != null && serial.IsOpen)
                {
                    serial.DataReceived -= new SerialDataReceivedEventHandler(port_DataReceived);

                    // Data can keep arriving while discarding, so both buffers are cleared until
                    // they stay empty.
                    while (serial.BytesToRead != 0 || serial.BytesToWrite != 0)
                    {
                        serial.DiscardInBuffer();
                        serial.DiscardOutBuffer();
                    }

                    lock (locker)
                    {
                        serial.Close();
                    }
                                       
                    connectionClosed(this, "");
                }
            }

        }

        public void sendMessage(string msg)
        {
            //don't send anything if nothing is connected
            if (IsConnected)
            {
                try
                {
                    serial.WriteLine(msg);

                    if (dataSent != null)
                        dataSent(this, msg);
                    
                }
                catch (TimeoutException) { Disconnect(); } //write will throw an exception if the data can't be sent on time
            }




        }

    }
}
