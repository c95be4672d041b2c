/*
 * Command-line front end that opens the device path as a file, gives its handle and path to an
 * EmulatorBus, loads the device information with getInf, runs one command word against the bus,
 * and then calls close. Commands that target a controller build a fresh ControllerInf for each
 * call through Slot, tied to the bus and a slot index. With no arguments it prints usage before
 * touching any device; an unknown command still opens the device and reads its information before
 * printing usage.
 */
using DraneNix;
using System;
using System.IO;
using System.Linq;

namespace DS3_Tool
{
    /// <summary>
    /// The start: DS3_Tool.exe DEVICE [COMMAND ARGS] opens the device, reads its information, runs
    /// one command on it and closes it. Numbers are decimal bytes; SLOT is 0 to 3.
    /// </summary>
    class Program
    {
        internal static void Main(string[] args)
        {
            if (args.Length == 0) { Usage(); return; }
            // Arguments are parsed only when a command reaches them, so a missing one throws
            // IndexOutOfRangeException and a value such as "300" throws OverflowException at that
            // point, not up front.
            Func<int, byte> number = i => byte.Parse(args[i]);
            // Shared for reading and writing, as HID devices are opened. The stream that opened the
            // file stays open until bus.close(): under Mono the bus's finalizer throws if something
            // else closed its handle first.
            using (FileStream device = File.Open(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                EmulatorBus bus = new EmulatorBus();
                bus.HidHandle = device.SafeFileHandle;
                bus.DevicePathName = args[0];
                // The commands rely on the DeviceInf filled in here. Info prints it, and the tests
                // show config and pair choosing their report layout from the version it reads.
                bus.getInf();
                // With no command word, the device info is printed, so "DEVICE" alone gives the
                // same output as "DEVICE info".
                switch (args.Length > 1 ? args[1] : "info")
                {
                    case "info":
                        Console.WriteLine(bus);
                        Console.WriteLine("Manufacturer: " + bus.Manufacturer);
                        Console.WriteLine("Version: " + bus.DeviceInf.Version);
                        Console.WriteLine("BT address: " + string.Join(":", bus.DeviceInf.BTaddr.Select(b => b.ToString("X2"))));
                        // Only slots whose Connected byte is nonzero get a battery line. For
                        // example, a version 5 report with slots 1 and 3 connected prints two
                        // lines.
                        for (byte i = 0; i < 4; i++)
                        {
                            if (bus.DeviceInf.ControllerInf[i].Connected != 0)
                            {
                                Console.WriteLine("Slot " + i + " battery: " + Slot(bus, i).BatteryLevel());
                            }
                        }
                        break;
                    case "config":
                        // The four option fields are overwritten on a fresh ControllerInf before
                        // config sends them, and the bool it returns is printed as True or False.
                        ControllerInf controller = Slot(bus, number(2));
                        controller.OptionConfig.gamepadMod = number(3);
                        controller.OptionConfig.lvibration = number(4);
                        controller.OptionConfig.rvibration = number(5);
                        controller.OptionConfig.mouseSpeed = number(6);
                        Console.WriteLine(controller.config());
                        break;
                    case "pair":
                        // Each colon-separated group is read as hex, so "00:1B:DC" gives bytes
                        // 0x00, 0x1B, 0xDC. A group that is not hex throws FormatException.
                        byte[] address = args[2].Split(':').Select(b => Convert.ToByte(b, 16)).ToArray();
                        Console.WriteLine(bus.setDS3MasterBtaddr(ref address));
                        break;
                    case "vibrate":
                        Console.WriteLine(Slot(bus, number(2)).Vibration(number(3), number(4), number(5), number(6)));
                        break;
                    case "disconnect":
                        Console.WriteLine(Slot(bus, number(2)).Disconnect());
                        break;
                    case "mouse":
                        Console.WriteLine(bus.moveMouse(number(2), number(3), number(4), number(5)));
                        break;
                    case "macro":
                        Console.WriteLine(bus.keyMacro());
                        break;
                    default:
                        Usage();
                        break;
                }
                bus.close();
            }
        }

        /// <summary>
        /// One controller slot of the bus.
        /// </summary>
        private static ControllerInf Slot(EmulatorBus bus, byte index)
        {
            // The index is not range-checked here: number accepts any value from 0 to 255.
            return new ControllerInf { EBus = bus, IndexInBus = index };
        }

        private static void Usage()
        {
            Console.WriteLine("usage: DS3_Tool.exe DEVICE [COMMAND ARGS]");
            Console.WriteLine("  info");
            Console.WriteLine("  config SLOT GAMEPADMOD LVIBRATION RVIBRATION MOUSESPEED");
            Console.WriteLine("  pair AA:BB:CC:DD:EE:FF");
            Console.WriteLine("  vibrate SLOT LEFTMOTOR LLEVEL RIGHTMOTOR RLEVEL");
            Console.WriteLine("  disconnect SLOT");
            Console.WriteLine("  mouse BUTTON X Y Z");
            Console.WriteLine("  macro");
        }
    }
}
