namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    /// <summary>
    /// The tree provider behind a tree view: it shows the items of its branches as rows.
    /// </summary>
    public interface ITree
    {
        /// <summary>
        /// The branch shown at the top level. Null empties the tree.
        /// </summary>
        IBranch Root { get; set; }

        /// <summary>
        /// The number of rows the tree shows.
        /// </summary>
        int VisibleItemCount { get; }

        /// <summary>
        /// Expands or collapses the cell at the row and column.
        /// </summary>
        void ToggleExpansion(int row, int column);

        /// <summary>
        /// Enumerates the items of a column, in the rows of rowFilter (every row when null).
        /// </summary>
        ColumnItemEnumerator EnumerateColumnItems(int column, ColumnPermutation columnPermutation, bool returnBlankAnchors, int[] rowFilter, bool markExcludedFilterItems);

        /// <summary>
        /// Enumerates the items of a column from startRow to endRow, both included.
        /// </summary>
        ColumnItemEnumerator EnumerateColumnItems(int column, ColumnPermutation columnPermutation, bool returnBlankAnchors, int startRow, int endRow);

        /// <summary>
        /// False turns redraw off; each false needs a matching true.
        /// </summary>
        bool Redraw { get; set; }

        /// <summary>
        /// Holds redraw off without telling listeners until something changes the rows.
        /// </summary>
        bool DelayRedraw { get; set; }

        /// <summary>
        /// True while the list is being shuffled; positions are followed across it.
        /// </summary>
        bool ListShuffle { get; set; }

        /// <summary>
        /// Holds the end of a list shuffle until the last delay ends.
        /// </summary>
        bool DelayListShuffle { get; set; }

        /// <summary>
        /// Asks the OnQueryItemVisible listener whether the row is visible.
        /// </summary>
        bool IsItemVisible(int absIndex);

        /// <summary>
        /// Removes every place where the branch is shown.
        /// </summary>
        void RemoveBranch(IBranch branch);

        /// <summary>
        /// Raised when redraw is turned off or on.
        /// </summary>
        event SetRedrawEventHandler OnSetRedraw;

        /// <summary>
        /// Raised by IsItemVisible.
        /// </summary>
        event QueryItemVisibleEventHandler OnQueryItemVisible;

        /// <summary>
        /// Raised when a list shuffle begins; listeners store the positions to follow.
        /// </summary>
        event ListShuffleEventHandler ListShuffleBeginning;

        /// <summary>
        /// Raised when a list shuffle ends, with the end positions filled in.
        /// </summary>
        event ListShuffleEventHandler ListShuffleEnding;

        /// <summary>
        /// Raised when rows are added or removed.
        /// </summary>
        event ItemCountChangedEventHandler ItemCountChanged;

        /// <summary>
        /// Raised when the contents of rows change.
        /// </summary>
        event DisplayDataChangedEventHandler OnDisplayDataChanged;
    }
}
