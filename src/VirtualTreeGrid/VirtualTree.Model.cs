/*
 * Keeps a tree of nodes that mirrors the expanded parts of the caller's branches. A node records
 * its item's Index in its parent's branch, the rows of its expansion (FullCount) and the extra
 * rows that sub item cells add. TrackRow and TrackCell turn a row into a node and item by walking
 * these counts. RowOfItem and EnumAbsoluteIndices go the other way, from an item to its row.
 * ToggleExpansion flips or creates a node or sub item, then passes the row change up with
 * ChangeFullCountRecursive. After that it clears the one-entry position cache and raises the count
 * change to listeners, announcing any pending redraw-off first. Any change to the row layout has
 * to clear that cache.
 */
namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    using System;

    public partial class VirtualTree
    {
        #region Fields
        /// <summary>
        /// Bit flags kept together in myStateFlags; several can be set or cleared in one
        /// SetStateFlag call.
        /// </summary>
        [Flags]
        private enum TreeStateFlags
        {
            InExpansion = 1,
            TurnOffRedraw = 2,
            TurnOffSingleColumnRedraw = 4,
            TurnOffShuffle = 8,
            FireSingleColumnItemCountChanged = 0x10,
            FireSingleColumnOnDisplayDataChanged = 0x20,
            FireSingleColumnOnSetRedraw = 0x40,
            MultiColumnSupport = 0x80,
        }

        /// <summary>
        /// Null while the tree is empty; the root item count, the enumerators and Reset all test
        /// it.
        /// </summary>
        private TREENODE myRootNode;
        private int myRedrawCount;
        private int myDelayRedrawCount;
        private int myShuffleCount;
        private int myDelayShuffleCount;
        private TrackedTreeNodeCollection myNodeTracker;
        private PositionManagerEventArgs myPositionManager;
        private NODEPOSITIONTRACKER myPositionHead;
        private TreeStateFlags myStateFlags;
        private SingleColumnView mySingleColumnView;
        /// <summary>
        /// A one-entry cache for TrackCell, keyed by row and column; a row of -1 marks it empty.
        /// </summary>
        private int myCachedRow;
        private int myCachedColumn;
        private int myCachedRelativeColumn;
        private ITEMPOSITION myCachedPosition;
        /// <summary>
        /// These fields hold the handlers added through the explicit ITree events below. Each stays
        /// null until a handler is added, so callers test for null before invoking.
        /// </summary>
        private SetRedrawEventHandler aw;
        private QueryItemVisibleEventHandler ax;
        private ListShuffleEventHandler ay;
        private ListShuffleEventHandler az;
        private ItemCountChangedEventHandler ar;
        private DisplayDataChangedEventHandler ba;
        #endregion

        /// <summary>
        /// Creates an empty tree.
        /// </summary>
        /// <param name="multiColumnSupport">Whether multi-column branches show their columns.</param>
        public VirtualTree(bool multiColumnSupport)
        {
            this.SetStateFlag(TreeStateFlags.MultiColumnSupport, multiColumnSupport);
            // Without this, myCachedRow would start at 0 and a first lookup of row 0, column 0
            // would return an empty cached position.
            this.ClearPositionCache();
        }

        #region ITree events
        event SetRedrawEventHandler ITree.OnSetRedraw { add { this.aw += value; } remove { this.aw -= value; } }
        event QueryItemVisibleEventHandler ITree.OnQueryItemVisible { add { this.ax += value; } remove { this.ax -= value; } }
        event ListShuffleEventHandler ITree.ListShuffleBeginning { add { this.ay += value; } remove { this.ay -= value; } }
        event ListShuffleEventHandler ITree.ListShuffleEnding { add { this.az += value; } remove { this.az -= value; } }
        event ItemCountChangedEventHandler ITree.ItemCountChanged { add { this.ar += value; } remove { this.ar -= value; } }
        event DisplayDataChangedEventHandler ITree.OnDisplayDataChanged { add { this.ba += value; } remove { this.ba -= value; } }
        #endregion

        #region Root and counts
        IBranch ITree.Root { get { return this.Root; } set { this.Root = value; } }
        /// <summary>
        /// The branch shown at the top level. Setting it frees the old tree; null empties it.
        /// </summary>
        protected IBranch Root
        {
            get { return this.myRootNode == null ? null : this.myRootNode.Branch; }
            set
            {
                TREENODE oldRoot = this.myRootNode;
                // The root is set to null and the cache cleared before the old nodes are freed, so
                // the tree already reads as empty while they go.
                this.myRootNode = null;
                this.ClearPositionCache();
                this.FreeRecursive(ref oldRoot);
                if (value != null)
                {
                    TREENODE root = CreateTreeNode(null, value, this, true, false, false);
                    // The root hangs from no item, so its Index is -1. It is always expanded, and
                    // its counts start at the branch's item count.
                    root.Index = -1;
                    root.Expanded = true;
                    root.ImmedCount = root.FullCount = value.VisibleItemCount;
                    if (root.Dynamic)
                    {
                        // Only dynamic roots are registered with the node tracker.
                        this.AddTrackedNode(value, root);
                    }
                    this.myRootNode = root;
                    if (root.MultiColumn && root.ComplexColumns)
                    {
                        int subItemIncr = 0;
                        try
                        {
                            this.ExpandInitialComplexSubItems((TREENODE_Multi)root, out subItemIncr);
                        }
                        finally
                        {
                            // The rows of the sub items made before a failure are counted too.
                            root.FullSubItemGain += subItemIncr;
                        }
                    }
                }
            }
        }

        int ITree.VisibleItemCount { get { return this.VisibleItemCount; } }
        /// <summary>
        /// The number of rows, sub item rows included.
        /// </summary>
        protected int VisibleItemCount
        {
            get { return this.myRootNode == null ? 0 : this.myRootNode.TotalCount; }
        }

        /// <summary>
        /// The tree seen as one column, without sub item rows.
        /// </summary>
        public ITree SingleColumnTree
        {
            get
            {
                // The view is created on first use and the same one is returned after that.
                if (this.mySingleColumnView == null)
                {
                    this.mySingleColumnView = new SingleColumnView(this);
                }
                return this.mySingleColumnView;
            }
        }

        private bool MultiColumnSupport
        {
            get { return this.GetStateFlag(TreeStateFlags.MultiColumnSupport); }
        }
        #endregion

        #region State
        private bool GetStateFlag(TreeStateFlags flag)
        {
            return (this.myStateFlags & flag) != 0;
        }

        private void SetStateFlag(TreeStateFlags flags, bool value)
        {
            // This sets or clears every bit in flags at once. For example, TurnOffRedraw |
            // TurnOffShuffle with false clears both bits.
            this.myStateFlags = value ? (this.myStateFlags | flags) : (this.myStateFlags & ~flags);
        }

        /// <summary>
        /// Tells listeners that redraw is off when a DelayRedraw block held it off without saying
        /// so. Returns true when it did.
        /// </summary>
        private bool DelayTurnOffRedraw()
        {
            if (!this.GetStateFlag(TreeStateFlags.TurnOffRedraw))
            {
                return false;
            }
            this.SetStateFlag(TreeStateFlags.TurnOffRedraw, false);
            if (this.aw != null)
            {
                this.aw(this, new SetRedrawEventArgs(false));
            }
            return true;
        }

        /// <summary>
        /// DelayTurnOffRedraw for the listeners of the single column view.
        /// </summary>
        private bool DelayTurnOffSingleColumnRedraw()
        {
            if (!this.GetStateFlag(TreeStateFlags.TurnOffSingleColumnRedraw))
            {
                return false;
            }
            this.SetStateFlag(TreeStateFlags.TurnOffSingleColumnRedraw, false);
            if (this.GetStateFlag(TreeStateFlags.FireSingleColumnOnSetRedraw))
            {
                // This is invoked only when FireSingleColumnOnSetRedraw is set; the code tests
                // that flag rather than the handler for null.
                this.mySingleColumnView.myOnSetRedraw(this.mySingleColumnView, new SetRedrawEventArgs(false));
            }
            return true;
        }

        private void ClearPositionCache()
        {
            // Resetting the row is enough, because a lookup compares the row first and no real row
            // is -1.
            this.myCachedRow = -1;
        }
        #endregion

        #region Row positions
        /// <summary>
        /// Finds the item shown at a row. For a column above 0 whose cell shows rows of an expanded
        /// sub item, the position is inside that sub item's tree and column becomes 0.
        /// </summary>
        private ITEMPOSITION TrackCell(int absRow, ref int column)
        {
            // On a hit, the cached relative column is handed back as well.
            if (absRow == this.myCachedRow && column == this.myCachedColumn)
            {
                column = this.myCachedRelativeColumn;
                return this.myCachedPosition;
            }
            this.myCachedRow = absRow;
            this.myCachedColumn = column;
            ITEMPOSITION pos = TrackRow(this.myRootNode, absRow, false);
            // Only cells of a multi-column parent can carry sub items.
            if (column > 0 && pos.ParentNode.MultiColumn)
            {
                TREENODE child = pos.ParentNode.GetChildNode(pos.Index);
                SUBITEMNODE subItem = (child == null) ? null : child.SubItemAtColumn(column);
                if (subItem != null && subItem.RootNode.Expanded)
                {
                    // A complex sub item starts on the owner's row, an expanded cell below it.
                    TREENODE subRoot = subItem.RootNode;
                    // For example, SubItemOffset 0 (the owner's own row) is row 0 of a complex sub
                    // item, but -1 for an expanded cell, which then fails the range check.
                    int subRow = subRoot.ComplexSubItem ? pos.SubItemOffset : pos.SubItemOffset - 1;
                    // A row outside the sub item's rows keeps the owner's position and the
                    // original column.
                    if (subRow >= 0 && subRow < subRoot.TotalCount)
                    {
                        pos = TrackRow(subRoot, subRow, false);
                        if (!subRoot.ComplexSubItem)
                        {
                            // The rows of an expanded cell are shown one level deeper than the
                            // owner.
                            pos.Level++;
                        }
                        column = 0;
                    }
                }
            }
            this.myCachedRelativeColumn = column;
            this.myCachedPosition = pos;
            return pos;
        }

        /// <summary>
        /// TrackCell over single column rows: no sub item rows.
        /// </summary>
        private ITEMPOSITION TrackSingleColumnRow(int absRow)
        {
            return TrackRow(this.myRootNode, absRow, true);
        }

        /// <summary>
        /// Walks the rows of node's expansion. Each item takes its own row, then the sub item rows
        /// of its child node, then the rows of that node's expansion when it is expanded.
        /// </summary>
        private static ITEMPOSITION TrackRow(TREENODE node, int row, bool singleColumn)
        {
            // Children are sorted by Index and exist only for items that have nodes, so each item
            // without a node is one row counted by gap. For example, take a child at Index 2 that
            // is expanded with FullCount 3 and no sub item rows, and look up row 4. The gap is 2,
            // leaving 2; the child's own row is 1, leaving 1; 1 is less than 3, so the walk
            // descends and lands on item 1 of the child.
            ITEMPOSITION pos = new ITEMPOSITION();
            int index = 0;
            TREENODE child = node.FirstChild;
            while (child != null)
            {
                int gap = child.Index - index;
                if (row < gap)
                {
                    break;
                }
                row -= gap;
                // Sub item rows do not exist in the single-column layout.
                int ownRows = singleColumn ? 1 : 1 + child.ImmedSubItemGain;
                if (row < ownRows)
                {
                    pos.ParentNode = node;
                    pos.Index = child.Index;
                    // SubItemOffset 0 is the item's own row; k above 0 is its k-th sub item row.
                    pos.SubItemOffset = row;
                    return pos;
                }
                row -= ownRows;
                int expansionRows = ExpansionRows(child, singleColumn);
                if (row < expansionRows)
                {
                    node = child;
                    child = node.FirstChild;
                    index = 0;
                    pos.Level++;
                    continue;
                }
                row -= expansionRows;
                index = child.Index + 1;
                child = child.NextSibling;
            }
            pos.ParentNode = node;
            // The rows left over are items without nodes after the last child passed.
            pos.Index = index + row;
            return pos;
        }

        private static int ExpansionRows(TREENODE node, bool singleColumn)
        {
            if (!node.Expanded)
            {
                // A collapsed node shows no rows but keeps its counts, so ToggleExpansion can
                // reuse them when it reopens the node.
                return 0;
            }
            return singleColumn ? node.FullCount : node.FullCount + node.ExpandedSubItemGain;
        }

        /// <summary>
        /// The row of item index within node's expansion.
        /// </summary>
        private static int RowOfItem(TREENODE node, int index, bool singleColumn)
        {
            int row = index;
            // This adds the rows of every child before index. For example, index 3 with a child at
            // Index 1 that is expanded with FullCount 2 and no sub item rows gives row 3 + 2 = 5.
            for (TREENODE child = node.FirstChild; child != null && child.Index < index; child = child.NextSibling)
            {
                row += (singleColumn ? 0 : child.ImmedSubItemGain) + ExpansionRows(child, singleColumn);
            }
            return row;
        }

        private static int SubItemColumn(TREENODE subItemRoot)
        {
            SUBITEMNODE subItem = subItemRoot.Parent.FirstSubItem;
            // The loop expects subItemRoot to be in its parent's sub item list.
            while (subItem.RootNode != subItemRoot)
            {
                subItem = subItem.NextSibling;
            }
            return subItem.Column;
        }

        /// <summary>
        /// The cell where item index of node's branch is shown (index -1: the item node hangs
        /// from); not valid when an ancestor is collapsed. singleColumnRow is its row in the single
        /// column view, -1 when it has none. node moves on to the next node of the same branch.
        /// </summary>
        private VirtualTreeCoordinate EnumAbsoluteIndices(int index, ref TREENODE node, out int singleColumnRow)
        {
            TREENODE tn = node;
            // node moves on first, so the caller can loop over a branch's nodes even when this
            // call returns (-1, -1).
            node = tn.NextNode;
            singleColumnRow = -1;
            int column = 0;
            bool inSubItem = false;
            if (index == -1)
            {
                if (tn.Parent == null)
                {
                    return new VirtualTreeCoordinate(-1, -1);
                }
                // For a sub item root, the item it hangs from is its owner, and its column is
                // recorded here.
                if (tn.SubItemRoot)
                {
                    column = SubItemColumn(tn);
                    inSubItem = true;
                    tn = tn.Parent;
                }
                index = tn.Index;
                tn = tn.Parent;
            }
            // row counts sub item rows and singleRow does not; both start as the item's row within
            // tn.
            int row = RowOfItem(tn, index, false);
            int singleRow = RowOfItem(tn, index, true);
            // Each step up adds the row where tn's item sits in its parent. Any collapsed ancestor
            // hides the item.
            while (tn.Parent != null)
            {
                if (!tn.Expanded)
                {
                    return new VirtualTreeCoordinate(-1, -1);
                }
                TREENODE parent = tn.Parent;
                if (tn.SubItemRoot)
                {
                    column += SubItemColumn(tn);
                    inSubItem = true;
                    // The rows of a complex sub item start on the owner's row; an expanded cell
                    // starts one row below it.
                    row += tn.ComplexSubItem ? 0 : 1;
                    tn = parent;
                    parent = tn.Parent;
                }
                else
                {
                    // tn's items come after its item's own row and that row's sub item rows.
                    row += 1 + tn.ImmedSubItemGain;
                    singleRow += RowOfItem(parent, tn.Index, true) + 1;
                }
                row += RowOfItem(parent, tn.Index, false);
                tn = parent;
            }
            // Items inside sub items have no row in the single-column view, so singleColumnRow
            // stays -1 for them.
            if (!inSubItem)
            {
                singleColumnRow = singleRow;
            }
            return new VirtualTreeCoordinate(row, column);
        }

        /// <summary>
        /// node's expansion grew by itemIncr rows and subItemIncr sub item rows: every ancestor
        /// that shows it gains them. Above a sub item root, the owner row's sub item gain is
        /// computed again and only that change goes on up.
        /// </summary>
        private void ChangeFullCountRecursive(TREENODE node, int itemIncr, int subItemIncr)
        {
            TREENODE parent;
            // The walk stops at the root, or as soon as nothing is left to pass up.
            while ((parent = node.Parent) != null && (itemIncr != 0 || subItemIncr != 0))
            {
                if (node.SubItemRoot)
                {
                    // AdjustSubItemGain returns the change in the owner row's gain; that change
                    // goes on up as sub item rows and not as items.
                    subItemIncr = parent.AdjustSubItemGain();
                    itemIncr = 0;
                    parent.FullSubItemGain += subItemIncr;
                }
                else
                {
                    parent.FullCount += itemIncr;
                    parent.FullSubItemGain += subItemIncr;
                    if (!parent.Expanded)
                    {
                        // The collapsed parent keeps its updated count but shows none of it, so no
                        // ancestor above it changes.
                        break;
                    }
                }
                node = parent;
            }
        }

        /// <summary>
        /// Links child into parent's child list, kept sorted by Index, starting after hint when
        /// hint comes before it. hint is left on child.
        /// </summary>
        private void InsertIndexedNode(TREENODE parent, TREENODE child, ref TREENODE hint)
        {
            // The hint is used only when it comes before child, so inserts made in ascending order
            // skip the scan from the first child.
            TREENODE previous = (hint != null && hint.Index < child.Index) ? hint : null;
            TREENODE next = (previous == null) ? parent.FirstChild : previous.NextSibling;
            // The scan stops at the first sibling whose Index is at least child's, so a sibling
            // with the same Index ends up after child.
            while (next != null && next.Index < child.Index)
            {
                previous = next;
                next = next.NextSibling;
            }
            child.NextSibling = next;
            if (previous == null)
            {
                parent.FirstChild = child;
            }
            else
            {
                previous.NextSibling = child;
            }
            child.Parent = parent;
            hint = child;
        }
        #endregion

        #region Expansion
        void ITree.ToggleExpansion(int row, int column)
        {
            this.ToggleExpansion(row, column);
        }

        /// <summary>
        /// Expands or collapses the cell. Column 0 toggles the item's own branch; another column of
        /// a multi-column branch toggles the sub item shown below the cell.
        /// </summary>
        protected void ToggleExpansion(int row, int column)
        {
            int relativeColumn = column;
            // TrackCell can reset relativeColumn to 0 when the row lies inside an expanded sub
            // item; the toggle then acts within that sub item's tree.
            ITEMPOSITION pos = this.TrackCell(row, ref relativeColumn);
            if (pos.IsBlank(relativeColumn))
            {
                return;
            }
            TREENODE parentNode = pos.ParentNode;
            TREENODE node = parentNode.GetChildNode(pos.Index);
            int itemIncr = 0;
            int subItemIncr;
            int change;
            if (relativeColumn == 0)
            {
                // An existing node with a branch is flipped, and its stored counts become the
                // change. Collapsing a node with FullCount 3 and no sub item rows gives itemIncr
                // -3.
                if (node != null && node.Branch != null)
                {
                    node.Expanded = !node.Expanded;
                    itemIncr = node.FullCount;
                    subItemIncr = node.ExpandedSubItemGain;
                    if (!node.Expanded)
                    {
                        itemIncr = -itemIncr;
                        subItemIncr = -subItemIncr;
                    }
                }
                else
                {
                    // With no node yet, ExpandTreeNode creates one; a null result leaves the tree
                    // unchanged.
                    node = this.ExpandTreeNode(parentNode, node, pos.Index, 0, true, out itemIncr, out subItemIncr);
                    if (node == null)
                    {
                        return;
                    }
                }
                change = itemIncr + subItemIncr;
                this.ChangeFullCountRecursive(node, itemIncr, subItemIncr);
            }
            else
            {
                SUBITEMNODE subItem = (node == null) ? null : node.SubItemAtColumn(relativeColumn);
                if (subItem != null)
                {
                    // The owner row's gain is recomputed below, so flipping the flag is enough
                    // here.
                    subItem.RootNode.Expanded = !subItem.RootNode.Expanded;
                }
                else
                {
                    TREENODE subRoot = this.ExpandTreeNode(parentNode, null, pos.Index, relativeColumn, false, out itemIncr, out subItemIncr);
                    if (subRoot == null)
                    {
                        return;
                    }
                    // An owner item with no node gets a TREENODE_Complex node that carries its sub
                    // items.
                    if (node == null)
                    {
                        TREENODE hint = null;
                        node = new TREENODE_Complex();
                        node.Index = pos.Index;
                        this.InsertIndexedNode(parentNode, node, ref hint);
                    }
                    // The sub item root hangs from the owner with Index -1, which is how
                    // EnumAbsoluteIndices recognises it.
                    subRoot.SubItemRoot = true;
                    subRoot.Index = -1;
                    subRoot.Parent = node;
                    subItem = new SUBITEMNODE();
                    subItem.Column = relativeColumn;
                    subItem.RootNode = subRoot;
                    SUBITEMNODE previous = node.FirstSubItem;
                    // The sub item list is kept ascending by Column.
                    if (previous == null || previous.Column > relativeColumn)
                    {
                        subItem.NextSibling = previous;
                        node.FirstSubItem = subItem;
                    }
                    else
                    {
                        while (previous.NextSibling != null && previous.NextSibling.Column < relativeColumn)
                        {
                            previous = previous.NextSibling;
                        }
                        subItem.NextSibling = previous.NextSibling;
                        previous.NextSibling = subItem;
                    }
                }
                // Only the change in the owner's gain is applied and passed up.
                change = node.AdjustSubItemGain();
                node.FullSubItemGain += change;
                this.ChangeFullCountRecursive(node, 0, change);
            }
            // Rows have moved, so any cached position is now stale.
            this.ClearPositionCache();

            if (this.ar != null)
            {
                // A redraw-off held back by DelayRedraw is announced before the count change is
                // raised.
                this.DelayTurnOffRedraw();
                this.ar(this, new ItemCountChangedEventArgs(this, row, column, change, row, 0, null, true));
            }
            // Only column 0 toggles change the single-column view, because it has no sub item
            // rows.
            if (relativeColumn == 0 && this.GetStateFlag(TreeStateFlags.FireSingleColumnItemCountChanged))
            {
                int singleColumnRow;
                TREENODE locateNode = parentNode;
                // A copy of parentNode is passed, because EnumAbsoluteIndices moves its ref node
                // on.
                this.EnumAbsoluteIndices(pos.Index, ref locateNode, out singleColumnRow);
                if (singleColumnRow != -1)
                {
                    this.DelayTurnOffSingleColumnRedraw();
                    // Only itemIncr is passed, because sub item rows are not part of the
                    // single-column view.
                    this.mySingleColumnView.myItemCountChanged(this.mySingleColumnView,
                        new ItemCountChangedEventArgs(this.mySingleColumnView, singleColumnRow, 0, itemIncr, singleColumnRow, 0, null, true));
                }
            }
        }
        #endregion

        /// <summary>
        /// Does what a branch asks through its OnBranchModification event.
        /// </summary>
        private void OnBranchModification(object sender, BranchModificationEventArgs e)
        {
            // Each action goes to the tree member of the same name; other actions are ignored.
            switch (e.Action)
            {
                case BranchModificationAction.Redraw:
                    this.Redraw = e.Flag;
                    break;
                case BranchModificationAction.DelayRedraw:
                    this.DelayRedraw = e.Flag;
                    break;
                case BranchModificationAction.ListShuffle:
                    this.ListShuffle = e.Flag;
                    break;
                case BranchModificationAction.DelayListShuffle:
                    this.DelayListShuffle = e.Flag;
                    break;
                case BranchModificationAction.RemoveBranch:
                    this.RemoveBranch(e.Branch);
                    break;
            }
        }
    }
}
