namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    using System;

    /// <summary>
    /// The features a branch asks the tree to support for it.
    /// </summary>
    [Flags]
    public enum BranchFeatures
    {
        /// <summary>
        /// Items of the branch may be expanded. Without it, column 0 of its items never expands.
        /// </summary>
        Expansions = 1,
        /// <summary>
        /// The tree keeps the branch's UpdateCounter to notice delayed updates.
        /// </summary>
        DelayedUpdates = 2,
        /// <summary>
        /// Positions in the branch are followed across a list shuffle through the tracking
        /// objects the branch hands out (ObjectStyle.TrackingObject).
        /// </summary>
        PositionTracking = 4,
        /// <summary>
        /// Positions in the branch are followed across a list shuffle by item index.
        /// </summary>
        DefaultPositionTracking = 8,
        /// <summary>
        /// The number of columns differs from row to row (IMultiColumnBranch.GetJaggedColumnCount).
        /// </summary>
        JaggedColumns = 16,
        /// <summary>
        /// Complex columns of the branch are expanded as soon as the branch is shown.
        /// </summary>
        ComplexColumns = 32,
        /// <summary>
        /// The tree keeps the branch's nodes findable by branch, so that RemoveBranch finds them.
        /// </summary>
        Removable = 64,
    }

    /// <summary>
    /// The kind of object requested from IBranch.GetObject.
    /// </summary>
    public enum ObjectStyle
    {
        /// <summary>
        /// The branch shown when an item is expanded in column 0.
        /// </summary>
        PrimaryBranch,
        /// <summary>
        /// The branch shown for a cell in a column above 0.
        /// </summary>
        SubItemRootBranch,
        /// <summary>
        /// An object that the branch can find again with IBranch.LocateTrackingObject.
        /// </summary>
        TrackingObject,
    }

    /// <summary>
    /// The style of a column in a multi-column branch.
    /// </summary>
    [Flags]
    public enum SubItemCellStyles
    {
        /// <summary>
        /// A plain cell.
        /// </summary>
        Simple = 0,
        /// <summary>
        /// The column shows a branch of its own, expanded as soon as the row is shown.
        /// </summary>
        Complex = 1,
    }

    /// <summary>
    /// What changed in the rows reported by OnDisplayDataChanged.
    /// </summary>
    [Flags]
    public enum VirtualTreeDisplayDataChanges
    {
        /// <summary>
        /// The visible contents of the rows.
        /// </summary>
        VisibleElements = 1,
    }

    /// <summary>
    /// What a branch asks the tree to do through its OnBranchModification event.
    /// </summary>
    public enum BranchModificationAction
    {
        /// <summary>
        /// Set ITree.Redraw to the flag.
        /// </summary>
        Redraw,
        /// <summary>
        /// Set ITree.DelayRedraw to the flag.
        /// </summary>
        DelayRedraw,
        /// <summary>
        /// Set ITree.ListShuffle to the flag.
        /// </summary>
        ListShuffle,
        /// <summary>
        /// Set ITree.DelayListShuffle to the flag.
        /// </summary>
        DelayListShuffle,
        /// <summary>
        /// Remove the branch from the tree.
        /// </summary>
        RemoveBranch,
    }

    public partial class VirtualTree
    {
        /// <summary>
        /// Options a branch returns through the options argument of GetObject.
        /// </summary>
        [Flags]
        public enum ExpansionOptions
        {
            /// <summary>
            /// The new branch may not be expanded recursively.
            /// </summary>
            BlockRecursion = 1,
            /// <summary>
            /// A sub item branch is shown below its cell instead of as a complex cell.
            /// </summary>
            UseAsSubItemExpansion = 2,
        }
    }
}
