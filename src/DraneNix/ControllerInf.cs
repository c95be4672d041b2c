/*
 * Binds one controller slot to an EmulatorBus; each call forwards IndexInBus, and config sends
 * OptionConfig as the profile.
 */
using DS3_Tool;

namespace DraneNix
{
    /// <summary>
    /// 控制器信息。
    /// </summary>
    class ControllerInf
    {
        internal EmulatorBus EBus;
        internal byte IndexInBus;
        /// <summary>
        /// Reads the cached Power byte, so getInf must already have filled DeviceInf.ControllerInf.
        /// </summary>
        internal byte BatteryLevel()
        {
            return EBus.DeviceInf.ControllerInf[IndexInBus].Power;
        }
        internal bool config()
        {
            return EBus.config(ref OptionConfig, IndexInBus);
        }
        internal bool Vibration(byte leftMotor, byte lLevel, byte rightMotor, byte rLevel)
        {
            return EBus.Vibration(IndexInBus, leftMotor, lLevel, rightMotor, rLevel);
        }
        internal bool Disconnect()
        {
            return EBus.Dissconnect(IndexInBus);
        }
        internal Profile OptionConfig = new Profile();
    }
}
