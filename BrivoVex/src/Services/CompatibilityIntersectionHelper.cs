/*
 * Intersects the integer id sets that a resolver returns for each item of a sequence, so the
 * result holds only ids common to every item it considered.
 */
namespace BrivoVex.Services;

internal static class CompatibilityIntersectionHelper
{
    public static List<int> IntersectIds<T>(
        IEnumerable<T>? source,
        Func<T, IEnumerable<int>?> resolveIds,
        bool skipNullResults = false)
    {
        if (source is null)
        {
            return [];
        }

        // Stays null until the first counted item, so that item's set seeds the result instead of
        // being intersected with an empty set; if every item is skipped, the method returns an
        // empty list.
        HashSet<int>? intersection = null;

        foreach (T item in source)
        {
            IEnumerable<int>? resolvedIds = resolveIds(item);
            if (resolvedIds is null)
            {
                if (skipNullResults)
                {
                    continue;
                }

                // Without skipping, one unresolvable item makes the whole answer empty.
                return [];
            }

            // Zero ids are dropped: {1,2,3} followed by {0,2,3} leaves {2,3}.
            HashSet<int> currentIds = resolvedIds.Where(id => id != 0).ToHashSet();

            if (intersection is null)
            {
                intersection = currentIds;
            }
            else
            {
                intersection.IntersectWith(currentIds);
            }

            if (intersection.Count == 0)
            {
                break;
            }
        }

        return intersection?.ToList() ?? [];
    }
}
