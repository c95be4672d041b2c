/*
 * Declares an empty class with no members or behavior.
 */
namespace DraneNix
{
    class BTAdapter
    {
    }
}
