/*
 * Adds each item of a sequence to a HashSet; items already in the set leave it unchanged.
 */
namespace BelroNia.Application.Extensions;

public static class HashSetExtensions
{
    public static void AddRange<T>(this HashSet<T> hashSet, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            hashSet.Add(item);
        }
    }
}
