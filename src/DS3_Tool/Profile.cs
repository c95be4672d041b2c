/*
 * Holds one controller profile: four single-byte settings and the MM table of mapping commands,
 * which EmulatorBus.config copies into a feature report. Each MapCommand pairs a kind from the
 * MAPSETTING constants with a value that is either a button number or one of the axis constants.
 * config sends only those two bytes per entry, in table order, so an entry's position in MM fixes
 * where it lands in the report.
 */
namespace DS3_Tool
{
    class Profile
    {
        /// <summary>
        /// Kinds stored in MapCommand.commandtype; config copies the chosen byte into the report as
        /// is.
        /// </summary>
        public const byte MAPSETTING_NONE = 0;
        public const byte MAPSETTING_JOYSTICKAXIS = 1;
        public const byte MAPSETTING_JOYBUTTON = 2;
        public const byte MAPSETTING_MOUSEAXIS = 3;
        public const byte MAPSETTING_KEYBUTTON = 4;
        public const byte MAPSETTING_MOUSEBUTTON = 5;
        public const byte MAPSETTING_MACRO = 6;

        /// <summary>
        /// Axis constants come in two banks: an UP code n from 1 to 8 and its DOWN partner n + 16.
        /// So X is 1 and 17, and Dial is 8 and 24; 0 means no axis.
        /// </summary>
        public const byte JOYSTICKAXIS_NONE = 0;
        public const byte JOYSTICKAXIS_UP_X = 1;
        public const byte JOYSTICKAXIS_UP_Y = 2;
        public const byte JOYSTICKAXIS_UP_Z = 3;
        public const byte JOYSTICKAXIS_UP_Rx = 4;
        public const byte JOYSTICKAXIS_UP_Ry = 5;
        public const byte JOYSTICKAXIS_UP_Rz = 6;
        public const byte JOYSTICKAXIS_UP_SLIDER = 7;
        public const byte JOYSTICKAXIS_UP_Dial = 8;
        public const byte JOYSTICKAXIS_DOWN_X = 17;
        public const byte JOYSTICKAXIS_DOWN_Y = 18;
        public const byte JOYSTICKAXIS_DOWN_Z = 19;
        public const byte JOYSTICKAXIS_DOWN_Rx = 20;
        public const byte JOYSTICKAXIS_DOWN_Ry = 21;
        public const byte JOYSTICKAXIS_DOWN_Rz = 22;
        public const byte JOYSTICKAXIS_DOWN_SLIDER = 23;
        public const byte JOYSTICKAXIS_DOWN_Dial = 24;

        /// <summary>
        /// Mouse axes follow the same two banks: UP codes 1 to 3 and DOWN codes 17 to 19.
        /// </summary>
        public const byte MOUSEAXIS_UP_NONE = 0;
        public const byte MOUSEAXIS_UP_X = 1;
        public const byte MOUSEAXIS_UP_Y = 2;
        public const byte MOUSEAXIS_UP_Z = 3;
        public const byte MOUSEAXIS_DOWN_X = 17;
        public const byte MOUSEAXIS_DOWN_Y = 18;
        public const byte MOUSEAXIS_DOWN_Z = 19;
        ///<summary>
        ///描述
        /// </summary>
       internal string description="";
        /// <summary>
        /// config sends these four settings as consecutive single bytes, after the command byte
        /// below Version 5 or after the controller index from Version 5 on.
        /// </summary>
        internal byte gamepadMod = 1;
        internal byte lvibration = 100;
        internal byte rvibration = 100;
        internal byte mouseSpeed = 1;
        /// <summary>
        /// One mapping entry. The constructor zeroes the two macro fields, and config sends only
        /// commandtype and commandValue, so description and the macro fields never reach the device
        /// through it.
        /// </summary>
        internal struct MapCommand
        {

            internal byte commandtype;
            internal byte commandValue;
            internal string description;
            internal byte macro_end;
            internal byte macro_cycletimes;
            internal MapCommand(byte Commandtype, byte CommandValue, string Description)
            {
                commandtype = Commandtype;
                commandValue = CommandValue;
                description = Description;
                macro_end = 0;
                macro_cycletimes = 0;
            }
        }
        /// <summary>
        /// Default table of 33 entries: thirteen button values 0 to 12, four buttons 20 to 23, four
        /// stick-axis directions, three more axis entries, then nine identical JOYSTICKAXIS_DOWN_Z
        /// entries. The initializer builds a new array per Profile, so editing one profile's MM
        /// leaves other profiles unchanged.
        /// </summary>
        internal MapCommand[] MM = new MapCommand[] {
               new MapCommand(MAPSETTING_JOYBUTTON,0,""),//12方向
                new MapCommand(MAPSETTING_JOYBUTTON,1,""),
                new MapCommand(MAPSETTING_JOYBUTTON,2,""),
                new MapCommand(MAPSETTING_JOYBUTTON,3,""),
                new MapCommand(MAPSETTING_JOYBUTTON,4,""),
                new MapCommand(MAPSETTING_JOYBUTTON,5,""),
                new MapCommand(MAPSETTING_JOYBUTTON,6,""),
                new MapCommand(MAPSETTING_JOYBUTTON,7,""),
                new MapCommand(MAPSETTING_JOYBUTTON,8,""),
                new MapCommand(MAPSETTING_JOYBUTTON,9,""),
                new MapCommand(MAPSETTING_JOYBUTTON,10,""),
                new MapCommand(MAPSETTING_JOYBUTTON,11,""),
                new MapCommand(MAPSETTING_JOYBUTTON,12,""),

                new MapCommand(MAPSETTING_JOYBUTTON,20,""),//4键
                new MapCommand(MAPSETTING_JOYBUTTON,21,""),
                new MapCommand(MAPSETTING_JOYBUTTON,22,""),
                new MapCommand(MAPSETTING_JOYBUTTON,23,""),

                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Y,""),//左摇杆4
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_UP_X,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_UP_Y,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_X,""),

                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Rz,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_UP_Z,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_UP_Rz,""),

                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Z,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Z,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Z,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Z,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Z,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Z,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Z,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Z,""),
                  new MapCommand(MAPSETTING_JOYSTICKAXIS,JOYSTICKAXIS_DOWN_Z,""),

            };
        /// <summary>
        /// Empty; all state comes from the field initializers above.
        /// </summary>
        internal Profile()
        {

        }
        /// <summary>
        /// Gets or sets the gamepad mod.
        /// </summary>
        /// <value>The gamepad mod.</value>
        internal byte GamepadMod
        {
            get { return gamepadMod; }
            set { gamepadMod = value; }
        }
    }
}
