/*
 * Presents a VirtualTree as a one-column ITree whose row count is the root node's FullCount, so
 * sub item rows are left out. Toggling and enumeration map rows of this view onto the tree through
 * TrackSingleColumnRow and SingleColumnItemEnumerator. Redraw, display data and item count
 * handlers are held in this class, and each add or remove sets a matching tree state flag to
 * whether any handler remains. List shuffle handlers are stored on the tree itself, so the view
 * and the tree share one list. Root, Redraw and the shuffle properties pass straight through to
 * the tree.
 */
namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    public partial class VirtualTree
    {
        /// <summary>
        /// The tree seen as one column: rows are counted by FullCount only, so sub item rows are
        /// not shown. Root, redraw, shuffle and RemoveBranch go to the tree.
        /// </summary>
        private class SingleColumnView : ITree
        {
            /// <summary>
            /// The owning tree; apart from the handler fields below, every piece of state the view
            /// reads or changes lives there.
            /// </summary>
            private readonly VirtualTree myTree;
            /// <summary>
            /// Handler list paired with TreeStateFlags.FireSingleColumnOnSetRedraw; the flag is set
            /// exactly when this list is non-null.
            /// </summary>
            public SetRedrawEventHandler myOnSetRedraw;
            public DisplayDataChangedEventHandler myOnDisplayDataChanged;
            public ItemCountChangedEventHandler myItemCountChanged;
            /// <summary>
            /// Has no state flag; only IsItemVisible reads it.
            /// </summary>
            private QueryItemVisibleEventHandler myOnQueryItemVisible;

            public SingleColumnView(VirtualTree tree)
            {
                this.myTree = tree;
            }

            #region Events
            event SetRedrawEventHandler ITree.OnSetRedraw
            {
                add
                {
                    this.myOnSetRedraw += value;
                    // The flag is worked out after combining, so removing the last handler clears
                    // it. The same handler added twice and removed once leaves it set.
                    this.myTree.SetStateFlag(TreeStateFlags.FireSingleColumnOnSetRedraw, this.myOnSetRedraw != null);
                }
                remove
                {
                    this.myOnSetRedraw -= value;
                    this.myTree.SetStateFlag(TreeStateFlags.FireSingleColumnOnSetRedraw, this.myOnSetRedraw != null);
                }
            }

            event DisplayDataChangedEventHandler ITree.OnDisplayDataChanged
            {
                add
                {
                    this.myOnDisplayDataChanged += value;
                    this.myTree.SetStateFlag(TreeStateFlags.FireSingleColumnOnDisplayDataChanged, this.myOnDisplayDataChanged != null);
                }
                remove
                {
                    this.myOnDisplayDataChanged -= value;
                    this.myTree.SetStateFlag(TreeStateFlags.FireSingleColumnOnDisplayDataChanged, this.myOnDisplayDataChanged != null);
                }
            }

            event ItemCountChangedEventHandler ITree.ItemCountChanged
            {
                add
                {
                    this.myItemCountChanged += value;
                    this.myTree.SetStateFlag(TreeStateFlags.FireSingleColumnItemCountChanged, this.myItemCountChanged != null);
                }
                remove
                {
                    this.myItemCountChanged -= value;
                    this.myTree.SetStateFlag(TreeStateFlags.FireSingleColumnItemCountChanged, this.myItemCountChanged != null);
                }
            }

            /// <summary>
            /// Unlike the three events above, no tree flag follows this handler list.
            /// </summary>
            event QueryItemVisibleEventHandler ITree.OnQueryItemVisible { add { this.myOnQueryItemVisible += value; } remove { this.myOnQueryItemVisible -= value; } }
            /// <summary>
            /// Handlers go into the tree's own ay list, so a handler added through the view also
            /// gets the tree's shuffle notifications.
            /// </summary>
            event ListShuffleEventHandler ITree.ListShuffleBeginning { add { this.myTree.ay += value; } remove { this.myTree.ay -= value; } }
            event ListShuffleEventHandler ITree.ListShuffleEnding { add { this.myTree.az += value; } remove { this.myTree.az -= value; } }
            #endregion

            #region ITree
            IBranch ITree.Root { get { return this.myTree.Root; } set { this.myTree.Root = value; } }
            bool ITree.Redraw { get { return this.myTree.Redraw; } set { this.myTree.Redraw = value; } }
            bool ITree.DelayRedraw { get { return this.myTree.DelayRedraw; } set { this.myTree.DelayRedraw = value; } }
            bool ITree.ListShuffle { get { return this.myTree.ListShuffle; } set { this.myTree.ListShuffle = value; } }
            bool ITree.DelayListShuffle { get { return this.myTree.DelayListShuffle; } set { this.myTree.DelayListShuffle = value; } }

            int ITree.VisibleItemCount
            {
                // A tree whose root node is null reports 0 rows instead of throwing.
                get { return this.myTree.myRootNode == null ? 0 : this.myTree.myRootNode.FullCount; }
            }

            void ITree.RemoveBranch(IBranch branch)
            {
                this.myTree.RemoveBranch(branch);
            }

            bool ITree.IsItemVisible(int absIndex)
            {
                // With no handler, every row counts as visible, including rows past the end.
                if (this.myOnQueryItemVisible == null)
                {
                    return true;
                }
                QueryItemVisibleEventArgs e = new QueryItemVisibleEventArgs(absIndex);
                // The arguments start out visible, so a handler must set IsVisible to false to
                // hide a row. With several handlers, the last one to write the value decides.
                this.myOnQueryItemVisible(this, e);
                return e.IsVisible;
            }

            /// <summary>
            /// Toggles column 0 of the item at a single column row.
            /// </summary>
            void ITree.ToggleExpansion(int row, int column)
            {
                // Turns the view row into an item position. EnumAbsoluteIndices then walks from
                // the parent node, passed by ref, to the item's tree row, which is toggled in
                // column 0 whatever column was passed; the singleColumnRow it outputs is not used.
                ITEMPOSITION pos = this.myTree.TrackSingleColumnRow(row);
                TREENODE locateNode = pos.ParentNode;
                int singleColumnRow;
                this.myTree.ToggleExpansion(this.myTree.EnumAbsoluteIndices(pos.Index, ref locateNode, out singleColumnRow).Row, 0);
            }

            /// <summary>
            /// Column, permutation and blank anchor arguments are ignored; only the row filter and
            /// the marking option reach the enumerator.
            /// </summary>
            ColumnItemEnumerator ITree.EnumerateColumnItems(int column, ColumnPermutation columnPermutation, bool returnBlankAnchors, int[] rowFilter, bool markExcludedFilterItems)
            {
                return new SingleColumnItemEnumerator(this.myTree, rowFilter, markExcludedFilterItems);
            }

            /// <summary>
            /// As above, only the row range reaches the enumerator, which always walks column 0.
            /// </summary>
            ColumnItemEnumerator ITree.EnumerateColumnItems(int column, ColumnPermutation columnPermutation, bool returnBlankAnchors, int startRow, int endRow)
            {
                return new SingleColumnItemEnumerator(this.myTree, startRow, endRow);
            }
            #endregion
        }
    }
}
