namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    /// <summary>
    /// Enumerates the items of one column of a tree, in row order.
    /// </summary>
    public abstract class ColumnItemEnumerator
    {
        /// <summary>
        /// The current item.
        /// </summary>
        public abstract EnumeratedItem Current { get; }

        /// <summary>
        /// Moves to the next item; false at the end.
        /// </summary>
        public abstract bool MoveNext();

        /// <summary>
        /// Starts over.
        /// </summary>
        public abstract void Reset();
    }

    /// <summary>
    /// An item returned by a ColumnItemEnumerator.
    /// </summary>
    public struct EnumeratedItem
    {
        /// <summary>
        /// The branch holding the item.
        /// </summary>
        public IBranch Branch { get; internal set; }

        /// <summary>
        /// The item's row in its branch.
        /// </summary>
        public int RowInBranch { get; internal set; }

        /// <summary>
        /// The column in the branch.
        /// </summary>
        public int ColumnInBranch { get; internal set; }

        /// <summary>
        /// The item's row in the tree.
        /// </summary>
        public int RowInTree { get; internal set; }

        /// <summary>
        /// The column in the tree; for a blank anchor, the anchor's column.
        /// </summary>
        public int ColumnInTree { get; internal set; }

        /// <summary>
        /// The item's depth.
        /// </summary>
        public int Level { get; internal set; }

        /// <summary>
        /// Whether the cell is simple.
        /// </summary>
        public bool SimpleCell { get; internal set; }

        /// <summary>
        /// True for an item the row filter leaves out (only when excluded items are marked).
        /// </summary>
        public bool ExcludedByRowFilter { get; internal set; }

        /// <summary>
        /// The index in the row filter of the item's row, or of the next filter row when the item
        /// is excluded.
        /// </summary>
        public int RowFilterIndex { get; internal set; }
    }
}
