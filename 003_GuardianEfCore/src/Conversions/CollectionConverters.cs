/*
 * Stores string and integer lists in one ';'-joined text column, and supplies comparers so change
 * tracking compares and hashes list contents in order rather than by reference.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Guardian.EfCore.Conversions;

/// <summary>
/// Inline EF Core value converters and value comparers for collection-typed properties.
///
/// The "List" converters round-trip lists through a ';' delimited TEXT column.
///
///   modelBuilder.Entity&lt;Foo&gt;()
///     .Property(x => x.SortingOrder)
///     .HasConversion(CollectionConverters.IntList, CollectionConverters.IntListComparer);
///
///   modelBuilder.Entity&lt;Foo&gt;()
///     .Property(x => x.Columns)
///     .HasConversion(CollectionConverters.StringList, CollectionConverters.StringListComparer);
/// </summary>
public static class CollectionConverters
{
    /// <summary>
    /// Empty entries are kept on reading, so "a;;b" reads back as three items and an empty column
    /// as one empty string; a stored string containing ';' comes back split.
    /// </summary>
    public static readonly ValueConverter<IList<string>, string> StringList =
        new(values => string.Join(";", values),
            text => text.Split(new[] { ';' }).ToList());

    /// <summary>
    /// The snapshot copies into a new List, so in-place edits to the entity's list register as
    /// changes.
    /// </summary>
    public static readonly ValueComparer<IList<string>> StringListComparer =
        new(
            (a, b) => (a == null && b == null) || (a != null && b != null && a.SequenceEqual(b)),
            list => list == null ? 0 : list.Aggregate(0, (h, s) => HashCode.Combine(h, s == null ? 0 : s.GetHashCode())),
            list => list == null ? null! : list.ToList());

    /// <summary>
    /// Empty entries are dropped, so an empty column reads back as an empty list and "1;2" as [1,
    /// 2]; int.Parse throws on any non-numeric piece.
    /// </summary>
    public static readonly ValueConverter<IList<int>, string> IntList =
        new(values => string.Join(";", values),
            text => text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(int.Parse)
                         .ToList());

    public static readonly ValueComparer<IList<int>> IntListComparer =
        new(
            (a, b) => (a == null && b == null) || (a != null && b != null && a.SequenceEqual(b)),
            list => list == null ? 0 : list.Aggregate(0, (h, i) => HashCode.Combine(h, i)),
            list => list == null ? null! : list.ToList());
}
