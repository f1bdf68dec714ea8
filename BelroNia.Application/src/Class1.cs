/*
 * Declares an empty class with no members and no behavior.
 */
namespace BelroNia.Application
{
    public class Class1
    {
    }
}
