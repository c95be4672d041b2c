/*
 * Talks to one HID-connected controller or Bluetooth adapter. getInf reads the vendor and product
 * IDs through Hid and fills DeviceInf in one of two ways: it sets fixed values plus a Bluetooth
 * address taken from a feature report, or it marshals a whole feature report into the packed
 * DEVICE_INF struct. config, setDS3MasterBtaddr, Vibration, moveMouse and keyMacro each build a
 * 256-byte buffer and send it with Hid.OutFeatureReport over HidHandle. Several of them pick their
 * leading bytes from the vendor ID that getInf stores, so getInf has to run after the handles are
 * set and before those commands. ToString reports the connection type from DeviceType, and close,
 * which the finalizer also calls, releases the three handles.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Media;

using System.IO.Ports;


namespace DraneNix
{
    class DS3Device
    {

        /// protected declarations.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DEVICE_INF
        {
            /// <summary>
            /// With Pack = 1 there is no padding, so the struct is 258 bytes. Fields sit at fixed
            /// byte offsets of the report that ByteArrayToStructure copies in: id 0, id2 1, Version
            /// 2, Revision 3-4, DeviceType 5, BTaddr 6-11, HCIvision 12, HCIRevision 13-14,
            /// LMPVersion 15, Manufacturer 16-17, LMPSubVersion 18-19, battery 20, Reserved 21-257.
            /// </summary>
            internal byte id;                   /// ID is 255
            internal byte id2;                  /// ID2 is 255
            internal byte Version;              /// Version of device 
            internal UInt16 Revision;           /// Revision of device
            internal byte DeviceType;                /// Device Type is 1
            /// <summary>
            /// ByValArray keeps the six address bytes inline in the struct rather than as a
            /// pointer, so they are copied straight from report offsets 6 to 11.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            internal byte[] BTaddr;            /// BT address of BT device id DeviceType is 1
            internal byte HCIvision;        /// HCIvision
            internal UInt16 HCIRevision;    /// HCIRevision
            internal byte LMPVersion;       /// LMPVersion
            /// <summary>
            /// Multi-byte fields such as this one are read in the machine's native byte order.
            /// getInf uses this value as a chip code to index Manufacturer_Commany_Name.
            /// </summary>
            internal UInt16 Manufacturer;       /// Manufacturer
            internal UInt16 LMPSubVersion;      /// LMPSubversion
            internal byte battery;       /// battery status
            /// <summary>
            /// These 237 bytes only fill out the struct to 258 bytes, so the marshalled copy
            /// consumes that much of the report buffer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 237)]
            internal byte[] Reserved;           /// Reserved data
        }
        /// <summary>
        /// Holds one macro as a count, a play time and up to 25 items. The item array starts with
        /// 25 null references until each element is assigned.
        /// </summary>
        internal class KEYMACRO_COMMAND
        {

            internal byte itemLength;          // Length of keyItem array
            internal byte playTime;            // Play time of keys
            // max length of Keymacro sequence is 150, so item length is 25
            internal KEYMACRO_ITEM[] item = new KEYMACRO_ITEM[25];
        }
        /// <summary>
        /// When serialized in field order (modifier, duration, six keycodes), an item takes 8
        /// bytes, which is the stride keyMacro uses.
        /// </summary>
        internal class KEYMACRO_ITEM
        {
            internal byte modifier_keys;      // modifier keycode 
            internal byte duration;             // duration for modifier keys
            internal byte[] keyCode = new byte[6]; // fill up keycodes : maximum keycodes: 6
        }

        ///Global variables: 
        ///
        ///ElrenexDS3 global variables
        internal
        String Manufacturer = "Unknow!";             /// Default manufacturer is "Unkonow"
        /// <summary>
        /// The table has 62 entries, indexes 0 to 61, and getInf reads it with an offset of one.
        /// This field has default private access, because the preceding internal modifier applies
        /// only to Manufacturer.
        /// </summary>
        String[] Manufacturer_Commany_Name = {
                                                        "Unknow",
                                                        "Ericsson Technology Licensing",
                                                        "Nokia Mobile Phones",
                                                        "Intel Corp.",
                                                        "IBM Corp.",
                                                        "Toshiba Corp.",
                                                        "3Com",
                                                        "Microsoft",
                                                        "Lucent",
                                                        "Motorola",
                                                        "Infineon Technologies AG",
                                                        "Cambridge Silicon Radio",
                                                        "Silicon Wave",
                                                        "Digianswer A/S",
                                                        "Texas Instruments Inc.",
                                                        "Parthus Technologies Inc.",
                                                        "Broadcom Corporation",
                                                        "Mitel Semiconductor",
                                                        "Widcomm, Inc.",
                                                        "Zeevo, Inc.",
                                                        "Atmel Corporation",
                                                        "Mitsubishi Electric Corporation",
                                                        "RTX Telecom A/S",
                                                        "KC Technology Inc.",
                                                        "Newlogic",
                                                        "Transilica, Inc.",
                                                        "Rohde & Schwarz GmbH & Co. KG",
                                                        "TTPCom Limited",
                                                        "Signia Technologies, Inc.",
                                                        "Conexant Systems Inc.",
                                                        "Qualcomm",
                                                        "Inventel",
                                                        "AVM Berlin",
                                                        "BandSpeed, Inc.",
                                                        "Mansella Ltd",
                                                        "NEC Corporation",
                                                        "WavePlus Technology Co., Ltd.",
                                                        "Alcatel",
                                                        "Philips Semiconductors",
                                                        "C Technologies",
                                                        "Open Interface",
                                                        "R F Micro Devices",
                                                        "Hitachi Ltd",
                                                        "Symbol Technologies, Inc.",
                                                        "Tenovis",
                                                        "Macronix International Co. Ltd.",
                                                        "GCT Semiconductor",
                                                        "Norwood Systems",
                                                        "MewTel Technology Inc.",
                                                        "ST Microelectronics",
                                                        "Synopsys",
                                                        "Red-M (Communications) Ltd",
                                                        "Commil Ltd",
                                                        "Computer Access Technology Corporation (CATC)",
                                                        "Eclipse (HQ Espana) S.L.",
                                                        "Renesas Technology Corp.",
                                                        "Mobilian Corporation",
                                                        "Terax",
                                                        "Integrated System Solution Corp.",
                                                        "Matsushita Electric Industrial Co., Ltd.",
                                                        "Gennum Corporation",
                                                        "Research In Motion"
                                                    };



        /// <summary>
        /// DeviceAttributes is filled by getInf through HidD_GetAttributes. config,
        /// setDS3MasterBtaddr and moveMouse switch on its VendorID afterwards.
        /// </summary>
        internal Hid Hidintface = new Hid();
        /// <summary>
        /// HidHandle is used for the attribute query and for every feature-report write. The read
        /// and write handles below are passed only to InFeatureReport.Read. All three are assigned
        /// from outside this class and released by close.
        /// </summary>
        internal SafeFileHandle HidHandle;
        internal SafeFileHandle ReadHandle;
        internal SafeFileHandle WriteHandle;
        internal String DevicePathName;
        /// <summary>
        /// BTaddr and Reserved are null until getInf allocates BTaddr or overwrites the whole
        /// struct from a report.
        /// </summary>
        internal DEVICE_INF DeviceInf = new DEVICE_INF();
        
        /// Method Decleartion: 
        /// 
        /// Conversion method for DS3 device information 
        /// 
        private static void ByteArrayToStructure(byte[] bytearray, ref DEVICE_INF obj)
        {
            // Marshal.SizeOf gives 258 for this packed layout, so the source array must hold at
            // least 258 bytes, counted from index 0, or Marshal.Copy throws.
            Int32 rawsize = Marshal.SizeOf(obj);
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.Copy(bytearray, 0, buffer, rawsize);
            // PtrToStructure builds a new struct from the unmanaged copy and replaces obj
            // wholesale, including new BTaddr and Reserved arrays.
            obj = (DEVICE_INF)Marshal.PtrToStructure(buffer, obj.GetType());
            Marshal.FreeHGlobal(buffer);
        }

        internal void getInf()                          /// Get vendor information 
        {


            // The vendor and product IDs are refreshed here, before the switches below and before
            // any later command picks its leading byte from them.
            Hid.HidD_GetAttributes(HidHandle, ref Hidintface.DeviceAttributes);
            // Both flags are passed by reference into InFeatureReport.Read.
            bool success = false;                                   /// Ok Flags
            bool byPass = false;                                    /// 0 = first phase
            Hid.InFeatureReport InFeatureReport = new Hid.InFeatureReport();
            // 300 bytes leaves room for the 258 bytes that ByteArrayToStructure copies out.
            byte[] TempBuffer = new byte[300];                           /// Allocate 300 bytes of memory

            // The USB branches index BTaddr directly, so it needs an array here. In the 0x8888
            // branch the struct is replaced and this array is discarded.
            DeviceInf.BTaddr = new byte[6];

            // If neither the vendor nor the product ID matches a case, DeviceInf keeps its earlier
            // values and Manufacturer keeps its default.
            switch (Hidintface.DeviceAttributes.VendorID)
            {
                case (UInt16)USB_VID.DS3: // Control for DS3 Controller
                    switch (Hidintface.DeviceAttributes.ProductID)
                    {
                        // No report is read for a cable connection. Every field is set to a fixed
                        // value and BTaddr stays all zero.
                        case (UInt16)USB_PID.DS3_USB:       //DS3 Controller driven by USB
                            DeviceInf.DeviceType = 0;
                            DeviceInf.Version = 3;           // have same version to BT adapter
                            DeviceInf.Revision = 0;
                            DeviceInf.id = 0;
                            DeviceInf.id2 = 0xFF;
                            break;
                        case (UInt16)USB_PID.DS3_BT: // DS3 user driven by BT adaptor
                            // The leading byte is set before the read. 0xFF here matches the
                            // leading byte config and moveMouse send for this vendor ID.
                            TempBuffer[0] = 0xFF;
                            InFeatureReport.Read(HidHandle, ReadHandle, WriteHandle, ref byPass, ref TempBuffer, ref success);

                            // DeviceType 1 makes this device differ from the USB case when
                            // isBTdevice compares it against OperMode.
                            DeviceInf.DeviceType = 1;
                            DeviceInf.Version = 3;           // have same version to BT adapter
                            DeviceInf.Revision = 0;
                            DeviceInf.id = 0;
                            DeviceInf.id2 = 0xFF;
                            // Reply byte 0 is skipped, so the six address bytes come from
                            // positions 1 to 6 and are stored in the order received.
                            DeviceInf.BTaddr[0] = TempBuffer[1];
                            DeviceInf.BTaddr[1] = TempBuffer[2];
                            DeviceInf.BTaddr[2] = TempBuffer[3];
                            DeviceInf.BTaddr[3] = TempBuffer[4];
                            DeviceInf.BTaddr[4] = TempBuffer[5];
                            DeviceInf.BTaddr[5] = TempBuffer[6];
                            break;
                    }
                    break;
                case 0x8888: // BT adaptor vendor
                    switch (Hidintface.DeviceAttributes.ProductID)
                    {
                        case (UInt16)USB_PID.MOTINOJOY_BT: // BT Adaptor is driven by USB
                            // The leading byte is 0x00 for this vendor, the same value the command
                            // methods send in their default branches.
                            TempBuffer[0] = 0x00;
                            InFeatureReport.Read(HidHandle, ReadHandle, WriteHandle, ref byPass, ref TempBuffer, ref success);
                            // From this point every DeviceInf field, including DeviceType, Version
                            // and Manufacturer, comes from the reply bytes at the offsets given
                            // for DEVICE_INF.
                            ByteArrayToStructure(TempBuffer, ref DeviceInf);  // struct pack

                            // This condition relies on DeviceType, which in this branch is
                            // whatever byte 5 of the reply held.
                            if (isBTdevice())
                            {
                                // The manufacturer name is looked up only for Version 4 and above.
                                // Lower versions leave Manufacturer at its default.
                                if (DeviceInf.Version >= 4)        //Manufacturer Name
                                {
                                    if (DeviceInf.Manufacturer <= 60)
                                    {
                                        // Entry 0 of the name table is "Unknow", so chip code n
                                        // maps to index n + 1. For example, code 0 gives "Ericsson
                                        // Technology Licensing". Codes above 60 leave
                                        // Manufacturer at its default.
                                        Manufacturer = Manufacturer_Commany_Name[DeviceInf.Manufacturer + 1];
                                    }
                                }
                            }
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Destructor methos to close HID handle 
        /// otherwise  would be open handle problem.
        /// </summary>
        ~DS3Device()
        {
            // close checks each handle for null and invalid, so it can run here even if the
            // handles were never assigned.
            close();
        }

        /// <summary>
        /// String output for mainForm. 
        /// It is invoked implicitly when calling Console.WriteLine command along with DS3Device variable.
        /// </summary>
        public override String ToString()
        {
            // The result depends only on DeviceInf.DeviceType, so before getInf it reflects the
            // default value of that byte.
            if (isBTdevice())
            {
                return "BT Adapter";
            }
            return "Sixaxis or DS3 connected via USB";
        }

        /// <summary>
        /// close() method to free Handles which are taken from the system. 
        /// </summary>
        internal void close()
        {
            // The null check covers handles that were never assigned, and IsInvalid skips handles
            // whose open failed. Calling Close on an already closed SafeHandle has no further
            // effect, so an explicit close followed by the finalizer is harmless.
            if (HidHandle != null && HidHandle.IsInvalid == false)
            {
                HidHandle.Close();                                       /// First, release Hid handle
            }
            if (ReadHandle != null && ReadHandle.IsInvalid == false)
            {
                ReadHandle.Close();                                     /// Free Read Handle
            }
            if (WriteHandle != null && WriteHandle.IsInvalid == false)
            {
                WriteHandle.Close();                                      /// Free write handle
            }
        }

        /// <summary>
        /// Config data write via HID driver.
        /// </summary>
        internal bool config(ref JoystickConfig config)
        {
            // Layout: byte 0 is the vendor-dependent leading byte, byte 1 is command 0x01, bytes
            // 2-5 hold the scalar settings, bytes 6-100 stay zero, and the mapping pairs start at
            // 101.
            byte[] buffer = new byte[256];

            switch (Hidintface.DeviceAttributes.VendorID)
            {
                case (UInt16)USB_VID.DS3:    // For BT adapter + DS3
                    buffer[0] = 0xFF;
                    break;
                default:
                    buffer[0] = 0x00;
                    break;
            }
            buffer[1] = 0x01;
            buffer[2] = config.gamepadMod;
            buffer[3] = config.lvibration;
            buffer[4] = config.rvibration;
            buffer[5] = config.mouseSpeed;

            // Entry i goes to bytes 101 + 2i and 102 + 2i; for example i = 0 uses 101 and 102, and
            // i = 1 uses 103 and 104. The last pair that fits is i = 76 (bytes 253 and 254), so an
            // array longer than 77 entries throws IndexOutOfRangeException.
            for (int i = 0; i < config.JoystickMM.Length; i++)
            {
                buffer[101 + i * 2] = config.JoystickMM[i].Commandtype;
                buffer[102 + i * 2] = config.JoystickMM[i].CommandValue;
            }
            try
            {
                // Write's return value is passed through as the result, and any exception is
                // rethrown to the caller by the catch below.
                return new Hid.OutFeatureReport().Write(buffer, HidHandle);
            }
            catch (Exception error)
            {
                throw error;
            }
        }

        /// <summary>
        /// Check if the connceted device is BT controller
        /// </summary>
        internal bool isBTdevice()
        {
            switch (DeviceInf.DeviceType)
            {
                case (byte)OperMode.USBCABLE:       //NO
                    return (false);

                case (byte)OperMode.BTMODE:            // Yes
                    return (true);
                default:
                    return (false);
            }
        }

        /// <summary>
        /// Set Master BT address to DS3 device connected via USB
        /// </summary>
        internal bool setDS3MasterBtaddr(ref byte[] btadrr)
        {
            // btadrr must have at least six elements, and the array itself is not changed.
            byte[] buffer = new byte[256];
            switch (Hidintface.DeviceAttributes.VendorID)
            {
                // For this vendor the header is 01 F5 03 01 00, then the address in reverse. For
                // example, btadrr {A0..A5} is sent as A5 A4 A3 A2 A1 A0 at bytes 5 to 10.
                case (UInt16)USB_VID.DS3: /// The order when sending HID report
                    buffer[0] = 0x01;
                    buffer[1] = 0xF5;
                    buffer[2] = 0x03;
                    buffer[3] = 0x01;
                    buffer[4] = 0x00;
                    buffer[5] = btadrr[5];
                    buffer[6] = btadrr[4];
                    buffer[7] = btadrr[3];
                    buffer[8] = btadrr[2];
                    buffer[9] = btadrr[1];
                    buffer[10] = btadrr[0];
                    break;

                // Other vendors get the two bytes 00 FF where the branch above has the single byte
                // 01, followed by the same F5 03 01 00 header, so the reversed address lands one
                // byte later, at bytes 6 to 11.
                default:
                    buffer[0] = 0x00;
                    buffer[1] = 0xFF;
                    buffer[2] = 0xF5;
                    buffer[3] = 0x03;
                    buffer[4] = 0x01;
                    buffer[5] = 0x00;
                    buffer[6] = btadrr[5];
                    buffer[7] = btadrr[4];
                    buffer[8] = btadrr[3];
                    buffer[9] = btadrr[2];
                    buffer[10] = btadrr[1];
                    buffer[11] = btadrr[0];
                    break;
            }

            try
            {
                return new Hid.OutFeatureReport().Write(buffer, HidHandle);
            }
            catch (Exception error)
            {
                throw error;
            }
        }

        /// <summary>
        /// Control Vibration 
        /// </summary>
        internal bool Vibration(byte leftMotor, byte rightMotor)
        {
            // Unlike the other commands, this one does not switch on vendor ID: byte 0 is always
            // 0x00 and byte 1 is 0xFE. The motor levels go at bytes 6 and 7, after four zero
            // bytes.
            byte[] buffer = new byte[256];
            buffer[0] = 0x00;
            buffer[1] = 0xFE;
            buffer[2] = 0x00;
            buffer[3] = 0x00;
            buffer[4] = 0x00;
            buffer[5] = 0x00;
            buffer[6] = leftMotor;
            buffer[7] = rightMotor;
            try
            {
                return new Hid.OutFeatureReport().Write(buffer, HidHandle);
            }
            catch (Exception error)
            {
                throw error;
            }
        }

        /// <summary>
        /// Mouse Control funtion
        /// </summary>
        internal bool moveMouse(byte button, byte x, byte y, byte z)
        {
            byte[] buffer = new byte[256];

            // The leading byte follows the same vendor rule as config, 0xFF for the DS3 vendor ID
            // and 0x00 otherwise.
            switch (Hidintface.DeviceAttributes.VendorID)
            {
                case (UInt16)USB_VID.DS3: /// The order when sending HID report
                    buffer[0] = 0xFF;
                    break;
                default:
                    buffer[0] = 0x00;
                    break;
            }

            // Command 0x04 is followed by the four raw argument bytes at positions 2 to 5, with no
            // scaling or clamping.
            buffer[1] = 0x04;
            buffer[2] = button;
            buffer[3] = x;
            buffer[4] = y;
            buffer[5] = z;
            try
            {
                return new Hid.OutFeatureReport().Write(buffer, HidHandle);
            }
            catch (Exception error)
            {
                throw error;
            }
        }
        /// <summary>
        /// Support Key Macro Function
        /// Currenlty, it has test vectors.
        /// </summary>
        internal bool keyMacro()
        {
            byte[] buffer = new byte[256];
            // This buffer always starts with 0xFF, whatever the vendor, and its contents are
            // fixed. It does not use KEYMACRO_COMMAND; the items are laid out by hand.
            buffer[0] = 0xFF;
            buffer[1] = 0x02;           // key macro report
            buffer[2] = 0x00;           // buffer length
            buffer[3] = 0x03;           // play time

            // each item: modifier, duration, keycode[6]
            int item0 = 4;
            // Items are 8 bytes apart, so item0 covers bytes 4-11, item1 bytes 12-19 and item2
            // bytes 20-27.
            int item1 = item0 + 8;
            int item2 = item1 + 8;
            // Offset +2 is the first keycode of an item, so byte 6 gets 0x04. Below, +1 is item1's
            // duration (byte 13), +4 is its third keycode (byte 16), and item2's first keycode is
            // byte 22.
            buffer[item0 + 2] = 0x04;
            buffer[item1 + 1] = 0x05;
            buffer[item1 + 4] = 0x05;
            buffer[item2 + 2] = 0x05;

            try
            {
                // All other bytes of the 256-byte buffer stay zero when it is sent.
                return new Hid.OutFeatureReport().Write(buffer, HidHandle);
            }
            catch (Exception error)
            {
                throw error;
            }
        }
    }
}
