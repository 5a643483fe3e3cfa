/*
 * Declares an empty public class with no members or behaviour.
 */
namespace GarteBex.Windows
{
    public class Class1
    {
    }
}
