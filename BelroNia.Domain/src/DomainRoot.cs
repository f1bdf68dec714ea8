/*
 * Declares an empty public class in the domain's root namespace, with no members.
 */
namespace BelroNia.Domain
{
    public class DomainRoot
    {

    }
}
