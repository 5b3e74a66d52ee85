/*
 * Orders tree items by the display name of the class that each item's ClassId resolves to through
 * the class manager, using ordinal comparison, so case and culture do not affect the order.
 */
namespace PririDex.SharedComponents.Tree
{
    public class ClassTreeComparer : IComparer<ClassTree.TreeItem>
    {
        private readonly Common.Objects.Seltavan.ClassManager classManager;

        public ClassTreeComparer(Common.Objects.Seltavan.ClassManager cm)
        {
            classManager = cm;
        }

        public int Compare(ClassTree.TreeItem x, ClassTree.TreeItem y)
        {
            // A null item or an unresolved class compares as equal (0) to anything.
            if (x is null || y is null)
                return 0;

            Common.Objects.Seltavan.Class xc = classManager.GetClass(x.ClassId);
            Common.Objects.Seltavan.Class yc = classManager.GetClass(y.ClassId);

            if (xc is null || yc is null)
                return 0;

            return string.Compare(xc.DisplayName, yc.DisplayName, StringComparison.Ordinal);
        }
    }
}
