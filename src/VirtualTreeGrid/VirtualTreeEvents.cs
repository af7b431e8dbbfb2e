namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Handles ITree.OnSetRedraw.
    /// </summary>
    public delegate void SetRedrawEventHandler(object sender, SetRedrawEventArgs e);

    /// <summary>
    /// Handles ITree.OnQueryItemVisible.
    /// </summary>
    public delegate void QueryItemVisibleEventHandler(object sender, QueryItemVisibleEventArgs e);

    /// <summary>
    /// Handles ITree.ListShuffleBeginning and ITree.ListShuffleEnding.
    /// </summary>
    public delegate void ListShuffleEventHandler(object sender, PositionManagerEventArgs e);

    /// <summary>
    /// Handles ITree.ItemCountChanged.
    /// </summary>
    public delegate void ItemCountChangedEventHandler(object sender, ItemCountChangedEventArgs e);

    /// <summary>
    /// Handles ITree.OnDisplayDataChanged.
    /// </summary>
    public delegate void DisplayDataChangedEventHandler(object sender, DisplayDataChangedEventArgs e);

    /// <summary>
    /// Handles IBranch.OnBranchModification.
    /// </summary>
    public delegate void BranchModificationEventHandler(object sender, BranchModificationEventArgs e);

    /// <summary>
    /// Redraw turned off (false) or on (true).
    /// </summary>
    public class SetRedrawEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments.
        /// </summary>
        public SetRedrawEventArgs(bool redrawOn)
        {
            this.RedrawOn = redrawOn;
        }

        /// <summary>
        /// Whether redraw is now on.
        /// </summary>
        public bool RedrawOn { get; private set; }
    }

    /// <summary>
    /// Asks whether a row is visible.
    /// </summary>
    public class QueryItemVisibleEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments for a row; it counts as visible until a handler says otherwise.
        /// </summary>
        public QueryItemVisibleEventArgs(int absIndex)
        {
            this.AbsoluteIndex = absIndex;
            this.IsVisible = true;
        }

        /// <summary>
        /// The row asked about.
        /// </summary>
        public int AbsoluteIndex { get; private set; }

        /// <summary>
        /// The handler's answer.
        /// </summary>
        public bool IsVisible { get; set; }
    }

    /// <summary>
    /// A position to follow across a list shuffle.
    /// </summary>
    public struct PositionTracker
    {
        /// <summary>
        /// The row before the shuffle.
        /// </summary>
        public int StartRow { get; set; }

        /// <summary>
        /// The row after the shuffle, -1 when the item could not be followed.
        /// </summary>
        public int EndRow { get; set; }

        /// <summary>
        /// The column.
        /// </summary>
        public int Column { get; set; }
    }

    /// <summary>
    /// Holds the positions followed across a list shuffle.
    /// </summary>
    public class PositionManagerEventArgs : EventArgs, IEnumerable
    {
        private readonly List<PositionTracker[]> myTrackers = new List<PositionTracker[]>();

        /// <summary>
        /// Creates the arguments for the tree being shuffled.
        /// </summary>
        public PositionManagerEventArgs(ITree tree)
        {
        }

        /// <summary>
        /// Stores positions to follow; a handler of ListShuffleBeginning calls it.
        /// </summary>
        public void StoreTrackers(PositionTracker[] trackers)
        {
            this.myTrackers.Add(trackers);
        }

        /// <summary>
        /// Enumerates the stored PositionTracker arrays.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return this.myTrackers.GetEnumerator();
        }
    }

    /// <summary>
    /// Rows added (positive change) or removed (negative change) after an anchor row.
    /// </summary>
    public class ItemCountChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments. The unused argument is only ever given null.
        /// </summary>
        public ItemCountChangedEventArgs(ITree tree, int anchorRow, int column, int change, int parentRow, int blanksAfterAnchor, object unused, bool expansionToggled)
        {
            this.Tree = tree;
            this.AnchorRow = anchorRow;
            this.Column = column;
            this.Change = change;
            this.ParentRow = parentRow;
            this.BlanksAfterAnchor = blanksAfterAnchor;
            this.ExpansionToggled = expansionToggled;
        }

        /// <summary>
        /// The tree that changed.
        /// </summary>
        public ITree Tree { get; private set; }

        /// <summary>
        /// The row after which rows were added or removed.
        /// </summary>
        public int AnchorRow { get; private set; }

        /// <summary>
        /// The column of the change.
        /// </summary>
        public int Column { get; private set; }

        /// <summary>
        /// The number of rows added, negative when removed.
        /// </summary>
        public int Change { get; private set; }

        /// <summary>
        /// The row whose expansion changed.
        /// </summary>
        public int ParentRow { get; private set; }

        /// <summary>
        /// The number of blank rows after the anchor.
        /// </summary>
        public int BlanksAfterAnchor { get; private set; }

        /// <summary>
        /// Whether an expansion was toggled.
        /// </summary>
        public bool ExpansionToggled { get; private set; }
    }

    /// <summary>
    /// The contents of some rows changed.
    /// </summary>
    public class DisplayDataChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments.
        /// </summary>
        public DisplayDataChangedEventArgs(ITree tree, VirtualTreeDisplayDataChanges changes, int startRow, int column, int count)
        {
            this.Tree = tree;
            this.Changes = changes;
            this.StartRow = startRow;
            this.Column = column;
            this.Count = count;
        }

        /// <summary>
        /// The tree that changed.
        /// </summary>
        public ITree Tree { get; private set; }

        /// <summary>
        /// What changed.
        /// </summary>
        public VirtualTreeDisplayDataChanges Changes { get; private set; }

        /// <summary>
        /// The first row that changed.
        /// </summary>
        public int StartRow { get; private set; }

        /// <summary>
        /// The column that changed.
        /// </summary>
        public int Column { get; private set; }

        /// <summary>
        /// The number of rows that changed.
        /// </summary>
        public int Count { get; private set; }
    }

    /// <summary>
    /// A change a branch asks of the trees that show it.
    /// </summary>
    public class BranchModificationEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments.
        /// </summary>
        public BranchModificationEventArgs(BranchModificationAction action, IBranch branch, bool flag)
        {
            this.Action = action;
            this.Branch = branch;
            this.Flag = flag;
        }

        /// <summary>
        /// What the tree is to do.
        /// </summary>
        public BranchModificationAction Action { get; private set; }

        /// <summary>
        /// The branch that asks.
        /// </summary>
        public IBranch Branch { get; private set; }

        /// <summary>
        /// The value for Redraw, DelayRedraw, ListShuffle and DelayListShuffle.
        /// </summary>
        public bool Flag { get; private set; }
    }

    /// <summary>
    /// A cell of the tree.
    /// </summary>
    public struct VirtualTreeCoordinate
    {
        /// <summary>
        /// Creates a coordinate; a row of -1 makes it invalid.
        /// </summary>
        public VirtualTreeCoordinate(int row, int column)
        {
            this.Row = row;
            this.Column = column;
        }

        /// <summary>
        /// The row.
        /// </summary>
        public int Row { get; private set; }

        /// <summary>
        /// The column.
        /// </summary>
        public int Column { get; private set; }

        /// <summary>
        /// Whether the coordinate names a cell.
        /// </summary>
        public bool IsValid
        {
            get { return this.Row != -1; }
        }
    }
}
