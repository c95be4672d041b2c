/*
 * Holds one byte per controller input: four stick axes, four face buttons, four shoulder buttons
 * and four d-pad directions.
 */
using System.Windows.Forms;


namespace DraneNix
{
    struct DEADZONE
    {
        /// <summary>
        /// Each field is a byte, so every stored value lies between 0 and 255.
        /// </summary>
        internal byte LStick_X;
        internal byte LStick_Y;
        internal byte RStick_X;
        internal byte RStick_Y;
        internal byte Triangle;
        internal byte Circle;
        internal byte Cross;
        internal byte Square;
        internal byte L2;
        internal byte R2;
        internal byte L1;
        internal byte R1;
        internal byte DpadUp;
        internal byte DpadRight;
        internal byte DpadDown;
        internal byte DpadLeft;
    }
}
