/*
 * Builds a two-level sample tree from fixed string lists, prints the row count before and after
 * expanding the first top-level item, then prints every row indented by its depth. ListBranch
 * supplies items and their child lists to VirtualTree, which asks for a child list only through
 * GetObject with the PrimaryBranch style.
 */
namespace Example
{
    using System;
    using Microsoft.VisualStudio.VirtualTreeGrid;

    /// <summary>
    /// A fixed list of items; an item may have a list of its own below it.
    /// </summary>
    internal class ListBranch : IBranch
    {
        private readonly string[] myItems;
        private readonly ListBranch[] myChildren;

        public ListBranch(string[] items, ListBranch[] children)
        {
            this.myItems = items;
            // With no child lists given, every slot is null, so IsExpandable is false for every
            // item and GetObject returns null for every row.
            this.myChildren = children ?? new ListBranch[items.Length];
        }

        public BranchFeatures Features { get { return BranchFeatures.Expansions; } }
        public int VisibleItemCount { get { return this.myItems.Length; } }
        public int UpdateCounter { get { return 0; } }
        /// <summary>
        /// The accessors drop every handler, so this branch never asks the tree for a change.
        /// </summary>
        public event BranchModificationEventHandler OnBranchModification { add { } remove { } }

        public string GetText(int row)
        {
            return this.myItems[row];
        }

        public object GetObject(int row, int column, ObjectStyle style, ref int options)
        {
            // Other styles, such as tracking objects, get null.
            return style == ObjectStyle.PrimaryBranch ? this.myChildren[row] : null;
        }

        public bool IsExpandable(int row, int column)
        {
            return this.myChildren[row] != null;
        }

        public int LocateTrackingObject(object trackingObject)
        {
            // -1 means the branch never holds a tracking object it handed out.
            return -1;
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            ListBranch fruit = new ListBranch(new[] { "apple", "pear", "plum" }, null);
            // Only "fruit" (row 0) has a child list; "vegetables" has none.
            ListBranch root = new ListBranch(new[] { "fruit", "vegetables" }, new[] { fruit, null });
            ITree tree = new VirtualTree(false);
            tree.Root = root;
            Console.WriteLine("rows before: " + tree.VisibleItemCount);
            // Toggling row 0 in column 0 expands "fruit", so its three items become rows below it.
            tree.ToggleExpansion(0, 0);
            Console.WriteLine("rows after expanding row 0: " + tree.VisibleItemCount);
            // The range runs from row 0 to the last row, both ends included.
            ColumnItemEnumerator items = tree.EnumerateColumnItems(0, null, false, 0, tree.VisibleItemCount - 1);
            while (items.MoveNext())
            {
                EnumeratedItem item = items.Current;
                // Each item is indented two spaces per level, and its text is read back from its
                // own branch by its row in that branch.
                Console.WriteLine(new string(' ', 2 * item.Level) + ((ListBranch)item.Branch).GetText(item.RowInBranch));
            }
        }
    }
}
