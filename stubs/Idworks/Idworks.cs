// Stand-in for the Itworks.Idworks fingerprint SDK (a device that cannot be had here). The sensors
// are the ids in the IDWORKS_SENSORS environment variable ("11,12"); the finger on the sensor is
// the image file named by IDWORKS_FINGER, and writing or touching that file is a new touch. A
// template is the image as a 16x16 grayscale thumbnail, 256 bytes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Itworks.Idworks
{
    /// <summary>
    /// The wrappers read the simulated sensor through Device, and each keeps its own initialized
    /// state, so each needs its own init call. Extraction needs ImageCapWrapper.InitLib and, in
    /// FpeWrapper, Init, AcquireSensor and Start for the same id; it then copies the current
    /// finger's template into the caller's buffer. Identification needs IdentWrapper.InitLib,
    /// AcquireSensor, Start and StartDataReceiving; templates added with AddExtractedTemplate are
    /// then compared on each new touch, seen as a change in the file's write time between 100 ms
    /// timer ticks. Each touch first raises the image-captured event, then OnReceivedData with
    /// success and the best template's Tag when its score reaches 90, and failure otherwise.
    /// AcquireSensor in both wrappers always returns the first listed sensor.
    /// </summary>
    public enum SensorTypes { SENSORTYPE_UNDEFINED }

    public class DeviceInfo
    {
        public uint SensorID { get; set; }
    }

    public class FingerprintInfo
    {
        public int Tag { get; set; }

        public int FingerIndex { get; set; }

        public int IndexingValue { get; set; }

        public object FingerData { get; set; }
    }

    public class ImageCaptureEventArgs : EventArgs
    {
        public Image FingerImage { get; set; }
    }

    public delegate void ImageCaptureEventHandler(ImageCaptureEventArgs e);

    public static class ImageCapWrapper
    {
        public const uint MaxFingerImageBytes = 1024;

        internal static bool Initialized;

        public static event ImageCaptureEventHandler OnImageCaptured;

        public static void InitLib()
        {
            Initialized = true;
        }

        public static void TerminateLib()
        {
            Initialized = false;
            OnImageCaptured = null;
        }

        internal static void RaiseImageCaptured(Image image)
        {
            if (OnImageCaptured != null)
            {
                OnImageCaptured(new ImageCaptureEventArgs { FingerImage = image });
            }
        }
    }

    /// <summary>
    /// The simulated device: its sensors and the finger on them.
    /// </summary>
    internal static class Device
    {
        public const int TemplateSize = 256;

        public static uint[] SensorIds()
        {
            string ids = Environment.GetEnvironmentVariable("IDWORKS_SENSORS") ?? "";
            return ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => uint.Parse(id.Trim())).ToArray();
        }

        public static string FingerPath
        {
            get { return Environment.GetEnvironmentVariable("IDWORKS_FINGER"); }
        }

        /// <summary>The time of the last touch, or null when no finger is on the sensor.</summary>
        public static DateTime? TouchTime()
        {
            string path = FingerPath;
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? (DateTime?)null : File.GetLastWriteTimeUtc(path);
        }

        public static Image ReadFinger()
        {
            return TouchTime() == null ? null : new Bitmap(new MemoryStream(File.ReadAllBytes(FingerPath)));
        }

        public static byte[] Template(Image image)
        {
            byte[] template = new byte[TemplateSize];
            using (Bitmap thumbnail = new Bitmap(image, 16, 16))
            {
                for (int i = 0; i < TemplateSize; i++)
                {
                    Color c = thumbnail.GetPixel(i % 16, i / 16);
                    template[i] = (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000);
                }
            }
            return template;
        }

        /// <summary>100 less the mean absolute byte difference scaled to 0..100.</summary>
        public static int Score(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return 0;
            }
            int sum = 0;
            for (int i = 0; i < a.Length; i++)
            {
                sum += Math.Abs(a[i] - b[i]);
            }
            return 100 - sum * 100 / (a.Length * 255);
        }
    }
}

namespace Itworks.Idworks.IslWrapper
{
    public enum IslResultTypes { ISLERR_OK, ISLERR_INVALID_PARAM, ISLERR_ALREADY_INITIALIZED, ISLERR_NOT_INIT }

    public static class IsubUartComWrapper
    {
        public const uint InvalidSensorID = uint.MaxValue;

        private static bool initialized;

        public static IslResultTypes InitLib()
        {
            if (initialized)
            {
                return IslResultTypes.ISLERR_ALREADY_INITIALIZED;
            }
            initialized = true;
            return IslResultTypes.ISLERR_OK;
        }

        public static IslResultTypes TerminateLib()
        {
            if (!initialized)
            {
                return IslResultTypes.ISLERR_NOT_INIT;
            }
            initialized = false;
            return IslResultTypes.ISLERR_OK;
        }

        public static IslResultTypes InstallNotify(ref int deviceCount)
        {
            if (!initialized)
            {
                return IslResultTypes.ISLERR_NOT_INIT;
            }
            deviceCount = Device.SensorIds().Length;
            return IslResultTypes.ISLERR_OK;
        }

        public static IslResultTypes GetDeviceInfoList(ref DeviceInfo[] list, int count)
        {
            if (!initialized)
            {
                return IslResultTypes.ISLERR_NOT_INIT;
            }
            uint[] ids = Device.SensorIds();
            if (count < 0 || count > ids.Length)
            {
                return IslResultTypes.ISLERR_INVALID_PARAM;
            }
            list = ids.Take(count).Select(id => new DeviceInfo { SensorID = id }).ToArray();
            return IslResultTypes.ISLERR_OK;
        }
    }
}

namespace Itworks.Idworks.IdiWrapper
{
    public enum IdiResultTypes
    {
        IDIERR_OK, IDIERR_INVALID_DEVICE, IDIERR_DATA_RECEIVING_INITIALIZED, IDIERR_INVALID_PARAM, IDIERR_UNINITIALIZED,
        IDIERR_INVALID_PARTIAL_FINGERPRINT, IDIERR_ALREADY_INITIALIZED, IDIERR_INVALID_OPERATION, IDIERR_INVALID_LICENSE_KEY
    }

    public enum IdentMessages { IDENTMSG_IDENTSUCCESS, IDENTMSG_IDENTFAIL }

    public class IdentMessage
    {
        public IdentMessages MsgID { get; set; }

        public DeviceInfo SensorInfo { get; set; }

        public string Tag { get; set; }

        public int QualityScore { get; set; }
    }

    public class IdentEventArgs : EventArgs
    {
        public IdentMessage IdentMessage { get; set; }
    }

    public delegate void IdentReceiveDataEventHandler(IdentEventArgs e);

    /// <summary>
    /// Identification: each acquired sensor keeps a set of templates and, while data receiving is
    /// on, a timer on the UI thread that matches every new touch against that set.
    /// </summary>
    public static class IdentWrapper
    {
        private const int MatchScore = 90;

        private class Sensor
        {
            public bool Started;
            public Timer Receiving;
            public DateTime? LastTouch;
            public readonly List<FingerprintInfo> Templates = new List<FingerprintInfo>();
        }

        private static Dictionary<uint, Sensor> sensors;

        public static event IdentReceiveDataEventHandler OnReceivedData;

        public static IdiResultTypes InitLib()
        {
            if (sensors != null)
            {
                return IdiResultTypes.IDIERR_ALREADY_INITIALIZED;
            }
            sensors = new Dictionary<uint, Sensor>();
            return IdiResultTypes.IDIERR_OK;
        }

        public static void TerminateLib()
        {
            if (sensors != null)
            {
                foreach (uint id in sensors.Keys.ToArray())
                {
                    FinishDataReceiving(id, null);
                }
            }
            sensors = null;
            OnReceivedData = null;
        }

        public static IdiResultTypes AcquireSensor(ref uint sensorId)
        {
            if (sensors == null)
            {
                return IdiResultTypes.IDIERR_UNINITIALIZED;
            }
            uint[] ids = Device.SensorIds();
            if (ids.Length == 0)
            {
                return IdiResultTypes.IDIERR_INVALID_DEVICE;
            }
            sensorId = ids[0];
            if (!sensors.ContainsKey(sensorId))
            {
                sensors[sensorId] = new Sensor();
            }
            return IdiResultTypes.IDIERR_OK;
        }

        private static IdiResultTypes Find(uint sensorId, out Sensor sensor)
        {
            sensor = null;
            if (sensors == null)
            {
                return IdiResultTypes.IDIERR_UNINITIALIZED;
            }
            return sensors.TryGetValue(sensorId, out sensor) ? IdiResultTypes.IDIERR_OK : IdiResultTypes.IDIERR_INVALID_DEVICE;
        }

        public static IdiResultTypes Start(uint sensorId, SensorTypes sensorType, string sensorText, string staffText, string enrollText)
        {
            Sensor sensor;
            IdiResultTypes ret = Find(sensorId, out sensor);
            if (ret == IdiResultTypes.IDIERR_OK)
            {
                sensor.Started = true;
            }
            return ret;
        }

        public static IdiResultTypes Finish(uint sensorId)
        {
            Sensor sensor;
            IdiResultTypes ret = Find(sensorId, out sensor);
            if (ret == IdiResultTypes.IDIERR_OK)
            {
                FinishDataReceiving(sensorId, null);
                sensor.Started = false;
            }
            return ret;
        }

        public static IdiResultTypes Finish(uint sensorId, SensorTypes sensorType, string sensorText)
        {
            return Finish(sensorId);
        }

        public static IdiResultTypes StartDataReceiving(uint sensorId, string sensorText)
        {
            Sensor sensor;
            IdiResultTypes ret = Find(sensorId, out sensor);
            if (ret != IdiResultTypes.IDIERR_OK)
            {
                return ret;
            }
            if (!sensor.Started)
            {
                return IdiResultTypes.IDIERR_INVALID_OPERATION;
            }
            if (sensor.Receiving != null)
            {
                return IdiResultTypes.IDIERR_DATA_RECEIVING_INITIALIZED;
            }
            sensor.LastTouch = Device.TouchTime();
            sensor.Receiving = new Timer { Interval = 100 };
            sensor.Receiving.Tick += (s, e) => Poll(sensorId, sensor);
            sensor.Receiving.Start();
            return IdiResultTypes.IDIERR_OK;
        }

        public static IdiResultTypes FinishDataReceiving(uint sensorId, string sensorText)
        {
            Sensor sensor;
            IdiResultTypes ret = Find(sensorId, out sensor);
            if (ret == IdiResultTypes.IDIERR_OK && sensor.Receiving != null)
            {
                sensor.Receiving.Dispose();
                sensor.Receiving = null;
            }
            return ret;
        }

        public static IdiResultTypes RemoveAllTemplates(uint sensorId)
        {
            Sensor sensor;
            IdiResultTypes ret = Find(sensorId, out sensor);
            if (ret == IdiResultTypes.IDIERR_OK)
            {
                sensor.Templates.Clear();
            }
            return ret;
        }

        public static IdiResultTypes AddExtractedTemplate(uint sensorId, FingerprintInfo item)
        {
            Sensor sensor;
            IdiResultTypes ret = Find(sensorId, out sensor);
            if (ret != IdiResultTypes.IDIERR_OK)
            {
                return ret;
            }
            byte[] data = item.FingerData as byte[];
            if (data == null || data.Length != Device.TemplateSize)
            {
                return IdiResultTypes.IDIERR_INVALID_PARAM;
            }
            sensor.Templates.Add(item);
            return IdiResultTypes.IDIERR_OK;
        }

        private static void Poll(uint sensorId, Sensor sensor)
        {
            DateTime? touch = Device.TouchTime();
            if (touch == null || touch == sensor.LastTouch)
            {
                sensor.LastTouch = touch;
                return;
            }
            sensor.LastTouch = touch;
            Image image;
            try
            {
                image = Device.ReadFinger();
            }
            catch (Exception)
            {
                // The file is still being written; the next tick reads it again.
                sensor.LastTouch = null;
                return;
            }
            ImageCapWrapper.RaiseImageCaptured(image);

            byte[] template = Device.Template(image);
            FingerprintInfo best = null;
            int bestScore = -1;
            foreach (FingerprintInfo item in sensor.Templates)
            {
                int score = Device.Score(template, (byte[])item.FingerData);
                if (score > bestScore)
                {
                    best = item;
                    bestScore = score;
                }
            }

            IdentMessage message = new IdentMessage { SensorInfo = new DeviceInfo { SensorID = sensorId } };
            if (best != null && bestScore >= MatchScore)
            {
                message.MsgID = IdentMessages.IDENTMSG_IDENTSUCCESS;
                message.Tag = best.Tag.ToString();
                message.QualityScore = bestScore;
            }
            else
            {
                message.MsgID = IdentMessages.IDENTMSG_IDENTFAIL;
            }
            if (OnReceivedData != null)
            {
                OnReceivedData(new IdentEventArgs { IdentMessage = message });
            }
        }
    }
}

namespace Itworks.Idworks.FpeWrapper
{
    public enum FpeResultTypes
    {
        FPEERR_OK, FPEERR_INVALID_PARAM, FPEERR_IMAGECAP_ALREADY_INITIALIZED, FPEERR_ALREADY_INITIALIZED,
        FPEERR_IMAGECAP_NOT_INIT, FPEERR_NOT_INIT, FPEERR_NO_FINGER
    }

    /// <summary>
    /// Template extraction from the finger on an acquired sensor.
    /// </summary>
    public static class FpeWrapper
    {
        private static bool initialized;
        private static readonly HashSet<uint> acquired = new HashSet<uint>();
        private static readonly HashSet<uint> started = new HashSet<uint>();

        public static FpeResultTypes Init()
        {
            if (initialized)
            {
                return FpeResultTypes.FPEERR_ALREADY_INITIALIZED;
            }
            initialized = true;
            return FpeResultTypes.FPEERR_OK;
        }

        public static FpeResultTypes Uninit()
        {
            if (!initialized)
            {
                return FpeResultTypes.FPEERR_NOT_INIT;
            }
            initialized = false;
            acquired.Clear();
            started.Clear();
            return FpeResultTypes.FPEERR_OK;
        }

        public static FpeResultTypes AcquireSensor(ref uint sensorId)
        {
            if (!initialized)
            {
                return FpeResultTypes.FPEERR_NOT_INIT;
            }
            uint[] ids = Device.SensorIds();
            if (ids.Length == 0)
            {
                return FpeResultTypes.FPEERR_INVALID_PARAM;
            }
            sensorId = ids[0];
            acquired.Add(sensorId);
            return FpeResultTypes.FPEERR_OK;
        }

        public static FpeResultTypes Start(uint sensorId, SensorTypes sensorType, string sensorText, string staffText, string enrollText)
        {
            if (!initialized)
            {
                return FpeResultTypes.FPEERR_NOT_INIT;
            }
            if (!acquired.Contains(sensorId))
            {
                return FpeResultTypes.FPEERR_INVALID_PARAM;
            }
            started.Add(sensorId);
            return FpeResultTypes.FPEERR_OK;
        }

        public static FpeResultTypes ExtractTemplate(uint sensorId, int fingerIndex, byte[] data, uint maxSize, ref uint dataSize, ref int indexingValue)
        {
            if (!initialized)
            {
                return FpeResultTypes.FPEERR_NOT_INIT;
            }
            if (!ImageCapWrapper.Initialized)
            {
                return FpeResultTypes.FPEERR_IMAGECAP_NOT_INIT;
            }
            if (!started.Contains(sensorId) || data == null || maxSize < Device.TemplateSize || data.Length < Device.TemplateSize)
            {
                return FpeResultTypes.FPEERR_INVALID_PARAM;
            }
            Image image = Device.ReadFinger();
            if (image == null)
            {
                return FpeResultTypes.FPEERR_NO_FINGER;
            }
            byte[] template = Device.Template(image);
            template.CopyTo(data, 0);
            dataSize = (uint)template.Length;
            return FpeResultTypes.FPEERR_OK;
        }

        public static FpeResultTypes Cancel(uint sensorId)
        {
            if (!initialized)
            {
                return FpeResultTypes.FPEERR_NOT_INIT;
            }
            started.Remove(sensorId);
            return acquired.Remove(sensorId) ? FpeResultTypes.FPEERR_OK : FpeResultTypes.FPEERR_INVALID_PARAM;
        }
    }
}
