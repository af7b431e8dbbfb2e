/*
 * Tests that removing a branch from a VirtualTree drops the rows it showed and reports the change.
 * The cases are an expanded multi-column branch, one branch placed under two rows of the root, and
 * the root itself. Each test attaches TestBranch instances through ITree, records the events from
 * the tree and its single-column view, and checks the visible row count.
 */
namespace VirtualTreeGrid.Tests
{
    using System.Collections.Generic;
    using Microsoft.VisualStudio.VirtualTreeGrid;
    using Xunit;

    public class RemoveBranchTests
    {
        [Fact]
        public void RemovingAnExpandedBranchDropsItsRows()
        {
            TestBranch child = TreeModelTests.MultiColumnBranch();
            TestBranch root = new TestBranch(3).Add(1, 0, child);
            VirtualTree multi = new VirtualTree(true);
            ITree tree = multi;
            tree.Root = root;
            tree.ToggleExpansion(1, 0);
            // The root's 3 rows, plus the child's 3 items, plus its 3 sub item rows (2 below item
            // 0 and 1 below item 2), gives 9.
            Assert.Equal(9, tree.VisibleItemCount);
            List<string> events = new List<string>();
            tree.ItemCountChanged += (sender, e) => events.Add("count " + e.AnchorRow + "," + e.Column + " " + e.Change);
            multi.SingleColumnTree.ItemCountChanged += (sender, e) => events.Add("single " + e.AnchorRow + " " + e.Change);

            tree.RemoveBranch(child);
            // The multi-column tree loses all 6 rows under anchor row 1, while the single-column
            // view counts only the child's 3 items and so reports -3.
            Assert.Equal(new[] { "count 1,0 -6", "single 1 -3" }, events);
            Assert.Equal(3, tree.VisibleItemCount);
            Assert.Equal(3, multi.SingleColumnTree.VisibleItemCount);
            Dictionary<IBranch, string> names = new Dictionary<IBranch, string> { { root, "r" } };
            Assert.Equal(new[] { "r:0@0/0/0", "r:1@1/0/0", "r:2@2/0/0" }, EnumerationTests.Items(tree.EnumerateColumnItems(0, null, false, 0, 2), names));

            // A fresh 4-item branch at the same cell, toggled, shows row 1 is closed and
            // expandable again: 3 + 4 = 7.
            root.Add(1, 0, new TestBranch(4));
            tree.ToggleExpansion(1, 0);
            Assert.Equal(7, tree.VisibleItemCount);
        }

        [Fact]
        public void BranchInTwoPlacesRemovesItself()
        {
            TestBranch child = new TestBranch(2);
            TestBranch root = new TestBranch(3).Add(0, 0, child).Add(2, 0, child);
            VirtualTree multi = new VirtualTree(false);
            ITree tree = multi;
            tree.Root = root;
            tree.ToggleExpansion(0, 0);
            // Row 4 is root item 2 (rows 0, two child rows, 1, 2); toggling it twice expands and
            // then collapses it, leaving 5 rows.
            tree.ToggleExpansion(4, 0);
            tree.ToggleExpansion(4, 0);
            Assert.Equal(5, tree.VisibleItemCount);
            List<string> events = new List<string>();
            tree.ItemCountChanged += (sender, e) => events.Add("count " + e.AnchorRow + " " + e.Change);
            tree.OnDisplayDataChanged += (sender, e) => events.Add("data " + e.StartRow + " " + e.Count);
            multi.SingleColumnTree.OnDisplayDataChanged += (sender, e) => events.Add("single data " + e.StartRow + " " + e.Count);

            child.Raise(BranchModificationAction.RemoveBranch, false);
            // Only the open place at row 0 loses its 2 rows; the closed place at root item 2, now
            // row 2, gets a repaint of its one row in both views.
            Assert.Equal(new[] { "count 0 -2", "data 2 1", "single data 2 1" }, events);
            Assert.Equal(3, tree.VisibleItemCount);
        }

        [Fact]
        public void RemovingTheRootEmptiesTheTree()
        {
            TestBranch root = new TestBranch(3);
            ITree tree = new VirtualTree(false);
            tree.Root = root;
            int events = 0;
            tree.ItemCountChanged += (sender, e) => events++;
            tree.OnDisplayDataChanged += (sender, e) => events++;
            tree.RemoveBranch(root);
            Assert.Null(tree.Root);
            Assert.Equal(0, tree.VisibleItemCount);
            // Removing the root clears it without raising any count or data event.
            Assert.Equal(0, events);

            // Without a Removable branch nothing is tracked, and nothing is removed.
            tree = new VirtualTree(false);
            tree.Root = new TestBranch(3, BranchFeatures.Expansions);
            tree.RemoveBranch(tree.Root);
            Assert.Equal(3, tree.VisibleItemCount);
        }
    }
}
