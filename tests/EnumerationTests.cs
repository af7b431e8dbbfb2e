/*
 * Checks what ColumnItemEnumerator yields for row ranges, row filters, jagged rows and complex sub
 * item columns. Each yielded item is flattened to a short string, so a whole enumeration can be
 * compared in one assertion.
 */
namespace VirtualTreeGrid.Tests
{
    using System.Collections.Generic;
    using Microsoft.VisualStudio.VirtualTreeGrid;
    using Xunit;

    public class EnumerationTests
    {
        /// <summary>
        /// Each item as "name:rowInBranch@rowInTree/columnInTree/level", names given by branch.
        /// </summary>
        internal static List<string> Items(ColumnItemEnumerator items, Dictionary<IBranch, string> names)
        {
            List<string> result = new List<string>();
            // Reading the items uses up the enumerator, so it has to be Reset before it is read
            // again.
            while (items.MoveNext())
            {
                EnumeratedItem item = items.Current;
                // For example "r:3@3/0/0#1" is row 3 of branch r at tree row 3, column 0, level 0,
                // with filter index 1. A trailing "x" marks an item that the row filter excluded.
                result.Add(names[item.Branch] + ":" + item.RowInBranch + "@" + item.RowInTree + "/" + item.ColumnInTree + "/" + item.Level
                    + (item.ExcludedByRowFilter ? "x" : "") + (item.RowFilterIndex != 0 ? "#" + item.RowFilterIndex : ""));
            }
            return result;
        }

        [Fact]
        public void RangeListsRowsOfExpandedBranches()
        {
            TestBranch child = new TestBranch(3);
            TestBranch root = new TestBranch(3).Add(1, 0, child);
            ITree tree = new VirtualTree(false);
            tree.Root = root;
            // After expanding root item 1 the rows are r0, r1, c0, c1, c2, r2.
            tree.ToggleExpansion(1, 0);
            Dictionary<IBranch, string> names = new Dictionary<IBranch, string> { { root, "r" }, { child, "c" } };
            // Both ends of the range are included, so rows 1 through 4 give four items; the
            // child's items are at level 1.
            Assert.Equal(new[] { "r:1@1/0/0", "c:0@2/0/1", "c:1@3/0/1", "c:2@4/0/1" }, Items(tree.EnumerateColumnItems(0, null, false, 1, 4), names));
            // The range crosses back out of the child: child row 2 is tree row 4, and root row 2
            // is tree row 5.
            Assert.Equal(new[] { "c:2@4/0/1", "r:2@5/0/0" }, Items(tree.EnumerateColumnItems(0, null, false, 4, 5), names));
        }

        [Fact]
        public void RowFilterPicksOrMarksRows()
        {
            TestBranch root = new TestBranch(6);
            ITree tree = new VirtualTree(false);
            tree.Root = root;
            Dictionary<IBranch, string> names = new Dictionary<IBranch, string> { { root, "r" } };
            int[] filter = { 1, 3, 4 };
            ColumnItemEnumerator items = tree.EnumerateColumnItems(0, null, false, filter, false);
            // RowFilterIndex is the item's position in the filter array, so the item for filter
            // entry 0 carries no "#" suffix.
            Assert.Equal(new[] { "r:1@1/0/0", "r:3@3/0/0#1", "r:4@4/0/0#2" }, Items(items, names));
            items.Reset();
            Assert.Equal(3, Items(items, names).Count);
            // With marking on, row 2, which lies between filter entries 1 and 3, is yielded with
            // "x" and the index of the next entry. Rows 0 and 5, outside the filter's span, are
            // still left out.
            Assert.Equal(new[] { "r:1@1/0/0", "r:2@2/0/0x#1", "r:3@3/0/0#1", "r:4@4/0/0#2" }, Items(tree.EnumerateColumnItems(0, null, false, filter, true), names));
            // A null filter enumerates all six rows.
            Assert.Equal(6, Items(tree.EnumerateColumnItems(0, null, false, null, false), names).Count);
        }

        [Fact]
        public void JaggedRowsAreBlankOrAnchored()
        {
            // Four rows with up to three columns; row 2 has only two, so it has no cell in column
            // 2.
            TestBranch root = new TestBranch(4, BranchFeatures.JaggedColumns, 3);
            root.JaggedCounts = new[] { 3, 3, 2, 3 };
            ITree tree = new VirtualTree(true);
            tree.Root = root;
            Dictionary<IBranch, string> names = new Dictionary<IBranch, string> { { root, "r" } };
            // Without blank anchors, row 2 yields nothing for column 2.
            Assert.Equal(new[] { "r:0@0/2/0", "r:1@1/2/0", "r:3@3/2/0" }, Items(tree.EnumerateColumnItems(2, null, false, 0, 3), names));
            // With blank anchors, row 2 yields its last real cell, column 1, in place of the
            // missing column 2.
            Assert.Equal("r:2@2/1/0", Items(tree.EnumerateColumnItems(2, null, true, 0, 3), names)[2]);
            // Display order 0, 2, 1: native column 2 is left of native column 1.
            ColumnPermutation permutation = new ColumnPermutation(3, new[] { 0, 2, 1 });
            // With this display order the anchor for row 2 is reported at column 0 instead of
            // column 1.
            Assert.Equal("r:2@2/0/0", Items(tree.EnumerateColumnItems(2, permutation, true, 0, 3), names)[2]);
        }

        [Fact]
        public void ComplexSubItemsComeBackWithTheirOwnBranch()
        {
            TestBranch root = TreeModelTests.MultiColumnBranch();
            ITree tree = new VirtualTree(true);
            tree.Root = root;
            Dictionary<IBranch, string> names = new Dictionary<IBranch, string> { { root, "r" }, { root.Children[(0, 1)], "a" }, { root.Children[(2, 1)], "b" } };
            // Complex cell (0,1) yields branch a's three rows at tree rows 0–2. Row 1 is a plain
            // cell at tree row 3, and complex cell (2,1) yields branch b at tree rows 4–5.
            Assert.Equal(new[] { "a:0@0/1/0", "a:1@1/1/0", "a:2@2/1/0", "r:1@3/1/0", "b:0@4/1/0", "b:1@5/1/0" }, Items(tree.EnumerateColumnItems(1, null, false, 0, 5), names));
            // Column 0 skips the sub item rows; a blank filter row yields nothing.
            Assert.Equal(new[] { "r:0@0/0/0", "r:1@3/0/0", "r:2@4/0/0" }, Items(tree.EnumerateColumnItems(0, null, false, 0, 5), names));
            // Filter row 1 falls on a sub item row, which is blank in column 0, so only row 3
            // (root item 1) comes back, with filter index 1.
            Assert.Equal(new[] { "r:1@3/0/0#1" }, Items(tree.EnumerateColumnItems(0, null, false, new[] { 1, 3 }, false), names));
        }
    }
}
