/*
 * Builds a two-level class tree in a ClassManager and runs TrashViewQueryBuilder on the leaf
 * class. The root (id 1) carries NAME and the recycle-date column, and the leaf (id 5) sits under
 * it. The tests check that the query XML makes the superclass primary, and check the order and
 * class ids of the view columns. They also check the fallback to default display order when no
 * column has an index order, and that a class without a superclass throws.
 */
using PririDex.Common.Enum;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;

namespace PririDex.SharedComponents.Tests;

// The recycle-bin view of a class (MainWindow opens it from the trash-bin window): its query and columns.
public class TrashViewQueryTests
{
    /// <summary>
    /// By default a column has no index order and no default display order, and each test sets one
    /// or the other.
    /// </summary>
    static ClassColumn Column(string name, int indexOrder = -1, int defaultOrder = (int)DisplayOrder.NotSet) =>
        new() { Name = name, DisplayName = name, IndexOrder = indexOrder, DefaultDisplayOrder = defaultOrder, Type = (int)SSColumnType.Character };

    static (ClassManager Manager, Class Leaf) Classes(params ClassColumn[] leafColumns)
    {
        // The recycle-date column has index order 1 here, yet the first test expects it last. This
        // shows it is not sorted in by its index but appended.
        var root = new Class { Id = 1, Name = "Dokument", Columns = { Column("NAME", 2), Column(TrashViewQueryBuilder.RecycleDateColumnName, 1) } };
        var leaf = new Class { Id = 5, Name = "Zeichnung", SuperClassId = 1 };
        leaf.Columns.AddRange(leafColumns);
        return (new ClassManager { AllClasses = { root, leaf } }, leaf);
    }

    [Fact]
    public void Superclass_is_primary_and_deletion_date_comes_last_once()
    {
        // Leaf NUMMER (1) and NAME (3) sort by index order. NAME appears only once, taken from
        // class 5, although the root also has NAME.
        var (manager, leaf) = Classes(Column("NUMMER", 1), Column("NAME", 3));
        var definition = new TrashViewQueryBuilder(manager).Build(leaf);

        Assert.Contains("<CLASS ISPRIMARY=\"TRUE\" CLASS_ID=\"1\" /><CLASS ISPRIMARY=\"FALSE\" CLASS_ID=\"5\" />", definition.QueryXml);
        Assert.Equal(new[] { "NUMMER", "NAME", TrashViewQueryBuilder.RecycleDateColumnName }, definition.ViewSettings.Select(c => c.ColName));
        Assert.Equal(new[] { 5, 5, 1 }, definition.ViewSettings.Select(c => c.ClassId));
        Assert.Equal(TrashViewQueryBuilder.RecycleDateDisplayName, definition.ViewSettings[^1].Display);
    }

    [Fact]
    public void Without_index_order_the_first_three_default_columns_are_shown()
    {
        var (manager, leaf) = Classes();
        // Clearing the root's index orders as well leaves no column with one, so the builder falls
        // back to default display order.
        foreach (var column in manager.GetClass(1).Columns) column.IndexOrder = -1;
        // Added out of order as D 4, A 1, C 3, B 2. The expected A, B, C shows sorting by default
        // order, a cut to three, then the recycle date.
        leaf.Columns.AddRange(new[] { Column("D", defaultOrder: 4), Column("A", defaultOrder: 1), Column("C", defaultOrder: 3), Column("B", defaultOrder: 2) });

        var definition = new TrashViewQueryBuilder(manager).Build(leaf);

        Assert.Equal(new[] { "A", "B", "C", TrashViewQueryBuilder.RecycleDateColumnName }, definition.ViewSettings.Select(c => c.ColName));
    }

    [Fact]
    public void Root_class_without_superclass_has_no_trash_view()
    {
        var (manager, _) = Classes();
        // Class 1 has no SuperClassId, so building its trash view throws.
        Assert.Throws<InvalidOperationException>(() => new TrashViewQueryBuilder(manager).Build(manager.GetClass(1)));
    }
}
