/*
 * xUnit tests that write throwaway device files into a per-instance temporary folder and run
 * Program.Main with console output captured. They then check both the printed text and the last
 * report line appended to the device file. AdapterReport builds the answer line an adapter gives,
 * Run swaps the console, and Received reads back what was sent.
 */
using DraneNix;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DS3_Tool.Tests
{
    /// <summary>
    /// Runs the program on device files of the HID stand-in: line 1 is the vendor and product id,
    /// line 2 the report the device answers, and each report sent is added as one more line.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string UsbDs3 = "054C 0268";
        const string Adapter = "8888 0008";
        /// <summary>
        /// Profile's 33 default map entries as (type, value) pairs.
        /// </summary>
        const string DefaultMap = "02 00 02 01 02 02 02 03 02 04 02 05 02 06 02 07 02 08 02 09 02 0A 02 0B 02 0C "
            + "02 14 02 15 02 16 02 17 01 12 01 01 01 02 01 11 01 16 01 03 01 06 "
            + "01 13 01 13 01 13 01 13 01 13 01 13 01 13 01 13 01 13";

        /// <summary>
        /// A random folder name per instance keeps tests apart, since xUnit creates a new class
        /// instance for every test.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        string Device(params string[] lines)
        {
            string path = Path.Combine(folder, Path.GetRandomFileName());
            // WriteAllLines ends each line with a newline, so each report the program appends
            // starts on a line of its own.
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// An adapter's answer: Version, DeviceType 1, address 00:1B:DC:0F:3A:5E, chip maker code,
        /// battery 3 at offset 20, then (offset, value) pairs.
        /// </summary>
        static string AdapterReport(byte version, byte manufacturer, params int[] more)
        {
            // In this 258-byte layout the version sits at offset 2, the address at 6 to 11, the
            // manufacturer code at 16 and battery at 20. For version 5 the slot fields sit at 30 +
            // 50 * slot.
            byte[] report = new byte[258];
            report[1] = 0xFF; report[2] = version; report[5] = 1;
            new byte[] { 0x00, 0x1B, 0xDC, 0x0F, 0x3A, 0x5E }.CopyTo(report, 6);
            report[16] = manufacturer; report[20] = 3;
            // Pairs are applied after the defaults, so they can overwrite them. For example,
            // 80,1,82,4 marks slot 1 as connected with battery 4.
            for (int i = 0; i < more.Length; i += 2) { report[more[i]] = (byte)more[i + 1]; }
            // Uppercase two-digit hex joined by single spaces, the same format the appended
            // reports use.
            return string.Join(" ", report.Select(b => b.ToString("X2")));
        }

        static string Run(params string[] args)
        {
            // The finally restores the real console even if Main throws, and the carriage returns
            // are stripped so expectations can use "\n" on any platform.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { Program.Main(args); }
            finally { Console.SetOut(console); }
            return output.ToString().Replace("\r", "");
        }

        static string Received(string device)
        {
            // The last line is the most recent report the program sent.
            return File.ReadLines(device).Last();
        }

        [Fact]
        public void Info_PrintsAdapterKindChipMakerVersionAddressAndSlotBattery()
        {
            string adapter = Device(Adapter, AdapterReport(4, 15));
            Assert.Equal("BT Adapter\nManufacturer: Broadcom Corporation\nVersion: 4\n"
                + "BT address: 00:1B:DC:0F:3A:5E\nSlot 0 battery: 3\n", Run(adapter, "info"));
            Assert.Equal(Run(adapter, "info"), Run(adapter));
        }

        [Fact]
        public void Info_ReadsEachOtherKindOfDevice()
        {
            // A device file with only the id line has no report, and the expected output shows
            // version 3, a zero address and battery 0.
            Assert.Equal("Sixaxis or DS3 connected via USB\nManufacturer: Unknow!\nVersion: 3\n"
                + "BT address: 00:00:00:00:00:00\nSlot 0 battery: 0\n", Run(Device(UsbDs3)));
            Assert.Equal("BT Adapter\nManufacturer: Unknow!\nVersion: 3\n"
                + "BT address: 00:26:5C:12:34:56\nSlot 0 battery: 0\n", Run(Device("054C 0168", "FF 00 26 5C 12 34 56")));
            // Version 5 reports each slot at 30 + 50 * slot: Connected, Type, Power.
            string slots = Run(Device(Adapter, AdapterReport(5, 15, 80, 1, 82, 4, 180, 1, 182, 2)));
            // Slot 0 has no line here because offset 30 stays 0, so the two slot lines end the
            // output.
            Assert.EndsWith("Version: 5\nBT address: 00:1B:DC:0F:3A:5E\nSlot 1 battery: 4\nSlot 3 battery: 2\n", slots);
        }

        [Fact]
        public void Info_NamesCode60AndLeavesManufacturerUnknownForCode61AndBelowVersion4()
        {
            // Code 60 is named and 61 is not. At version 3, even code 15, which is named at
            // version 4, is reported as unknown.
            Assert.Contains("Manufacturer: Research In Motion\n", Run(Device(Adapter, AdapterReport(4, 60))));
            Assert.Contains("Manufacturer: Unknow!\n", Run(Device(Adapter, AdapterReport(4, 61))));
            Assert.Contains("Manufacturer: Unknow!\n", Run(Device(Adapter, AdapterReport(3, 15))));
        }

        [Fact]
        public void Config_FromVersion5_SendsSlotValuesAndProfileMapFrom102()
        {
            string adapter = Device(Adapter, AdapterReport(5, 15));
            // The arguments are slot 2, gamepadMod 3, lvibration 50 (0x32), rvibration 60 (0x3C)
            // and mouseSpeed 4, which appear in that order after "00 05".
            Assert.Equal("True\n", Run(adapter, "config", "2", "3", "50", "60", "4"));
            Assert.StartsWith("00 05 02 03 32 3C 04 00", Received(adapter));
            // Each byte takes three characters ("XX "), so the map at byte offset 102 starts at
            // character 306.
            Assert.Equal(DefaultMap, Received(adapter).Substring(102 * 3, DefaultMap.Length));
        }

        [Fact]
        public void Config_BelowVersion5_SendsProfileDefaultsWithoutSlotAndMapFrom101()
        {
            string adapter = Device(Adapter, AdapterReport(4, 15));
            // The bus is driven directly so that config sends the profile's untouched defaults,
            // which the config command would overwrite.
            using (FileStream device = File.Open(adapter, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                EmulatorBus bus = new EmulatorBus { HidHandle = device.SafeFileHandle };
                bus.getInf();
                Assert.True(new ControllerInf { EBus = bus, IndexInBus = 2 }.config());
                bus.close();
            }
            Assert.StartsWith("00 01 01 64 64 01 00", Received(adapter));
            Assert.Equal(DefaultMap, Received(adapter).Substring(101 * 3, DefaultMap.Length));
        }

        [Fact]
        public void Pair_SendsAddressReversedInEachLayout()
        {
            string usb = Device(UsbDs3);
            Assert.Equal("True\n", Run(usb, "pair", "00:1B:DC:0F:3A:5E"));
            // The address goes out in reverse order (5E 3A 0F DC 1B 00). The USB layout starts
            // with "01 F5 03 01 00", version 4 puts "00 FF" in front and version 5 puts "00 FD 08"
            // in front.
            Assert.StartsWith("01 F5 03 01 00 5E 3A 0F DC 1B 00 00", Received(usb));
            string version4 = Device(Adapter, AdapterReport(4, 15));
            Run(version4, "pair", "00:1B:DC:0F:3A:5E");
            Assert.StartsWith("00 FF F5 03 01 00 5E 3A 0F DC 1B 00 00", Received(version4));
            string version5 = Device(Adapter, AdapterReport(5, 15));
            Run(version5, "pair", "00:1B:DC:0F:3A:5E");
            Assert.StartsWith("00 FD 08 F5 03 01 00 5E 3A 0F DC 1B 00 00", Received(version5));
        }

        [Fact]
        public void Vibrate_SendsSlotAndBothMotors()
        {
            string adapter = Device(Adapter, AdapterReport(4, 15));
            Assert.Equal("True\n", Run(adapter, "vibrate", "1", "1", "200", "1", "100"));
            // 200 and 100 appear as C8 and 64, with the slot in byte 2.
            Assert.StartsWith("00 FE 01 00 01 C8 01 64 00", Received(adapter));
        }

        [Fact]
        public void Disconnect_SendsSlot()
        {
            string adapter = Device(Adapter, AdapterReport(4, 15));
            Assert.Equal("True\n", Run(adapter, "disconnect", "3"));
            Assert.StartsWith("00 06 03 00", Received(adapter));
        }

        [Fact]
        public void Mouse_SendsButtonAndAxesWithTheVendorsReportId()
        {
            string usb = Device(UsbDs3);
            Assert.Equal("True\n", Run(usb, "mouse", "1", "10", "20", "0"));
            // 10 and 20 appear as 0A and 14 after the button byte.
            Assert.StartsWith("FF 04 01 0A 14 00 00", Received(usb));
        }

        [Fact]
        public void Macro_SendsTheFixedKeyMacro()
        {
            string adapter = Device(Adapter, AdapterReport(4, 15));
            Assert.Equal("True\n", Run(adapter, "macro"));
            Assert.StartsWith("FF 02 00 03 00 00 04 00 00 00 00 00 00 05 00 00 05 00 00 00 00 00 05 00 00", Received(adapter));
        }

        [Fact]
        public void NoDeviceOrUnknownCommand_PrintsUsage()
        {
            Assert.StartsWith("usage: DS3_Tool.exe DEVICE [COMMAND ARGS]\n", Run());
            // An unknown command prints exactly the same usage text as running with no arguments.
            Assert.Equal(Run(), Run(Device(UsbDs3), "rumble"));
        }
    }
}
