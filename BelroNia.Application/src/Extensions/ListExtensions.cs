/*
 * Splits a sequence into consecutive lists of at most size items.
 */
namespace BelroNia.Application.Extensions;

public static class ListExtensions
{
    public static IEnumerable<List<T>> Batch<T>(this IEnumerable<T> source, int size)
    {
        // Index / size groups neighbouring items, so 5 items with size 2 give lists of 2, 2 and 1;
        // size must not be zero.
        return source
            .Select((x, i) => new { Index = i, Value = x })
            .GroupBy(x => x.Index / size)
            .Select(g => g.Select(x => x.Value).ToList());
    }
}
