using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Configurator
{
    /// <summary>
    /// Talks to the USB radio dongle through the serial port that it shows up as.
    /// </summary>
    public class UsbCommunicationInterface
    {
        /// <summary>
        /// Receives the lines that arrived together, without their line ends.
        /// </summary>
        public delegate void CallbackFunction(String[] rx);
        public CallbackFunction RxCallback;

        const int BaudRate = 115200;
        /// <summary>
        /// How long the reader waits for input before it checks whether the port was closed.
        /// </summary>
        const int ReadTimeout = 100;

        private volatile SerialPort port;
        private Thread reader;

        /// <summary>
        /// Open takes an index into this same list, so both sort the names the same way.
        /// </summary>
        private static string[] GetDeviceNames()
        {
            return SerialPort.GetPortNames().OrderBy(name => name).ToArray();
        }

        public void SetDeviceNames(ComboBox box)
        {
            box.Items.Clear();
            box.Items.AddRange(GetDeviceNames());
            if (box.Items.Count > 0)
            {
                box.SelectedIndex = 0;
            }
        }

        public void Open(uint index)
        {
            SerialPort opening = new SerialPort(GetDeviceNames()[index], BaudRate);
            opening.ReadTimeout = ReadTimeout;
            opening.Open();
            port = opening;
            // Mono never raises DataReceived, so the port is read on a thread of its own.
            reader = new Thread(ReadLines);
            reader.IsBackground = true;
            reader.Start(port);
        }

        private void ReadLines(object state)
        {
            SerialPort readPort = (SerialPort)state;
            byte[] buffer = new byte[256];
            string pending = String.Empty;
            while (readPort == port)
            {
                int count;
                try
                {
                    count = readPort.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    // The port was closed or the device has gone.
                    return;
                }
                // A line is handed on only when its line end has arrived.
                string[] lines = (pending + readPort.Encoding.GetString(buffer, 0, count)).Split('\n');
                pending = lines[lines.Length - 1];
                CallbackFunction callback = RxCallback;
                if (lines.Length > 1 && callback != null)
                {
                    callback(lines.Take(lines.Length - 1).Select(line => line.TrimEnd('\r')).ToArray());
                }
            }
        }

        public void TransmitString(string text)
        {
            port.Write(text + "\r\n");
        }

        public void Flush()
        {
            port.DiscardInBuffer();
        }

        public void Close()
        {
            SerialPort closing = port;
            // Clearing the field tells the reader thread to stop. It must have stopped before the
            // port closes, or it would read whatever file takes the closed descriptor's number.
            port = null;
            if (closing != null)
            {
                reader.Join();
                closing.Close();
            }
        }
    }
}
