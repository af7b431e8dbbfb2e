namespace VirtualTreeGrid.Tests
{
    using System.Collections.Generic;
    using Microsoft.VisualStudio.VirtualTreeGrid;
    using Xunit;

    public class TreeModelTests
    {
        [Fact]
        public void RootSetsTheRowCount()
        {
            ITree tree = new VirtualTree(false);
            Assert.Equal(0, tree.VisibleItemCount);
            TestBranch root = new TestBranch(4);
            tree.Root = root;
            Assert.Same(root, tree.Root);
            Assert.Equal(4, tree.VisibleItemCount);
            tree.Root = null;
            Assert.Equal(0, tree.VisibleItemCount);
        }

        [Fact]
        public void ToggleExpandsCollapsesAndExpandsAgain()
        {
            TestBranch child = new TestBranch(3);
            TestBranch root = new TestBranch(2).Add(1, 0, child);
            ITree tree = new VirtualTree(false);
            tree.Root = root;
            List<ItemCountChangedEventArgs> changes = new List<ItemCountChangedEventArgs>();
            tree.ItemCountChanged += (sender, e) => changes.Add(e);

            tree.ToggleExpansion(1, 0);
            Assert.Equal(5, tree.VisibleItemCount);
            tree.ToggleExpansion(1, 0);
            Assert.Equal(2, tree.VisibleItemCount);
            tree.ToggleExpansion(1, 0);
            Assert.Equal(5, tree.VisibleItemCount);
            tree.ToggleExpansion(0, 0);
            Assert.Equal(5, tree.VisibleItemCount);

            Assert.Equal(new[] { 3, -3, 3 }, changes.ConvertAll(e => e.Change));
            Assert.All(changes, e =>
            {
                Assert.Same(tree, e.Tree);
                Assert.Equal(1, e.AnchorRow);
                Assert.Equal(0, e.Column);
                Assert.Equal(1, e.ParentRow);
                Assert.True(e.ExpansionToggled);
            });
        }

        /// <summary>
        /// Three columns: column 1 complex, column 2 plain. Rows 0 and 2 have complex sub items of
        /// 3 and 2 items; row 1 has a branch of 2 items in column 2.
        /// </summary>
        internal static TestBranch MultiColumnBranch()
        {
            TestBranch branch = new TestBranch(3, BranchFeatures.Expansions | BranchFeatures.ComplexColumns | BranchFeatures.Removable, 3);
            branch.Styles = new[] { SubItemCellStyles.Simple, SubItemCellStyles.Complex, SubItemCellStyles.Simple };
            return branch.Add(0, 1, new TestBranch(3)).Add(2, 1, new TestBranch(2)).Add(1, 2, new TestBranch(2));
        }

        [Fact]
        public void ComplexColumnsAddSubItemRows()
        {
            TestBranch root = MultiColumnBranch();
            root.Add(1, 0, MultiColumnBranch());
            ITree tree = new VirtualTree(true);
            tree.Root = root;
            // 3 items, 2 rows below row 0 and 1 below row 2.
            Assert.Equal(6, tree.VisibleItemCount);

            // Row 3 (item 1) expands into 3 items with 3 sub item rows.
            tree.ToggleExpansion(3, 0);
            Assert.Equal(12, tree.VisibleItemCount);

            // Its cell in column 2 shows 2 items below the row, above the expansion.
            int change = 0;
            tree.ItemCountChanged += (sender, e) => change = e.Change;
            tree.ToggleExpansion(3, 2);
            Assert.Equal(2, change);
            Assert.Equal(14, tree.VisibleItemCount);
            // The expansion's item 1 is now at row 9.
            tree.ToggleExpansion(9, 2);
            Assert.Equal(16, tree.VisibleItemCount);
            tree.ToggleExpansion(3, 2);
            Assert.Equal(-2, change);
            Assert.Equal(14, tree.VisibleItemCount);

            // A branch that fails on its second complex cell: the error reaches the caller and the
            // row stays closed. Toggled again, it opens with its 3 items and the 2 sub item rows
            // made before the failure.
            TestBranch failing = MultiColumnBranch();
            int calls = 0;
            failing.Expanding = () => { if (++calls == 2) throw new System.InvalidOperationException(); };
            root.Add(0, 0, failing);
            Assert.Throws<System.InvalidOperationException>(() => tree.ToggleExpansion(0, 0));
            Assert.Equal(14, tree.VisibleItemCount);
            tree.ToggleExpansion(0, 0);
            Assert.Equal(19, tree.VisibleItemCount);
            tree.ToggleExpansion(0, 0);
            Assert.Equal(14, tree.VisibleItemCount);

            // The same failure while a root is set.
            calls = 0;
            Assert.Throws<System.InvalidOperationException>(() => tree.Root = failing);
            Assert.Equal(5, tree.VisibleItemCount);
        }
    }
}
