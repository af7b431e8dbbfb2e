/*
 * An in-memory IMultiColumnBranch for the tests. Its rows are the Items list, which doubles as the
 * tracking objects, and its expansions are looked up in the Children map by (row, column). Add
 * chains to build trees, and the optional Expanding hook runs on each non-tracking GetObject call
 * so a test can make an expansion fail. Raise fires the branch's modification event by hand.
 */
namespace VirtualTreeGrid.Tests
{
    using System.Collections.Generic;
    using Microsoft.VisualStudio.VirtualTreeGrid;

    /// <summary>
    /// A branch of the tests: Items are its rows (and its tracking objects), Children the
    /// branches it gives for (row, column).
    /// </summary>
    internal class TestBranch : IMultiColumnBranch
    {
        public List<object> Items = new List<object>();
        public Dictionary<(int, int), IBranch> Children = new Dictionary<(int, int), IBranch>();
        public int[] JaggedCounts;
        public SubItemCellStyles[] Styles;
        public System.Action Expanding;

        /// <summary>
        /// Defaults to an expandable, removable, single-column branch whose items are the strings
        /// item0, item1 and so on.
        /// </summary>
        public TestBranch(int count, BranchFeatures features = BranchFeatures.Expansions | BranchFeatures.Removable, int columns = 1)
        {
            for (int i = 0; i < count; i++)
            {
                this.Items.Add("item" + i);
            }
            this.Features = features;
            this.ColumnCount = columns;
        }

        public BranchFeatures Features { get; set; }
        public int VisibleItemCount { get { return this.Items.Count; } }
        public int UpdateCounter { get { return 0; } }
        public int ColumnCount { get; set; }
        public event BranchModificationEventHandler OnBranchModification;

        /// <summary>
        /// Overwrites any child already at the cell and returns this, so calls chain.
        /// </summary>
        public TestBranch Add(int row, int column, TestBranch child)
        {
            this.Children[(row, column)] = child;
            return this;
        }

        public object GetObject(int row, int column, ObjectStyle style, ref int options)
        {
            if (style == ObjectStyle.TrackingObject)
            {
                return this.Items[row];
            }
            // Runs before the lookup, so a throwing hook aborts the expansion before any branch is
            // returned.
            this.Expanding?.Invoke();
            IBranch child;
            return this.Children.TryGetValue((row, column), out child) ? child : null;
        }

        public bool IsExpandable(int row, int column)
        {
            return this.Children.ContainsKey((row, column));
        }

        public int LocateTrackingObject(object trackingObject)
        {
            // Gives -1 when the object is not one of the items.
            return this.Items.IndexOf(trackingObject);
        }

        public int GetJaggedColumnCount(int row)
        {
            // JaggedCounts must be set before the tree asks for a row's count.
            return this.JaggedCounts[row];
        }

        public SubItemCellStyles ColumnStyles(int column)
        {
            return this.Styles == null ? SubItemCellStyles.Simple : this.Styles[column];
        }

        public void Raise(BranchModificationAction action, bool flag)
        {
            // Invoked without a null check, so the branch needs a subscriber, such as a tree it is
            // attached to.
            this.OnBranchModification(this, new BranchModificationEventArgs(action, this, flag));
        }
    }
}
