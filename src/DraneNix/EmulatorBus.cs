/*
 * Talks to a HID device through feature reports. getInf reads the vendor and product IDs and a
 * status report into DeviceInf, and each sending method fills a 256-byte buffer and sends it with
 * one OutFeatureReport write. Report layouts depend on the vendor ID and on DeviceInf.Version, so
 * DeviceInf must come from getInf before config, setDS3MasterBtaddr or isBTdevice give meaningful
 * results; config calls getInf itself, the others do not. The three handles are set outside this
 * class and released by close, which the finalizer also calls.
 */
using DS3_Tool;
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace DraneNix
{
    class EmulatorBus
    {
        #region 路径与句柄
        /// <summary>
        /// Used for the attribute query and every feature-report write. ReadHandle and WriteHandle
        /// are only passed on to InFeatureReport.Read here. None of the three is assigned in this
        /// class.
        /// </summary>
        internal SafeFileHandle HidHandle;
        internal SafeFileHandle ReadHandle;
        internal SafeFileHandle WriteHandle;
        internal string DevicePathName;
        #endregion
        #region 字段
        /// <summary>
        /// Keeps this text unless getInf finds a BT adapter with Version 4 or higher and a
        /// manufacturer code of 60 or below.
        /// </summary>
        internal string Manufacturer = "Unknow!";
        /// <summary>
        /// Holds DeviceAttributes, filled by getInf. Its VendorID selects the layout in config,
        /// setDS3MasterBtaddr and moveMouse, but not in Vibration, Dissconnect or keyMacro.
        /// </summary>
        internal Hid Hidintface = new Hid();
        /// <summary>
        /// Four slots, matching the four CONTROLLER_INF entries; the elements start as null.
        /// </summary>
        internal EMULATOR[] Emulator = new EMULATOR[4];
        /// <summary>
        /// Struct copy of the device's status. Its arrays stay null until getInf allocates them or
        /// unmarshals them from a report.
        /// </summary>
        internal DEVICE_INF DeviceInf = new DEVICE_INF();
        /// <summary>
        /// Indexed by manufacturer code plus one. Manufacturer is unsigned, so the lookup index is
        /// at least 1 and entry 0 is never selected by getInf.
        /// </summary>
        string[] Manufacturer_Commany_Name = {"Unknow",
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
        #endregion
        #region 方法
        internal class EMULATOR
        {
            internal bool Connected = false;
        }

        /// <summary>
        /// 字节数组到结构。
        /// </summary>
        private static void ByteArrayToStructure(byte[] bytearray, ref DEVICE_INF obj)
        {
            // Marshal.SizeOf gives the packed DEVICE_INF size, 258 bytes: 30 header bytes, 4 × 50
            // controller bytes and 28 reserved. bytearray must hold at least that many bytes or
            // Marshal.Copy throws.
            var length = Marshal.SizeOf(obj);


            // PtrToStructure builds new managed arrays for the ByValArray fields, so obj shares no
            // memory with this buffer and it can be freed right after.
            IntPtr buffer = Marshal.AllocHGlobal(length);


            Marshal.Copy(bytearray, 0, buffer, length);


            obj = (DEVICE_INF)Marshal.PtrToStructure(buffer, obj.GetType());
            Marshal.FreeHGlobal(buffer);
        }

        /// <summary>
        /// 获得信息。
        /// </summary>
        internal void getInf()
        {
            // Refreshes the vendor and product IDs on every call, so the switch below follows the
            // currently open device.
            Hid.HidD_GetAttributes(HidHandle, ref Hidintface.DeviceAttributes);
            bool result = false, myDeviceDetected = false;
            Hid.InFeatureReport reportIn = new Hid.InFeatureReport();
            // 300 bytes leaves room for the 258-byte unmarshal on the 0x8888 path.
            byte[] temp = new byte[300];
            // Reset to six zero bytes on each call. The 0x0268 product and unmatched IDs leave it
            // zero, and the 0x8888 path replaces it with the unmarshalled array.
            DeviceInf.BTaddr = new byte[6];
            switch (Hidintface.DeviceAttributes.VendorID)
            {
                case 0x054C:// 索尼
                    switch (Hidintface.DeviceAttributes.ProductID)
                    {
                        case 0x0168:
                            // Byte 0 is set before the read to the same value that config and
                            // moveMouse put in byte 0 for this vendor.
                            temp[0] = 0xff;
                            reportIn.Read(HidHandle, ReadHandle, WriteHandle, ref myDeviceDetected, ref temp, ref result);
                            // This product is hard-coded as an adapter (DeviceType 1) at Version
                            // 3. Only the address comes from the report, copied from bytes 1 to 6
                            // in order.
                            DeviceInf.DeviceType = 1;
                            DeviceInf.Version = 3;
                            DeviceInf.Revision = 0;
                            DeviceInf.id = 0;
                            DeviceInf.id2 = 0xFF;
                            DeviceInf.BTaddr[0] = temp[1];
                            DeviceInf.BTaddr[1] = temp[2];
                            DeviceInf.BTaddr[2] = temp[3];
                            DeviceInf.BTaddr[3] = temp[4];
                            DeviceInf.BTaddr[4] = temp[5];
                            DeviceInf.BTaddr[5] = temp[6];
                            break;
                        case 0x0268:
                            // This product is hard-coded as a USB device (DeviceType 0) at Version
                            // 3, and no report is read, so the address stays all zero.
                            DeviceInf.DeviceType = 0;
                            DeviceInf.Version = 3;
                            DeviceInf.Revision = 0;
                            DeviceInf.id = 0;
                            DeviceInf.id2 = 0xFF;
                            break;
                    }
                    break;
                case 0x8888:
                    switch (Hidintface.DeviceAttributes.ProductID)
                    {
                        case 0x0008:
                            temp[0] = 0;
                            reportIn.Read(HidHandle, ReadHandle, WriteHandle, ref myDeviceDetected, ref temp, ref result);
                            // Overwrites every DeviceInf field from temp, including Version and
                            // DeviceType, which decide the report layouts chosen later.
                            ByteArrayToStructure(temp, ref DeviceInf);
                            // Codes up to 60 keep Manufacturer + 1 inside the 62-entry table.
                            // For example, code 16 picks entry 17.
                            if (isBTdevice() && DeviceInf.Version >= 4 && DeviceInf.Manufacturer <= 60)
                            { Manufacturer = Manufacturer_Commany_Name[DeviceInf.Manufacturer + 1]; }
                            break;
                    }
                    break;
            }
            // Version defaults to 0, so an unmatched device also takes this branch; both
            // hard-coded products use 3.
            if (DeviceInf.Version < 5)
            {
                // The arrays are allocated only when null, so values from an earlier call or from
                // an unmarshalled report are kept.
                if (DeviceInf.ControllerInf == null) { DeviceInf.ControllerInf = new CONTROLLER_INF[4]; }
                if (DeviceInf.Reserved == null) { DeviceInf.Reserved = new byte[10]; }
                // Older layouts carry no per-controller data, so slot 0 is marked connected. Its
                // Power is taken from Reserved[0], which is report byte 20 on the 0x8888 path and
                // 0 when Reserved was just allocated.
                DeviceInf.ControllerInf[0].Connected = 1;
                DeviceInf.ControllerInf[0].Power = DeviceInf.Reserved[0];
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="EmulatorBus"/> class.
        /// </summary>
        ~EmulatorBus()
        {
            // Releases any still-valid handles when the bus object is collected.
            close();
        }

        /// <summary>
        /// Returns a string representation of the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Decided by DeviceInf.DeviceType, which defaults to 0, so this returns the USB text
            // until getInf has run.
            if (isBTdevice())
            { return "BT Adapter"; }
            else { return ("Sixaxis or DS3 connected via USB"); }
        }

        /// <summary>
        /// 关闭此句柄。
        /// </summary>
        internal void close()
        {
            // Each handle is closed only when set and not invalid, so close works with any subset
            // of the handles opened.
            if ((HidHandle != null) && (!(HidHandle.IsInvalid)))
            {
                HidHandle.Close();
            }
            if ((ReadHandle != null) && (!(ReadHandle.IsInvalid)))
            {
                ReadHandle.Close();
            }

            if ((WriteHandle != null) && (!(WriteHandle.IsInvalid)))
            {
                WriteHandle.Close();
            }

        }

        /// <summary>
        /// 设置配置文件。
        /// </summary>
        /// <param name="config">Joystick配置实例</param>
        /// <param name="index">索引</param>
        /// <returns>成功</returns>
        internal bool config(ref Profile config, byte index)
        {
            // Byte 0 depends on the vendor: 0xFF for 0x054C, and 0 for 0x8888 or any other vendor.
            // moveMouse uses the same rule.
            byte[] temp = new byte[256];
            switch (Hidintface.DeviceAttributes.VendorID)
            {
                case 0x054C:
                    temp[0] = 0xFF;
                    break;
                case 0x8888:
                default:
                    temp[0] = 0;
                    break;
            }
            // getInf must run before the branch below, since it refreshes DeviceInf.Version, which
            // picks the layout.
            getInf();
            if (DeviceInf.Version < 5)
            {
                // Layout below Version 5: byte 1 is 1, bytes 2 to 5 hold the four profile
                // settings, and mapping pairs start at byte 101. The index argument is not sent in
                // this layout.
                temp[1] = 1; temp[2] = config.gamepadMod; temp[3] = config.lvibration; temp[4] = config.rvibration;
                temp[5] = config.mouseSpeed;
                // Each MapCommand takes two bytes, type then value. With the 33 default entries
                // the last pair lands at bytes 165 and 166. More than 77 entries would index past
                // the 256-byte buffer in either layout.
                for (int i = 0; i < config.MM.Length; i++)
                {
                    temp[101 + (i * 2)] = config.MM[i].commandtype;
                    temp[102 + (i * 2)] = config.MM[i].commandValue;
                }
            }
            else
            {
                // From Version 5 on, byte 1 is 5 and byte 2 is the controller index. This shifts
                // the settings and mapping pairs one byte later, so pairs start at byte 102 and
                // the 33 defaults end at byte 167.
                temp[1] = 5; temp[2] = index;
                temp[3] = config.gamepadMod; temp[4] = config.lvibration; temp[5] = config.rvibration;
                temp[6] = config.mouseSpeed;
                for (int i = 0; i < config.MM.Length; i++)
                {
                    temp[102 + (i * 2)] = config.MM[i].commandtype;
                    temp[103 + (i * 2)] = config.MM[i].commandValue;
                }
            }
            try
            {
                // The catch rethrows, so write errors reach the caller unchanged; otherwise the
                // method returns what Write returns.
                return new Hid.OutFeatureReport().Write(temp, HidHandle);
            }
            catch (Exception) { throw; }

        }

        internal bool isBTdevice()
        {
            // Only DeviceType 1 counts as an adapter. 0, any other value, and the default before
            // getInf all return false.
            switch (DeviceInf.DeviceType)
            {
                case 0: return false;
                case 1: return true;
                default: return false;
            }
        }

        /// <summary>
        /// 设置DS3手柄配对的目标地址。
        /// </summary>
        /// <param name="btadrr">6位的蓝牙地址</param>
        /// <returns>成功与否</returns>
        internal bool setDS3MasterBtaddr(ref byte[] btadrr)
        {
            // The address is written in reverse, btadrr[5] first, so btadrr needs at least six
            // bytes. The vendor and Version decide how many bytes come before it.
            byte[] temp = new byte[256];
            switch (Hidintface.DeviceAttributes.VendorID)
            {
                case 0x054C:
                    // Here the 0xF5, 0x03, 0x01, 0 sequence follows byte 0 directly, and the
                    // reversed address fills bytes 5 to 10.
                    temp[0] = 0x01;
                    temp[1] = 0xF5;
                    temp[2] = 0x03;
                    temp[3] = 0x01;
                    temp[4] = 0;
                    temp[5] = btadrr[5];
                    temp[6] = btadrr[4];
                    temp[7] = btadrr[3];
                    temp[8] = btadrr[2];
                    temp[9] = btadrr[1];
                    temp[10] = btadrr[0];
                    break;
                case 0x8888:
                default:
                    // Version comes from the last getInf; this method does not refresh it. At
                    // Version 5 and above, a two-byte prefix precedes the same four-byte sequence,
                    // and the address fills bytes 7 to 12.
                    if (DeviceInf.Version >= 5)
                    {
                        temp[0] = 0x00;
                        temp[1] = 0xFD;
                        temp[2] = 0x08;
                        temp[3] = 0xF5;
                        temp[4] = 0x03;
                        temp[5] = 0x01;
                        temp[6] = 0;
                        temp[7] = btadrr[5];
                        temp[8] = btadrr[4];
                        temp[9] = btadrr[3];
                        temp[10] = btadrr[2];
                        temp[11] = btadrr[1];
                        temp[12] = btadrr[0];
                    }
                    else
                    {
                        // Below Version 5, the prefix is one byte and the address fills bytes 6 to
                        // 11.
                        temp[0] = 0x00;
                        temp[1] = 0xFF;
                        temp[2] = 0xF5;
                        temp[3] = 0x03;
                        temp[4] = 0x01;
                        temp[5] = 0;
                        temp[6] = btadrr[5];
                        temp[7] = btadrr[4];
                        temp[8] = btadrr[3];
                        temp[9] = btadrr[2];
                        temp[10] = btadrr[1];
                        temp[11] = btadrr[0];
                    }

                    break;
            }

            try
            {
                return new Hid.OutFeatureReport().Write(temp, HidHandle);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// 控制手柄震动。
        /// </summary>
        /// <param name="index">索引</param>
        /// <param name="leftMotor">左侧电机</param>
        /// <param name="lLevel">左震动等级</param>
        /// <param name="rightMotor">右侧电机</param>
        /// <param name="rLevel">右震动等级</param>
        /// <returns>成功</returns>
        internal bool Vibration(byte index, byte leftMotor, byte lLevel,
            byte rightMotor, byte rLevel)
        {
            // Unlike config and moveMouse, byte 0 is always 0 whatever the vendor.
            byte[] temp = new byte[256];

            temp[0] = 0;

            // Byte 1 selects the command (0xFE), byte 2 is the controller index, and byte 3 stays
            // 0. Bytes 4 to 7 carry the motor and level pairs in argument order.
            temp[1] = 0xFE;
            temp[2] = index;
            temp[3] = 0;

            temp[4] = leftMotor;
            temp[5] = lLevel;
            temp[6] = rightMotor;
            temp[7] = rLevel;
            try
            {
                return new Hid.OutFeatureReport().Write(temp, HidHandle);
            }
            catch (Exception) { throw; }
        }

        internal bool Dissconnect(byte index)
        {
            // Command byte 6 with the controller index in byte 2; the rest of the 256 bytes stay
            // zero.
            byte[] temp = new byte[256];
            temp[0] = 0;
            temp[1] = 6;
            temp[2] = index;
            try
            {
                return new Hid.OutFeatureReport().Write(temp, HidHandle);
            }
            catch (Exception) { throw; }
        }



        /// <summary>
        /// Moves the mouse.
        /// </summary>
        /// <param name="button">按钮.</param>
        /// <param name="x">The x坐标.</param>
        /// <param name="y">The y坐标.</param>
        /// <param name="z">The z坐标.</param>
        /// <returns>成功</returns>
        internal bool moveMouse(byte button, byte x, byte y, byte z)
        {
            byte[] temp = new byte[256];
            switch (Hidintface.DeviceAttributes.VendorID)
            {
                case 0x054C:
                    temp[0] = 0xFF;
                    break;
                case 0x8888:
                default:
                    temp[0] = 0;
                    break;
            }
            // Command byte 4, followed by button and the x, y, z bytes, each passed through
            // unchanged.
            temp[1] = 4; temp[2] = button; temp[3] = x; temp[4] = y; temp[5] = z;
            try
            {
                return new Hid.OutFeatureReport().Write(temp, HidHandle);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        ///循环按键命令)结构
        /// </summary>
        internal class KEYMACRO_COMMAND
        {
            /// <summary>
            ///项目长度
            /// </summary>
            internal byte itemLength;
            /// <summary>
            ///播放次数
            /// </summary>
            internal byte playTime;
            //以KEYMACRO_ITEM项目[25]的形式出现
            internal KEYMACRO_ITEM[] item = new KEYMACRO_ITEM[25];
        }

        /// <summary>
        ///键盘宏的项目结构
        /// </summary>
        internal class KEYMACRO_ITEM
        {
            /// <summary>
            ///修改键
            /// </summary>
            internal byte modifier_keys;
            /// <summary>
            ///音频延迟
            /// </summary>
            internal byte duration;
            /// <summary>
            /// Six key-code slots, allocated zeroed with each item.
            /// </summary>
            internal byte[] keyCode = new byte[6];
        }

        /// <summary>
        /// 键组合
        /// </summary>
        internal bool keyMacro()
        {
            // Sends a fixed report that takes no input: byte 0 is 0xFF for every vendor and byte 1
            // is 2. The KEYMACRO classes above do not shape its contents.
            byte[] temp = new byte[256];
            temp[0] = 0xff;
            temp[1] = 2;
            // These zero assignments restate what new byte[256] already holds. The only nonzero
            // bytes are 0, 1, 3, 6, 13, 16 and 22, and every byte after 41 stays zero.
            temp[2] = 0;
            temp[3] = 3;
            temp[4] = 0;
            temp[5] = 0;
            temp[6] = 4;
            temp[7] = 0;
            temp[8] = 0;
            temp[9] = 0;
            temp[10] = 0;
            temp[11] = 0;
            temp[12] = 0;
            temp[13] = 0x05;
            temp[14] = 0;
            temp[15] = 0;
            temp[16] = 0x05;
            temp[17] = 0;
            temp[18] = 0;
            temp[19] = 0;
            temp[20] = 0;
            temp[21] = 0;
            temp[22] = 0x05;
            temp[23] = 0;
            temp[24] = 0;
            temp[25] = 0;
            temp[26] = 0;
            temp[27] = 0;
            temp[28] = 0;
            temp[29] = 0;
            temp[30] = 0;
            temp[31] = 0;
            temp[32] = 0;
            temp[33] = 0;
            temp[34] = 0;
            temp[35] = 0;
            temp[36] = 0;
            temp[37] = 0;
            temp[38] = 0;
            temp[39] = 0;
            temp[40] = 0;
            temp[41] = 0;
            try
            {
                return new Hid.OutFeatureReport().Write(temp, HidHandle);
            }
            catch (Exception) { throw; }
        }

        #region 数据结构

        /// <summary>
        /// Pack = 1 places the fields back to back: id 0, id2 1, Version 2, Revision 3–4,
        /// DeviceType 5, BTaddr 6–11, HCIvision 12, HCIRevision 13–14, LMPVersion 15, Manufacturer
        /// 16–17, LMPSubVersion 18–19, Reserved 20–29, ControllerInf 30–229, Reserved1 230–257. The
        /// two-byte fields are read in host byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DEVICE_INF
        {
            internal byte id;
            internal byte id2;
            internal byte Version;
            internal UInt16 Revision;
            /// <summary>
            ///设备类型(0:USB设备、1:BT Adapter)
            /// </summary>
            internal byte DeviceType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            internal byte[] BTaddr;
            internal byte HCIvision;
            internal UInt16 HCIRevision;
            internal byte LMPVersion;
            internal UInt16 Manufacturer;
            internal UInt16 LMPSubVersion;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            internal byte[] Reserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            internal CONTROLLER_INF[] ControllerInf;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
            internal byte[] Reserved1;
        }

        /// <summary>
        /// Packed to 50 bytes per controller, with Power at offset 2 of each entry. The four
        /// entries fill bytes 30 to 229 of DEVICE_INF.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct CONTROLLER_INF
        {
            internal byte Connected;
            internal byte Type;
            internal byte Power;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            internal byte[] BDAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
            internal byte[] Reserved;
        }
        #endregion
        #endregion
    }
}
