// Stand-in for the Windows HID API (hid.dll's HidD_GetAttributes, HidD_GetFeature and
// HidD_SetFeature) and for the device behind each handle. A device here is a text file:
// line 1 is the vendor id and product id in hex, line 2 (where there is one) the feature report
// the device answers, as hex bytes, and each report written to it is added as one more line.
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DraneNix
{
    class Hid
    {
        internal struct HIDD_ATTRIBUTES
        {
            internal UInt16 VendorID;
            internal UInt16 ProductID;
        }

        internal HIDD_ATTRIBUTES DeviceAttributes;

        /// <summary>
        /// A stream on the handle, at its start, that never closes it: EmulatorBus.close() does.
        /// </summary>
        private static FileStream Open(SafeFileHandle handle)
        {
            FileStream stream = new FileStream(handle, FileAccess.ReadWrite);
            GC.SuppressFinalize(stream);
            stream.Position = 0;
            return stream;
        }

        private static string Text(FileStream stream)
        {
            byte[] bytes = new byte[stream.Length];
            int read = 0;
            while (read < bytes.Length) { read += stream.Read(bytes, read, bytes.Length - read); }
            return Encoding.ASCII.GetString(bytes);
        }

        private static string[] Fields(string line)
        {
            return line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static bool HidD_GetAttributes(SafeFileHandle hidDeviceObject, ref HIDD_ATTRIBUTES attributes)
        {
            string[] ids = Fields(Text(Open(hidDeviceObject)).Split('\n')[0]);
            attributes.VendorID = Convert.ToUInt16(ids[0], 16);
            attributes.ProductID = Convert.ToUInt16(ids[1], 16);
            return true;
        }

        internal class InFeatureReport
        {
            internal void Read(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle,
                ref bool myDeviceDetected, ref byte[] inFeatureReportBuffer, ref bool success)
            {
                string[] lines = Text(Open(hidHandle)).Split('\n');
                string[] report = lines.Length > 1 ? Fields(lines[1]) : new string[0];
                for (int i = 0; i < report.Length; i++)
                {
                    inFeatureReportBuffer[i] = Convert.ToByte(report[i], 16);
                }
                success = report.Length > 0;
            }
        }

        internal class OutFeatureReport
        {
            internal bool Write(byte[] outFeatureReportBuffer, SafeFileHandle hidHandle)
            {
                FileStream stream = Open(hidHandle);
                string text = Text(stream);
                string line = (text.Length == 0 || text.EndsWith("\n") ? "" : "\n")
                    + string.Join(" ", outFeatureReportBuffer.Select(b => b.ToString("X2"))) + "\n";
                byte[] bytes = Encoding.ASCII.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                return true;
            }
        }
    }
}
