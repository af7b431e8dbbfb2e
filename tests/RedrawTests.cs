/*
 * Checks the counted Redraw, DelayRedraw and visibility behaviour of VirtualTree and its single
 * column view, by recording every RedrawOn value sent to OnSetRedraw.
 */
namespace VirtualTreeGrid.Tests
{
    using System.Collections.Generic;
    using Microsoft.VisualStudio.VirtualTreeGrid;
    using Xunit;

    public class RedrawTests
    {
        private static List<bool> Listen(ITree tree)
        {
            List<bool> events = new List<bool>();
            tree.OnSetRedraw += (sender, e) => events.Add(e.RedrawOn);
            return events;
        }

        [Fact]
        public void RedrawNests()
        {
            ITree tree = new VirtualTree(false);
            List<bool> events = Listen(tree);
            tree.Redraw = false;
            // Redraw is counted: two offs need two ons, and the event fires only when the state
            // actually turns off or on.
            tree.Redraw = false;
            tree.Redraw = true;
            Assert.False(tree.Redraw);
            Assert.Equal(new[] { false }, events);
            tree.Redraw = true;
            Assert.True(tree.Redraw);
            Assert.Equal(new[] { false, true }, events);
        }

        [Fact]
        public void DelayRedrawTurnsOffOnlyForACountChange()
        {
            ITree tree = new VirtualTree(false);
            tree.Root = new TestBranch(2).Add(0, 0, new TestBranch(2));
            tree.ItemCountChanged += (sender, e) => { };
            List<bool> events = Listen(tree);
            tree.DelayRedraw = true;
            // A delay with no count change in between never turns redraw off.
            tree.DelayRedraw = false;
            Assert.Empty(events);
            tree.DelayRedraw = true;
            // The expansion changes the row count during the delay, so redraw turns off once, and
            // turns back on when the delay ends.
            tree.ToggleExpansion(0, 0);
            Assert.Equal(new[] { false }, events);
            tree.DelayRedraw = false;
            Assert.Equal(new[] { false, true }, events);
            Assert.True(tree.Redraw);
        }

        [Fact]
        public void SingleColumnViewShowsNoSubItemRows()
        {
            TestBranch root = TreeModelTests.MultiColumnBranch();
            TestBranch child = new TestBranch(3);
            root.Add(1, 0, child);
            VirtualTree multi = new VirtualTree(true);
            ITree tree = multi;
            tree.Root = root;
            ITree view = multi.SingleColumnTree;
            List<bool> events = Listen(view);
            List<int> changes = new List<int>();
            view.ItemCountChanged += (sender, e) => changes.Add(e.AnchorRow * 100 + e.Change);
            // The view counts only the three root rows, leaving out the multi-column branch's sub
            // item rows.
            Assert.Equal(3, view.VisibleItemCount);

            view.ToggleExpansion(1, 0);
            // Encoded as anchor times 100 plus change: the three child rows are added after view
            // row 1.
            Assert.Equal(new[] { 103 }, changes);
            Assert.Equal(6, view.VisibleItemCount);
            Assert.Equal(9, tree.VisibleItemCount);
            Dictionary<IBranch, string> names = new Dictionary<IBranch, string> { { root, "r" }, { child, "c" } };
            // The child's rows directly follow r1, with no sub item rows between them.
            Assert.Equal(new[] { "r:1@1/0/0", "c:0@2/0/1", "c:1@3/0/1", "c:2@4/0/1", "r:2@5/0/0" }, EnumerationTests.Items(view.EnumerateColumnItems(0, null, false, 1, 5), names));

            tree.Redraw = false;
            tree.Redraw = true;
            // Redraw set on the tree reaches handlers added through the view.
            Assert.Equal(new[] { false, true }, events);
        }

        [Fact]
        public void IsItemVisibleAsksTheHandler()
        {
            ITree tree = new VirtualTree(false);
            // With no handler, any row counts as visible.
            Assert.True(tree.IsItemVisible(3));
            tree.OnQueryItemVisible += (sender, e) => e.IsVisible = e.AbsoluteIndex != 3;
            Assert.False(tree.IsItemVisible(3));
            Assert.True(tree.IsItemVisible(2));
        }

        [Fact]
        public void BranchRaisesRedrawExceptDuringExpansion()
        {
            TestBranch root = new TestBranch(2).Add(0, 0, new TestBranch(2));
            ITree tree = new VirtualTree(false);
            tree.Root = root;
            List<bool> events = Listen(tree);
            root.Raise(BranchModificationAction.Redraw, false);
            Assert.False(tree.Redraw);
            root.Raise(BranchModificationAction.Redraw, true);
            root.Raise(BranchModificationAction.DelayRedraw, true);
            Assert.True(tree.DelayRedraw);
            root.Raise(BranchModificationAction.DelayRedraw, false);
            // Redraw is turned off from inside the expansion.
            root.Expanding = () => root.Raise(BranchModificationAction.Redraw, false);
            tree.ToggleExpansion(0, 0);
            Assert.True(tree.Redraw);
            // Only the off and on from the two Redraw requests above are recorded; the request
            // made during expansion leaves redraw on and sends no event.
            Assert.Equal(new[] { false, true }, events);
        }
    }
}
