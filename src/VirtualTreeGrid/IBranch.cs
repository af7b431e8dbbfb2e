namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    /// <summary>
    /// A list of items shown by the tree. The caller of the library implements it.
    /// </summary>
    public interface IBranch
    {
        /// <summary>
        /// The features the tree supports for this branch.
        /// </summary>
        BranchFeatures Features { get; }

        /// <summary>
        /// The number of items in the branch.
        /// </summary>
        int VisibleItemCount { get; }

        /// <summary>
        /// A counter that changes when the branch changes (read with BranchFeatures.DelayedUpdates).
        /// </summary>
        int UpdateCounter { get; }

        /// <summary>
        /// Returns the branch shown for a cell, or a tracking object; null when there is none.
        /// The branch may return ExpansionOptions through options.
        /// </summary>
        object GetObject(int row, int column, ObjectStyle style, ref int options);

        /// <summary>
        /// Whether the cell can be expanded.
        /// </summary>
        bool IsExpandable(int row, int column);

        /// <summary>
        /// The row at which the branch now holds a tracking object it handed out, or -1.
        /// </summary>
        int LocateTrackingObject(object trackingObject);

        /// <summary>
        /// Raised by the branch to ask the tree for a change.
        /// </summary>
        event BranchModificationEventHandler OnBranchModification;
    }

    /// <summary>
    /// A branch with more than one column.
    /// </summary>
    public interface IMultiColumnBranch : IBranch
    {
        /// <summary>
        /// The number of columns.
        /// </summary>
        int ColumnCount { get; }

        /// <summary>
        /// The number of columns of a row, with BranchFeatures.JaggedColumns.
        /// </summary>
        int GetJaggedColumnCount(int row);

        /// <summary>
        /// The style of a column.
        /// </summary>
        SubItemCellStyles ColumnStyles(int column);
    }
}
