// Stand-in for the Gardenor.Otd device library, which cannot be had here; no device is driven.
// Each file in the folder that OTD_DEVICE_DIR names (default: devices) is one connected device,
// named by its serial number. A line "KEYVALUE KEYSTATUS" appended to it, such as "9 1", is a key
// report.
using System;
using System.IO;
using System.Threading;

namespace Gardenor.Otd
{
    public class DeviceManager : IDisposable
    {
        private StreamReader reader;
        private ManualResetEvent stopped = new ManualResetEvent(false);
        private Thread thread;

        private DeviceManager(string path)
        {
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(0, SeekOrigin.End);
            this.reader = new StreamReader(stream);
            this.thread = new Thread(this.Receive) { IsBackground = true };
            this.thread.Start();
        }

        public event Action<ReportVirtualKeyData> ReceiveVirtualKey;

        private static string Folder
        {
            get
            {
                return Environment.GetEnvironmentVariable("OTD_DEVICE_DIR") ?? "devices";
            }
        }

        public static DeviceDescription[] EnumDevices()
        {
            string[] files = Directory.GetFiles(Folder);
            Array.Sort(files, StringComparer.Ordinal);
            return Array.ConvertAll(files, file => new DeviceDescription { SN = Path.GetFileName(file) });
        }

        public static DeviceManager Create(DeviceDescription description)
        {
            return new DeviceManager(Path.Combine(Folder, description.SN));
        }

        private void Receive()
        {
            while (!this.stopped.WaitOne(20))
            {
                string line;
                while ((line = this.reader.ReadLine()) != null)
                {
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    byte keyValue, keyStatus;
                    Action<ReportVirtualKeyData> handler = this.ReceiveVirtualKey;
                    if (parts.Length == 2 && byte.TryParse(parts[0], out keyValue) && byte.TryParse(parts[1], out keyStatus) && handler != null)
                    {
                        handler(new ReportVirtualKeyData { KeyValue = keyValue, KeyStatus = keyStatus });
                    }
                }
            }
        }

        /// <summary>
        /// Stops the reading thread and closes the file; no report is raised after this returns.
        /// </summary>
        public void Dispose()
        {
            this.stopped.Set();
            this.thread.Join();
            this.reader.Dispose();
        }
    }
}
