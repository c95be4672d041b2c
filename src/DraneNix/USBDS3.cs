/*
 * Declares an empty class that has no members or behavior.
 */
namespace DraneNix
{
    class USBDS3
    {
    }
}
