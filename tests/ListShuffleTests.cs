/*
 * Checks that positions stored at ListShuffleBeginning get their EndRow filled in when the shuffle
 * ends. Row tracking is tested through expansions, reordered items and a removed branch. The tests
 * also check that nested and delayed shuffles raise begin and end only once, and that a branch's
 * modification requests take the same path.
 */
namespace VirtualTreeGrid.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.VisualStudio.VirtualTreeGrid;
    using Xunit;

    public class ListShuffleTests
    {
        private static PositionTracker[] Track(ITree tree, List<string> log, params int[] rows)
        {
            // EndRow stays 0 until the shuffle ends and writes it.
            PositionTracker[] trackers = rows.Select(row => new PositionTracker { StartRow = row }).ToArray();
            // The same array is stored at each beginning, so the end values written into its
            // elements can be read back from the returned array.
            tree.ListShuffleBeginning += (sender, e) => { log.Add("begin"); e.StoreTrackers(trackers); };
            tree.ListShuffleEnding += (sender, e) => log.Add("end");
            return trackers;
        }

        [Fact]
        public void DefaultTrackingFollowsExpansions()
        {
            TestBranch root = new TestBranch(3, BranchFeatures.Expansions | BranchFeatures.DefaultPositionTracking)
                .Add(0, 0, new TestBranch(2)).Add(1, 0, new TestBranch(1));
            ITree tree = new VirtualTree(false);
            tree.Root = root;
            // Rows are now r0, c0, c1, r1, r2. Row 3 is root item 1, row 1 lies in a branch that
            // tracks nothing, and row 9 is past the end.
            tree.ToggleExpansion(0, 0);
            List<string> log = new List<string>();
            // Item 1 of the root, an item of a branch that tracks nothing, a row past the end.
            PositionTracker[] trackers = Track(tree, log, 3, 1, 9);
            tree.ListShuffle = true;
            // The second true only nests the shuffle, so "begin" is logged once.
            tree.ListShuffle = true;
            tree.ToggleExpansion(3, 0);
            // Expanding row 3 adds one row, and collapsing row 0 removes two, which leaves root
            // item 1 at row 1.
            tree.ToggleExpansion(0, 0);
            tree.ListShuffle = false;
            // The inner false only unwinds the nesting; the shuffle ends at the outer false.
            Assert.Equal(new[] { "begin" }, log);
            tree.ListShuffle = false;
            Assert.Equal(new[] { "begin", "end" }, log);
            Assert.Equal(new[] { 1, -1, -1 }, trackers.Select(tracker => tracker.EndRow));
        }

        [Fact]
        public void ObjectTrackingFollowsTheBranch()
        {
            TestBranch child = new TestBranch(2, BranchFeatures.Removable | BranchFeatures.DefaultPositionTracking);
            TestBranch root = new TestBranch(4, BranchFeatures.Expansions | BranchFeatures.PositionTracking).Add(3, 0, child);
            ITree tree = new VirtualTree(false);
            tree.Root = root;
            // Rows are r0 to r3, then child rows at 4 and 5. Tracked row 1 is root item 1, and row
            // 5 is in the child.
            tree.ToggleExpansion(3, 0);
            List<string> log = new List<string>();
            PositionTracker[] trackers = Track(tree, log, 1, 5);
            tree.ListShuffle = true;
            root.Items.Reverse();
            tree.RemoveBranch(child);
            tree.ListShuffle = false;
            // Root item 1 is found at row 2 after the reversal; the child's row is lost once its
            // branch is removed.
            Assert.Equal(new[] { 2, -1 }, trackers.Select(tracker => tracker.EndRow));
        }

        [Fact]
        public void DelayedShuffleEndsWhenTheLastDelayEnds()
        {
            TestBranch root = new TestBranch(3, BranchFeatures.DefaultPositionTracking);
            ITree tree = new VirtualTree(false);
            tree.Root = root;
            List<string> log = new List<string>();
            PositionTracker[] trackers = Track(tree, log, 2);
            tree.ListShuffle = true;
            tree.DelayListShuffle = true;
            // While the delay is held, turning the shuffle off does not end it.
            tree.ListShuffle = false;
            Assert.Equal(new[] { "begin" }, log);
            tree.DelayListShuffle = false;
            Assert.Equal(new[] { "begin", "end" }, log);
            Assert.Equal(2, trackers[0].EndRow);

            // Requests raised by the branch behave like the properties: "begin" fires, and "end"
            // waits until the delay is released.
            root.Raise(BranchModificationAction.DelayListShuffle, true);
            root.Raise(BranchModificationAction.ListShuffle, true);
            root.Raise(BranchModificationAction.ListShuffle, false);
            Assert.Equal(3, log.Count);
            root.Raise(BranchModificationAction.DelayListShuffle, false);
            Assert.Equal(new[] { "begin", "end", "begin", "end" }, log);
        }
    }
}
