/*
 * Implements the ITree members of the tree for column enumeration, redraw and list-shuffle
 * nesting, item visibility, and the creation, expansion and removal of the tree nodes that hold
 * branches. Each explicit ITree member forwards to a protected member of the same name, so both
 * paths run the same code. Redraw, DelayRedraw, ListShuffle and DelayListShuffle are nesting
 * counters (myRedrawCount, myDelayRedrawCount, myShuffleCount, myDelayShuffleCount) that work
 * together through the TurnOff state flags, so notifications go out and tracking runs only at the
 * outermost transitions. A shuffle captures tracked positions into myPositionManager and
 * myPositionHead when it first starts and hands them to az after the last end. ExpandTreeNode
 * builds nodes through CreateTreeNode and registers dynamic ones in myNodeTracker, and freeing a
 * node through DestroyTreeNode undoes that registration.
 */
namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.ConstrainedExecution;

    /// <summary>
    /// Class implementing the ITree interface
    /// </summary>
    public partial class VirtualTree : ITree
    {
        #region ColumnItemEnumeration Methods/Members
        /// <summary>
        /// Explicit ITree member; it only forwards to the protected overload below with the same
        /// arguments.
        /// </summary>
        ColumnItemEnumerator ITree.EnumerateColumnItems(int column, ColumnPermutation columnPermutation, bool returnBlankAnchors, int[] rowFilter, bool markExcludedFilterItems)
        {
            return this.EnumerateColumnItems(column, columnPermutation, returnBlankAnchors, rowFilter, markExcludedFilterItems);
        }

        /// <summary>
        /// Enumerate the branch items within the specified column only.
        /// </summary>
        /// <param name="column">The column to be enumerated</param>
        /// <param name="columnPermutation">defines an order in which to enumerate the column.</param>
        /// <param name="returnBlankAnchors">Whether or not blank cells should be returned as null. If this is false, no blank
        /// cells will be in the enumeration at all.</param>
        /// <param name="rowFilter">a list of absolute row indices indicating which rows to selectively enumerate. Can be null.</param>
        /// <param name="markExcludedFilterItems">If false, only the filtered items will be returned (this is the default behavior if
        /// <em>Redraw</em> is false. If true, <see cref="EnumeratedItem.ExcludedByRowFilter"/> will be true for non-filtered items,
        /// and <see cref="EnumeratedItem.RowFilterIndex"/> will be set to indicate how to arrange the result if you were trying
        /// to enumerate all of the filtered items again.</param>
        /// <selfdocumented/>
        protected ColumnItemEnumerator EnumerateColumnItems(int column, ColumnPermutation columnPermutation, bool returnBlankAnchors, int[] rowFilter, bool markExcludedFilterItems)
        {
            // Nothing is done here beyond building ColumnItemEnumeratorImpl with this tree and the
            // row-filter settings; the row-range overload below differs only in taking startRow
            // and endRow instead of a filter.
            return new ColumnItemEnumeratorImpl(this, column, columnPermutation, returnBlankAnchors, rowFilter, markExcludedFilterItems);
        }

        /// <summary>
        /// Explicit ITree member for the row-range form; forwards unchanged.
        /// </summary>
        ColumnItemEnumerator ITree.EnumerateColumnItems(int column, ColumnPermutation columnPermutation, bool returnBlankAnchors, int startRow, int endRow)
        {
            return this.EnumerateColumnItems(column, columnPermutation, returnBlankAnchors, startRow, endRow);
        }

        /// <summary>
        /// Enumerate the branch items within the specified column only.
        /// </summary>
        /// <param name="column">The column to be enumerated</param>
        /// <param name="columnPermutation">defines an order in which to enumerate the column.</param>
        /// <param name="returnBlankAnchors">Whether or not blank cells should be returned as null. If this is false, no blank
        /// cells will be in the enumeration at all.</param>
        /// <param name="startRow">the index of the row at which to begin the enumeration</param>
        /// <param name="endRow">the index of the last row to be enumerated</param>
        /// <selfdocumented/>
        protected ColumnItemEnumerator EnumerateColumnItems(int column, ColumnPermutation columnPermutation, bool returnBlankAnchors, int startRow, int endRow)
        {
            return new ColumnItemEnumeratorImpl(this, column, columnPermutation, returnBlankAnchors, startRow, endRow);
        }

        /// <summary>
        /// Given the absolute row nextStartRow, finds the branch that owns that row in the
        /// requested column and the longest run of relative rows [firstRelativeRow,
        /// lastRelativeRow] of that branch that appear one after another, then moves nextStartRow
        /// just past what it reports. When the cell is blank it either swaps in the anchor cell
        /// (returnBlankAnchors) or reports only trailingBlanks, with branch null, both relative
        /// rows -1 and level -1. nextStartRow becomes -1 once the end of the tree is reached, which
        /// is how a caller knows to stop.
        /// </summary>
        private void EnumOrderedListItems(ref int nextStartRow, int column, ColumnPermutation permutation, bool returnBlankAnchors,
            out IBranch branch, out int treeColumn, out int firstRelativeRow, out int lastRelativeRow,
            out int relativeColumn, out int level, out int trailingBlanks, out bool simpleCell)
        {
            // Defaults: no trailing blanks, and both column outputs start at the requested column;
            // treeColumn changes only when a blank is replaced by its anchor.
            trailingBlanks = 0;
            relativeColumn = column;
            treeColumn = column;
            // TrackCell takes relativeColumn by reference, so after this call relativeColumn holds
            // whatever column it leaves there, and the later IsBlank and SubItemAtColumn calls use
            // that value rather than the requested column.
            ITEMPOSITION itemPos = this.TrackCell(nextStartRow, ref relativeColumn);
            VirtualTree.TREENODE child;
            VirtualTree.TREENODE parentNode;
            parentNode = itemPos.ParentNode;
            // max is the column count of the item that owns this row. Every run of a jagged
            // branch stops at the first row of another width.
            int max = parentNode.GetColumnCount(itemPos.Index);
            level = itemPos.Level;
            // attemptFill says whether a run of real rows will be reported; the blank handling
            // below clears it when only blanks are to be skipped.
            bool attemptFill = true;
            bool jagged = parentNode.JaggedColumns;
            BlankExpansionData bed;
            if (itemPos.IsBlank(relativeColumn))
            {
                // Done if the first row == our column count (that means we are past the end
                // of the item at the row identified by this row's index). Otherwise, we
                // return the blank cell and the next time will normalize to the next item.
                if (relativeColumn >= max)
                {
                    child = null;
                    // Anchor search: with a permutation, the blank's permuted position and the
                    // last real column (max - 1) give the expansion data, and its AnchorColumn is
                    // mapped back through GetNativeColumn; AnchorColumn -1 means there is no
                    // anchor. Without a permutation the last real column is used, e.g. max 3 and
                    // column 5 give relativeColumn = treeColumn = 2.
                    if (returnBlankAnchors)
                    {
                        if (permutation != null)
                        {
                            bed = permutation.GetColumnExpansion(permutation.GetPermutedColumn(relativeColumn), max - 1);
                            if (bed.AnchorColumn == -1)
                            {
                                attemptFill = false;
                            }
                            else
                            {
                                relativeColumn = treeColumn = permutation.GetNativeColumn(bed.AnchorColumn);
                            }
                        }
                        else
                        {
                            relativeColumn = treeColumn = max - 1;
                        }
                        if (attemptFill)
                        {
                            // The row is tracked again at the anchor column because that cell can
                            // belong to a different branch; if it is still blank nothing is
                            // filled, otherwise parentNode, level and jagged are refreshed from
                            // the new position.
                            itemPos = this.TrackCell(nextStartRow, ref relativeColumn);
                            if (itemPos.IsBlank(relativeColumn))
                            {
                                attemptFill = false;
                            }
                            else
                            {
                                parentNode = itemPos.ParentNode;
                                level = itemPos.Level;
                                jagged = parentNode.JaggedColumns;
                            }
                        }
                    }
                    else
                    {
                        attemptFill = false;
                    }
                    // Blank-only result, marked by level -1. The rows to skip are the item's
                    // remaining sub item rows when its child node exists under a parent with
                    // expanded sub item gain, else a single row. Example: ImmedSubItemGain 2 and
                    // SubItemOffset 0 give trailingBlanks 3, and nextStartRow advances by 3.
                    if (attemptFill == false)
                    {
                        level = -1;
                        if (parentNode.ExpandedSubItemGain != 0 && (child = parentNode.GetChildNode(itemPos.Index)) != null)
                        {
                            trailingBlanks = child.ImmedSubItemGain - itemPos.SubItemOffset + 1;
                            nextStartRow += trailingBlanks;
                        }
                        else
                        {
                            trailingBlanks = 1;
                            nextStartRow = nextStartRow + 1;
                        }
                    }
                }
                else
                {
                    // An expanded item with more complex columns beneath it than this one displays
                    attemptFill = false;
                    // This path reads child with no null test, so it relies on a row in this case
                    // having a child node whose ImmedSubItemGain supplies the skip count, worked
                    // out the same way as above.
                    child = parentNode.GetChildNode(itemPos.Index);
                    // Column 0 keeps the item's level; only other columns are flagged as blank
                    // with -1.
                    if (relativeColumn != 0)
                    {
                        level = -1;
                    }
                    trailingBlanks = child.ImmedSubItemGain - itemPos.SubItemOffset + 1;
                    nextStartRow += trailingBlanks;
                }
                // Uses >= so a skip that runs past the last row still ends the enumeration.
                if (nextStartRow >= this.myRootNode.TotalCount)
                {
                    nextStartRow = -1;
                }
            }

            if (attemptFill == true)
            {
                // Start by assuming the run reaches the branch's last item; the child scan and
                // jagged checks below can only shorten it.
                lastRelativeRow = parentNode.ImmedCount - 1;
                int nestedIndent = 0;
                branch = parentNode.Branch;
                firstRelativeRow = itemPos.Index;
                trailingBlanks = 0;
                int lastIndex = itemPos.Index;
                // Skips children above the starting row; the scan relies on sibling lists being in
                // ascending Index order, which is how ExpandTreeNode links new children.
                for (child = parentNode.FirstChild; child != null; child = child.NextSibling)
                {
                    if (itemPos.Index <= child.Index)
                    {
                        // From the first child at or below the start row, each child either ends
                        // the run or is passed over; when none ends it, child becomes null and the
                        // run keeps lastRelativeRow = ImmedCount - 1.
                        for (; child != null; child = child.NextSibling)
                        {
                            if (jagged)
                            {
                                // Easy design to break, but it asserts validity
                                int childIndex = child.Index;
                                // Checks the rows between the last checked row and this child; the
                                // first row whose column count differs from max ends the run on
                                // the row before it. Example: start row 3, rows 4 and 5 with max
                                // columns and row 6 with fewer give lastRelativeRow 5.
                                for (int rowIndex = lastIndex + 1; rowIndex <= childIndex; ++rowIndex)
                                {
                                    if (parentNode.GetColumnCount(rowIndex) != max)
                                    {
                                        lastRelativeRow = lastIndex = rowIndex - 1;
                                        // childIndex is set to -1 to tell the check below that
                                        // the run was cut short, so the outer loop stops with
                                        // child set to null.
                                        childIndex = -1;
                                        break;
                                    }
                                }
                                if (childIndex == -1)
                                {
                                    child = null;
                                    break;
                                }
                                lastIndex = childIndex;
                            }
                            // A complex sub item in this column shows its own items from the
                            // child's row on, so the run ends above that row and the next call
                            // starts inside the sub item.
                            SUBITEMNODE complexItem = (relativeColumn == 0 || child.Index == itemPos.Index) ? null : child.SubItemAtColumn(relativeColumn);
                            // Only an expanded complex sub item that has rows ends the run here; a
                            // collapsed or empty one leaves the rows continuous.
                            if (complexItem != null && complexItem.RootNode.ComplexSubItem && complexItem.RootNode.Expanded && complexItem.RootNode.TotalCount > 0)
                            {
                                lastRelativeRow = child.Index - 1;
                                child = null;
                                break;
                            }
                            int subItemGain = child.ImmedSubItemGain;
                            // A child that is expanded with items, or that has sub item rows, puts
                            // extra rows right below its own row, so the run ends on that child's
                            // row and trailingBlanks records its sub item rows. Example: a child
                            // at relative row 7 with ImmedSubItemGain 2 gives lastRelativeRow 7
                            // and trailingBlanks 2.
                            if (child.Expanded && child.ImmedCount > 0 || subItemGain > 0)
                            {
                                lastRelativeRow = child.Index;
                                trailingBlanks = subItemGain;
                                break;
                            }
                            // Children that do not end the run still add their subItemGain to
                            // nestedIndent, which is added to the row advance below.
                            nestedIndent = nestedIndent + subItemGain;
                        }
                        break;
                    }
                }

                // Rows after the last checked child, or after the start row when no child was
                // checked, still need the jagged width test before the run can reach
                // lastRelativeRow.
                if (jagged && lastIndex < lastRelativeRow)
                {
                    for (int rowIndex = lastIndex + 1; rowIndex <= lastRelativeRow; ++rowIndex)
                    {
                        if (parentNode.GetColumnCount(rowIndex) != max)
                        {
                            lastRelativeRow = rowIndex - 1;
                            break;
                        }
                    }
                }

                // Advance past the reported rows: firstRelativeRow 2, lastRelativeRow 5 and
                // nestedIndent 0 grow nextStartRow by 4.
                nextStartRow = nextStartRow + (lastRelativeRow - firstRelativeRow + nestedIndent + 1);
                // A non-null child means the run stopped on a child's row, so its sub item rows
                // are skipped too; in a non-zero column whose sub item is an expanded simple
                // (non-complex) subtree with rows, that skip is taken back so the next call lands
                // on those rows. Example: ImmedSubItemGain 3 adds 3, then removes 3 again in that
                // case.
                if (child != null)
                {
                    nextStartRow += child.ImmedSubItemGain;
                    if (relativeColumn != 0)
                    {
                        SUBITEMNODE subItem = child.SubItemAtColumn(relativeColumn);
                        if (subItem != null)
                        {
                            VirtualTree.TREENODE testChild = subItem.RootNode;
                            if (!testChild.ComplexSubItem && testChild.Expanded && testChild.TotalCount > 0)
                            {
                                nextStartRow -= child.ImmedSubItemGain;
                            }
                        }
                    }
                }
                // simpleCell is worked out only for level 0 when the tree supports multiple
                // columns; every other case reports false. The last branch tests the requested
                // column, not relativeColumn.
                if (level == 0 && this.MultiColumnSupport)
                {
                    if (!parentNode.MultiColumn)
                    {
                        simpleCell = parentNode.InSubItemColumn && parentNode.NoChildExpansion;
                    }
                    else if (column == 0)
                    {
                        simpleCell = parentNode.NoChildExpansion;
                    }
                    else
                    {
                        simpleCell = !itemPos.IsExpanded(column) && !itemPos.IsExpandable(column);
                    }
                }
                else
                {
                    simpleCell = false;
                }
                // End test against TotalCount; -1 tells the caller there is nothing more to
                // enumerate.
                if (nextStartRow == this.myRootNode.TotalCount)
                {
                    nextStartRow = -1;
                }
            }
            else
            {
                // No run: callers get only trailingBlanks and the new nextStartRow, with branch
                // null and both rows -1.
                branch = null;
                simpleCell = false;
                firstRelativeRow = lastRelativeRow = -1;
            }
        }

        /// <summary>
        /// Single-column form of the walk above, with no blanks, jagged widths or sub items: the
        /// run from the tracked row extends to the first later child that is expanded with items
        /// (inclusive) or to the branch's last item, and nextStartRow moves past it. Example: start
        /// relative row 0, ImmedCount 10 and an expanded child with items at row 4 give rows 0 to 4
        /// and nextStartRow += 5.
        /// </summary>
        private void EnumSingleColumnOrderedListItems(ref int nextStartRow,
            out IBranch branch, out int firstRelativeRow, out int lastRelativeRow, out int level)
        {
            VirtualTree.ITEMPOSITION pos = this.TrackSingleColumnRow(nextStartRow);
            VirtualTree.TREENODE child;
            VirtualTree.TREENODE parentNode = pos.ParentNode;
            level = pos.Level;
            lastRelativeRow = parentNode.ImmedCount - 1;
            branch = parentNode.Branch;
            firstRelativeRow = pos.Index;
            for (child = parentNode.FirstChild; child != null; child = child.NextSibling)
            {
                if (pos.Index <= child.Index)
                {
                    for (; child != null; child = child.NextSibling)
                    {
                        if (child.Expanded && child.ImmedCount > 0)
                        {
                            lastRelativeRow = child.Index;
                            break;
                        }
                    }
                    break;
                }
            }
            nextStartRow = nextStartRow + (lastRelativeRow - firstRelativeRow + 1);
            // This end test compares with myRootNode.FullCount rather than TotalCount; -1 ends the
            // enumeration.
            if (nextStartRow == this.myRootNode.FullCount)
            {
                nextStartRow = -1;
            }
        }

        #endregion

        #region Redraw Support
        bool ITree.Redraw { get { return this.Redraw; } set { this.Redraw = value; } }
        /// <include file='doc\VirtualTree.uex' path='docs/doc[@for="VirtualTree.Redraw"]/*'/>
        protected bool Redraw
        {
            // Redraw is on only while no turn-off is outstanding: each false raises myRedrawCount
            // and each true lowers it, so two nested false settings need two true settings before
            // Redraw reads true again.
            get { return this.myRedrawCount == 0; }
            set { this.SetRedraw(value, true, true); }
        }
        /// <summary>
        /// Applies one redraw request and decides which notifications go out; fireNormalEvent and
        /// fireSingleColumnEvent let DelayRedraw end a delay without raising them.
        /// </summary>
        private void SetRedraw(bool value, bool fireNormalEvent, bool fireSingleColumnEvent)
        {
            // While InExpansion is set (around the branch's GetObject call in ExpandTreeNode) the
            // request is dropped without touching the count, so a redraw toggle made inside that
            // call cannot unbalance it.
            if (this.GetStateFlag(TreeStateFlags.InExpansion)) return;
            if (value)
            {
                // Redraw = true?
                if (--this.myRedrawCount != 0) return;
            }
            else
            {
                bool delayApplied;
                // Turning off: each notification is suppressed when DelayTurnOffRedraw (for the
                // single column view, DelayTurnOffSingleColumnRedraw) returns true, or when redraw
                // was already off, i.e. the count is not 1 after the increment. Example: count 0
                // and both calls returning false give count 1, and both notifications go out with
                // false.
                delayApplied = this.DelayTurnOffRedraw();
                this.myRedrawCount++;
                if (delayApplied || myRedrawCount != 1)
                    fireNormalEvent = false;
                delayApplied = this.DelayTurnOffSingleColumnRedraw();
                if (delayApplied || myRedrawCount != 1)
                    fireSingleColumnEvent = false;
            }
            // aw is invoked only when non-null, and only for a transition that passed the checks
            // above.
            if (fireNormalEvent && this.aw != null)
            {
                aw(this, new SetRedrawEventArgs(value));
            }
            // The single column view is told only when FireSingleColumnOnSetRedraw is set;
            // SingleColumnTree is cast to SingleColumnView to reach its myOnSetRedraw.
            if (fireSingleColumnEvent && GetStateFlag(TreeStateFlags.FireSingleColumnOnSetRedraw))
            {
                ITree single = this.SingleColumnTree;
                ((SingleColumnView)single).myOnSetRedraw(single, new SetRedrawEventArgs(value));
            }
        }

        bool ITree.DelayRedraw { get { return this.DelayRedraw; } set { this.DelayRedraw = value; } }
        /// <include file='doc\VirtualTree.uex' path='docs/doc[@for="VirtualTree.DelayRedraw"]/*'/>
        protected bool DelayRedraw
        {
            // DelayRedraw reads true while at least one delay is outstanding.
            get { return myDelayRedrawCount > 0; }
            set
            {
                // Like SetRedraw, delay requests are ignored during InExpansion.
                if (this.GetStateFlag(TreeStateFlags.InExpansion)) return;

                bool fireOnRedraw, fireOnSingleRedraw;
                if (value == false)
                {
                    // Ending the last delay releases the redraw count taken when the first delay
                    // began. A TurnOff flag still set here suppresses the matching true
                    // notification and is cleared, so it does not carry over into the next delay.
                    if (--myDelayRedrawCount == 0)
                    {
                        fireOnRedraw = fireOnSingleRedraw = true;
                        if (this.GetStateFlag(TreeStateFlags.TurnOffRedraw))
                        {
                            fireOnRedraw = false;
                            this.SetStateFlag(TreeStateFlags.TurnOffRedraw, false);
                        }
                        if (this.GetStateFlag(TreeStateFlags.TurnOffSingleColumnRedraw))
                        {
                            fireOnSingleRedraw = false;
                            this.SetStateFlag(TreeStateFlags.TurnOffSingleColumnRedraw, false);
                        }
                        SetRedraw(true, fireOnRedraw, fireOnSingleRedraw);
                    }
                }
                else if (myDelayRedrawCount++ == 0)
                {
                    // Starting the first delay records in both TurnOff flags whether redraw was on
                    // (myRedrawCount 0), then raises the count directly rather than through
                    // SetRedraw, so no off notification is raised now.
                    this.SetStateFlag(TreeStateFlags.TurnOffRedraw | TreeStateFlags.TurnOffSingleColumnRedraw, myRedrawCount == 0);
                    myRedrawCount++;
                }
            }
        }

        #endregion

        #region Shuffle support

        bool ITree.DelayListShuffle { get { return DelayListShuffle; } set { DelayListShuffle = value; } }
        /// <include file='doc\VirtualTree.uex' path='docs/doc[@for="VirtualTree.DelayListShuffle"]/*'/>
        protected bool DelayListShuffle
        {
            get
            {
                return myDelayShuffleCount > 0;
            }
            set
            {
                if (value)
                {
                    // A shuffle begun before the delay keeps TurnOffShuffle set, so its after-step
                    // still runs once both the shuffle and the delay have ended.
                    myDelayShuffleCount++;
                }
                else
                {
                    // The end of the last delay runs the pending after-step only if no shuffle is
                    // still open and TurnOffShuffle was left set by a shuffle that ended during
                    // the delay. Example: ListShuffle true, DelayListShuffle true, ListShuffle
                    // false, DelayListShuffle false runs DoAfterListShuffle at that last step.
                    myDelayShuffleCount--;
                    if (myDelayShuffleCount == 0 && myShuffleCount == 0 && this.GetStateFlag(TreeStateFlags.TurnOffShuffle))
                    {
                        this.SetStateFlag(TreeStateFlags.TurnOffShuffle, false);
                        this.DoAfterListShuffle();
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the outermost shuffle begins. ay is invoked with a PositionManagerEventArgs
        /// that supplies arrays of PositionTracker; each tracker whose start row resolves to a
        /// trackable node is linked into a NODEPOSITIONTRACKER chain, and the rest are cleared to
        /// -1. The chain head and the argument object are kept for DoAfterListShuffle.
        /// </summary>
        private void DoBeforeListShuffle()
        {
            // DelayTurnOffRedraw is called even when no tracking follows.
            this.DelayTurnOffRedraw();
            // Tracking runs only when both ay and az are non-null; otherwise myPositionManager and
            // myPositionHead are left unchanged here.
            if (this.ay != null && this.az != null)
            {
                PositionManagerEventArgs pm = new PositionManagerEventArgs(this);
                NODEPOSITIONTRACKER pHead = null;
                NODEPOSITIONTRACKER pTail = null;
                try
                {
                    ay(this, pm);
                    TREENODE node;
                    int index, row, column;
                    int upperBound, lowerBound;
                    // Bounds come from GetLowerBound and GetUpperBound, so each array is walked in
                    // full whatever its lower bound.
                    foreach (PositionTracker[] tracking in pm)
                    {
                        upperBound = tracking.GetUpperBound(0);
                        lowerBound = tracking.GetLowerBound(0);
                        for (index = lowerBound; index <= upperBound; index++)
                        {
                            if (this.TrackPosition(ref tracking[index], out node, out row, out column))
                            {
                                // The first successful Add sets pHead and pTail; later Adds append
                                // through pTail by reference. A tracker whose Add returns false
                                // falls through and is cleared like one that cannot be tracked.
                                if (pHead != null)
                                {
                                    if (NODEPOSITIONTRACKER.Add(node, tracking, index, row, column, ref pTail))
                                    {
                                        continue;
                                    }
                                }
                                else if (NODEPOSITIONTRACKER.Add(node, tracking, index, row, column, ref pHead))
                                {
                                    pTail = pHead;
                                    continue;
                                }
                            }
                            ClearPositionTracker(ref tracking[index]);
                        }
                    }
                }
                catch
                {
                    // On failure the chain built so far is detached before the exception is
                    // rethrown.
                    if (pHead != null)
                    {
                        NODEPOSITIONTRACKER.DetachAll(ref pHead);
                    }
                    throw;
                }
                finally
                {
                    // Stored in finally, so both fields are set whether or not the tracking pass
                    // completed.
                    myPositionManager = pm;
                    myPositionHead = pHead;
                }
            }
        }

        /// <summary>
        /// Runs once the outermost shuffle and any delay are over, and does nothing without a
        /// stored manager. When az is non-null, UpdateEndPositions is given the chain and this
        /// tree, then az receives the same argument object ay filled. The finally detaches the
        /// chain and clears myPositionManager in every case, so the next shuffle starts empty.
        /// </summary>
        private void DoAfterListShuffle()
        {
            if (myPositionManager != null)
            {
                try
                {
                    if (this.az != null)
                    {
                        if (myPositionHead != null)
                        {
                            NODEPOSITIONTRACKER.UpdateEndPositions(myPositionHead, this);
                        }
                        this.az(this, myPositionManager);
                    }
                }
                finally
                {
                    NODEPOSITIONTRACKER.DetachAll(ref myPositionHead);
                    myPositionManager = null;
                }
            }
        }

        bool ITree.ListShuffle { get { return this.ListShuffle; } set { this.ListShuffle = value; } }
        /// <include file='doc\VirtualTree.uex' path='docs/doc[@for="VirtualTree.ListShuffle"]/*'/>
        protected bool ListShuffle
        {
            get { return myShuffleCount > 0; }
            set
            {
                // Only the first of nested shuffles captures positions, and not if TurnOffShuffle
                // is still set from a shuffle whose after-step is waiting on DelayListShuffle; the
                // earlier capture is then kept.
                if (value)
                {
                    myShuffleCount++;
                    if (myShuffleCount == 1 && !GetStateFlag(TreeStateFlags.TurnOffShuffle))
                    {
                        this.DoBeforeListShuffle();
                        this.SetStateFlag(TreeStateFlags.TurnOffShuffle, true);
                    }
                }
                else
                {
                    // The last end runs the after-step at once when no delay is open; otherwise
                    // TurnOffShuffle stays set and the DelayListShuffle setter runs it when the
                    // delay ends.
                    myShuffleCount--;
                    if (myShuffleCount == 0 && myDelayShuffleCount == 0)
                    {
                        SetStateFlag(TreeStateFlags.TurnOffShuffle, false);
                        DoAfterListShuffle();
                    }
                }
            }
        }

        private void ClearPositionTracker(ref PositionTracker tracker)
        {
            // A StartRow of -1 is what TrackPosition treats as untracked, so a cleared tracker is
            // skipped by any later tracking pass.
            tracker.EndRow = tracker.StartRow = -1;
        }

        /// <summary>
        /// Resolves a tracker's absolute StartRow and Column to the owning node, the relative row
        /// within it and the column relative to it. It returns false, with outputs null, -1 and 0,
        /// when StartRow is -1, at or past VisibleItemCount, or in a node marked NoTracking.
        /// </summary>
        private bool TrackPosition(ref PositionTracker tracker, out VirtualTree.TREENODE tnParent, out int relativeRow, out int relativeColumn)
        {
            relativeRow = -1;
            relativeColumn = 0;
            tnParent = null;
            int row = tracker.StartRow;
            if (row != -1 && row < this.VisibleItemCount)
            {
                int columnTrack = tracker.Column;
                ITEMPOSITION itemPos = TrackCell(row, ref columnTrack);
                if (!itemPos.ParentNode.NoTracking)
                {
                    tnParent = itemPos.ParentNode;
                    relativeRow = itemPos.Index;
                    relativeColumn = columnTrack;
                }
            }
            return tnParent != null;
        }
        #endregion

        #region Events
        bool ITree.IsItemVisible(int absIndex)
        {
            return this.IsItemVisible(absIndex);
        }

        /// <include file='doc\VirtualTree.uex' path='docs/doc[@for="VirtualTree.IsItemVisible"]/*'/>
        protected bool IsItemVisible(int absIndex)
        {
            // With no ax every item counts as visible; otherwise the result is whatever IsVisible
            // holds after ax returns.
            if (this.ax == null)
            {
                return true;
            }
            QueryItemVisibleEventArgs e = new QueryItemVisibleEventArgs(absIndex);
            ax(this, e);
            return e.IsVisible;
        }
        #endregion

        #region List Management
        void ITree.RemoveBranch(IBranch branch)
        {
            this.RemoveBranch(branch);
        }
        /// <include file='doc\VirtualTree.uex' path='docs/doc[@for="VirtualTree.RemoveBranch(VirtualTree.IBranch)"]/*'/>
        protected void RemoveBranch(IBranch branch)
        {
            // Every node showing this branch is reached through the chain starting at
            // LocateTrackedNode and following NextNode. For each, its row is found while it is
            // still attached, its rows are taken out of the counts, it is unlinked and freed, and
            // then the count or display change is raised. Removing the root clears Root and stops
            // the walk.
            VirtualTree.TREENODE nextNode = this.LocateTrackedNode(branch);

            VirtualTree.TREENODE node;
            int prevItemCount, prevSubItemGain;

            // Row positions are computed only when some notification will go out: listBox for the
            // single column view flags, multiCol when ar or ba is non-null.
            bool listBox = GetStateFlag(TreeStateFlags.FireSingleColumnItemCountChanged)
                | GetStateFlag(TreeStateFlags.FireSingleColumnOnDisplayDataChanged);
            bool multiCol = (ar != null) || (ba != null);

            bool maintainState = multiCol || listBox;
            while ((node = nextNode) != null)
            {
                int row, singleColumnRow;
                row = -1;
                singleColumnRow = -1;
                int absColumn = 0;

                // NextNode is read first because node is freed further down the loop.
                nextNode = node.NextNode;
                if (maintainState)
                {
                    VirtualTree.TREENODE locateNode = node;
                    // An invalid coordinate leaves row at -1, so no multi-column notification is
                    // raised for this node; singleColumnRow is tested against -1 the same way for
                    // the single column view.
                    VirtualTreeCoordinate coordinate = this.EnumAbsoluteIndices(-1, ref locateNode, out singleColumnRow);
                    if (coordinate.IsValid)
                    {
                        row = coordinate.Row;
                        absColumn = coordinate.Column;
                    }
                }

                prevItemCount = prevSubItemGain = 0;
                // Only an expanded node holds rows. Example: FullCount 10 and ExpandedSubItemGain
                // 2 are passed as -10 and -2 to ChangeFullCountRecursive, and the notification
                // below reports -12 rows at row.
                if (node.Expanded)
                {
                    prevItemCount = node.FullCount;
                    prevSubItemGain = node.ExpandedSubItemGain;
                    if ((prevItemCount + prevSubItemGain) > 0)
                    {
                        this.ChangeFullCountRecursive(node, -prevItemCount, -prevSubItemGain);
                    }
                }

                VirtualTree.TREENODE parent = node.Parent;
                if (parent != null)
                {
                    // A node without sub items is unlinked from its parent's child list; the
                    // predecessor walk expects node to be in that list.
                    if (node.FirstSubItem == null)
                    {
                        if (node == parent.FirstChild)
                        {
                            parent.FirstChild = node.NextSibling;
                        }
                        else
                        {
                            parent = parent.FirstChild;
                            while (parent.NextSibling != node)
                            {
                                parent = parent.NextSibling;
                            }
                            parent.NextSibling = node.NextSibling;
                        }
                        FreeRecursive(ref node);
                    }
                    else
                    {
                        // A node that owns sub items stays linked in its parent with those sub
                        // items; only its children are freed and it is marked collapsed. The
                        // parent variable is reused here as the iteration cursor.
                        VirtualTree.TREENODE tn = node.FirstChild;
                        while ((parent = tn) != null)
                        {
                            tn = parent.NextSibling;
                            FreeRecursive(ref parent);
                        }
                        node.FirstChild = null;
                        node.Expanded = false;
                    }
                }
                else
                {
                    // The root has no parent: the whole tree is dropped and the loop ends without
                    // raising any notification, leaving only the position cache to be cleared.
                    this.Root = null;
                    break;
                }

                if (maintainState)
                {
                    if (multiCol && row != -1)
                    {

                        // With no rows removed the change is a redraw of one row (VisibleElements)
                        // through ba; otherwise ar gets an item count change of -(prevItemCount +
                        // prevSubItemGain) at that row, after DelayTurnOffRedraw.
                        if ((prevItemCount + prevSubItemGain) == 0)
                        {
                            if (ba != null)
                            {
                                ba(this, new DisplayDataChangedEventArgs(this,
                                        VirtualTreeDisplayDataChanges.VisibleElements, row, absColumn, 1));
                            }
                        }
                        else if (ar != null)
                        {
                            this.DelayTurnOffRedraw();
                            ar(this, new ItemCountChangedEventArgs(
                                this, row, absColumn, -prevItemCount - prevSubItemGain, row, 0, null, true));
                        }
                    }
                    if (listBox && singleColumnRow != -1)
                    {
                        ITree singleColumn = SingleColumnTree;
                        // The single column view change uses prevItemCount alone, without sub item
                        // rows; the same redraw-or-count choice follows, each gated by its own
                        // state flag.
                        if (prevItemCount == 0)
                        {
                            if (GetStateFlag(TreeStateFlags.FireSingleColumnOnDisplayDataChanged))
                            {
                                ((SingleColumnView)singleColumn).myOnDisplayDataChanged(singleColumn,
                                    new DisplayDataChangedEventArgs(singleColumn, VirtualTreeDisplayDataChanges.VisibleElements, singleColumnRow, 0, 1));
                            }
                        }
                        else if (GetStateFlag(TreeStateFlags.FireSingleColumnItemCountChanged))
                        {
                            this.DelayTurnOffSingleColumnRedraw();
                            ((SingleColumnView)singleColumn).myItemCountChanged(singleColumn,
                                    new ItemCountChangedEventArgs(singleColumn, singleColumnRow, 0, -prevItemCount, singleColumnRow, 0, null, true));
                        }
                    }
                }
            }
            // Runs after every node is handled, including when the root was removed.
            this.ClearPositionCache();
        }

        /// <summary>
        /// Frees a subtree without recursion. pStart's Parent is cleared first so the upward climb
        /// stops at it. Each step unlinks and descends into the first remaining child, else into
        /// the first remaining sub item's root, and otherwise destroys the current node and climbs
        /// to its Parent, so a node is destroyed only after its children and sub items. Example: A
        /// with child B whose sub item root is C destroys C, then B, then A.
        /// </summary>
        private void FreeRecursive(ref TREENODE pStart)
        {
            if (pStart != null)
            {
                TREENODE tn = pStart;
                tn.Parent = null;
                TREENODE next;
                while (tn != null)
                {
                    next = tn.FirstChild;
                    if (next != null)
                    {
                        tn.FirstChild = next.NextSibling;
                        tn = next;
                    }
                    else if (tn.FirstSubItem != null)
                    {
                        SUBITEMNODE tnSub = tn.FirstSubItem;
                        tn.FirstSubItem = tnSub.NextSibling;
                        tn = tnSub.RootNode;
                    }
                    else
                    {
                        next = tn;
                        tn = next.Parent;
                        this.DestroyTreeNode(ref next);
                    }
                }
                pStart = null;
            }
        }
        /// <summary>
        /// Same walk, used when myPositionManager is set: trackers on each destroyed node are moved
        /// into ntDetached before the node is destroyed. With no manager, or when pStart is
        /// NoTracking or DefaultTracking, it falls back to the plain version; those flags are
        /// checked on pStart only.
        /// </summary>
        private void FreeRecursive(ref TREENODE pStart, ref NODEPOSITIONTRACKER_Dynamic ntDetached)
        {
            if (pStart != null)
            {
                if (myPositionManager == null || pStart.NoTracking || pStart.DefaultTracking)
                {
                    this.FreeRecursive(ref pStart);
                    return;
                }

                TREENODE tn = pStart;
                tn.Parent = null;
                TREENODE next;
                while (tn != null)
                {
                    next = tn.FirstChild;
                    if (next != null)
                    {
                        tn.FirstChild = next.NextSibling;
                        tn = next;
                    }
                    else if (tn.FirstSubItem != null)
                    {
                        SUBITEMNODE tnSub = tn.FirstSubItem;
                        tn.FirstSubItem = tnSub.NextSibling;
                        tn = tnSub.RootNode;
                    }
                    else
                    {
                        next = tn;
                        tn = next.Parent;
                        if (next.FirstPositionTracker != null)
                        {
                            NODEPOSITIONTRACKER_Dynamic.DetachTrackers(ref next.FirstPositionTracker, ref ntDetached);
                        }
                        this.DestroyTreeNode(ref next);
                    }
                }
                pStart = null;
            }
        }

        /// <summary>
        /// Undoes the setup done when the node was built: the handler removal works with a new
        /// delegate because delegates with the same target and method compare equal. Only dynamic
        /// nodes are added to the tracker by ExpandTreeNode, so only they are removed. Remaining
        /// position trackers are told through OnParentNodeDeleted, and the caller's reference is
        /// set to null.
        /// </summary>
        private void DestroyTreeNode(ref TREENODE tn)
        {
            if (tn.Branch != null)
            {
                tn.Branch.OnBranchModification -= new BranchModificationEventHandler(this.OnBranchModification);
                if (tn.Dynamic)
                {
                    this.RemoveTrackedNode(tn.Branch, tn);
                }
            }
            if (tn.FirstPositionTracker != null)
            {
                tn.FirstPositionTracker.OnParentNodeDeleted();
            }
            tn = null;
        }

        private TrackedTreeNodeCollection NodeTracker
        {
            get
            {
                // Created on first use. RemoveTrackedNode reads the field directly, and
                // LocateTrackedNode finds nothing while it is null.
                if (myNodeTracker == null)
                {
                    myNodeTracker = new TrackedTreeNodeCollection();
                }
                return myNodeTracker;
            }
        }
        /// <summary>
        /// Reads myNodeTracker directly, so it expects the collection to exist, as it does once
        /// AddTrackedNode has run.
        /// </summary>
        private void RemoveTrackedNode(IBranch branch, VirtualTree.TREENODE tn)
        {
            myNodeTracker.Remove(branch, tn);
        }
        private void AddTrackedNode(IBranch branch, VirtualTree.TREENODE tn)
        {
            this.NodeTracker.Add(branch, tn);
        }
        /// <summary>
        /// Returns null when no node was ever tracked, so RemoveBranch then only clears the
        /// position cache.
        /// </summary>
        private VirtualTree.TREENODE LocateTrackedNode(IBranch branch)
        {
            return this.myNodeTracker == null ? null : this.myNodeTracker[branch];
        }
        /// <summary>
        /// Picks the TREENODE variant from three choices: Tracked when the features require a
        /// dynamic node, Updatable when they require update calls, and the shape, which is Multi
        /// for a multi-column branch, the plain type when the tree lacks multi-column support,
        /// Single under a parent that is not multi-column and Complex under one that is. It then
        /// sets flags, subscribes to OnBranchModification and, given startNode, puts the new node
        /// in startNode's place.
        /// </summary>
        private static VirtualTree.TREENODE CreateTreeNode(VirtualTree.TREENODE startNode, IBranch branch,
            VirtualTree tree, bool allowMultiColumn, bool inSubItemColumn, bool multiColumnParent)
        {
            BranchFeatures features = branch.Features;
            VirtualTree.TREENODE tn;
            bool dynamic = VirtualTree.TREENODE.RequireDynamic(features);
            bool multiSupport = tree.MultiColumnSupport;
            // A branch counts as multi-column only if the tree supports it, the caller allows it
            // and the branch is an IMultiColumnBranch with more than one column; ColumnCount 1
            // gives a non-multi node.
            allowMultiColumn &= multiSupport;
            bool multiBranch = false;
            if (allowMultiColumn)
            {
                IMultiColumnBranch multi = branch as IMultiColumnBranch;
                multiBranch = multi != null && multi.ColumnCount > 1;
            }
            if (dynamic)
            {
                if (VirtualTree.TREENODE.RequireUpdatable(features))
                {
                    tn = !multiBranch ? (!multiSupport
                        ? new VirtualTree.TREENODE_Tracked_Updatable()
                        : (!multiColumnParent
                        ? new VirtualTree.TREENODE_Single_Tracked_Updatable()
                        : new VirtualTree.TREENODE_Complex_Tracked_Updatable()))
                        : new VirtualTree.TREENODE_Multi_Tracked_Updatable();
                }
                else
                {
                    tn = !multiBranch ? (!multiSupport
                        ? new VirtualTree.TREENODE_Tracked()
                        : (!multiColumnParent
                        ? new VirtualTree.TREENODE_Single_Tracked()
                        : new VirtualTree.TREENODE_Complex_Tracked()))
                        : new VirtualTree.TREENODE_Multi_Tracked();
                }
            }
            else if (VirtualTree.TREENODE.RequireUpdatable(features))
            {
                tn = !multiBranch ? (!multiSupport
                    ? new VirtualTree.TREENODE_Updatable()
                    : (!multiColumnParent ? new VirtualTree.TREENODE_Single_Updatable()
                    : new VirtualTree.TREENODE_Complex_Updatable())) : new VirtualTree.TREENODE_Multi_Updatable();
            }
            else
            {
                // In the plain, non-dynamic, non-updatable Complex case an existing startNode is
                // reused as the result, which skips the hand-over below.
                tn = !multiBranch ? (!multiSupport
                    ? new VirtualTree.TREENODE()
                    : (!multiColumnParent ? new VirtualTree.TREENODE_Single()
                        : startNode == null ? new VirtualTree.TREENODE_Complex() : startNode)
                    ) : new VirtualTree.TREENODE_Multi();
            }
            tn.Branch = branch;
            tn.SetFlags(features);
            tn.MultiColumn = multiBranch;
            tn.AllowMultiColumnChildren = allowMultiColumn;
            tn.InSubItemColumn = inSubItemColumn;
            // UpdateCounter is copied from the branch only for nodes that call update.
            if (tn.CallUpdate)
            {
                tn.UpdateCounter = branch.UpdateCounter;
            }

            // Subscribed for every node returned, including a reused startNode; DestroyTreeNode
            // removes it.
            branch.OnBranchModification += new BranchModificationEventHandler(tree.OnBranchModification);
            // The new node takes over startNode's sub item list and both sub item gains, each sub
            // item root is re-parented to it, and it is spliced into startNode's spot in the
            // sibling list. startNode must have a Parent and be in that parent's child list, or
            // the predecessor loop runs off the end of the list.
            if (startNode != null && startNode != tn)
            {
                VirtualTree.SUBITEMNODE subItem = startNode.FirstSubItem;
                tn.FirstSubItem = subItem;
                tn.ImmedSubItemGain = startNode.ImmedSubItemGain;
                tn.FullSubItemGain = startNode.FullSubItemGain;
                while (subItem != null)
                {
                    subItem.RootNode.Parent = tn;
                    subItem = subItem.NextSibling;
                }

                VirtualTree.TREENODE parentIterator = null;
                for (VirtualTree.TREENODE nodeIterator = startNode.Parent.FirstChild;
                    nodeIterator != startNode; nodeIterator = nodeIterator.NextSibling)
                {
                    parentIterator = nodeIterator;
                }
                // No predecessor means startNode was first, so the parent's FirstChild moves to
                // the new node.
                if (parentIterator == null)
                {
                    startNode.Parent.FirstChild = tn;
                    tn.NextSibling = startNode.NextSibling;
                }
                else
                {
                    parentIterator.NextSibling = tn;
                    tn.NextSibling = startNode.NextSibling;
                }
            }
            return tn;
        }

        /// <summary>
        /// Column 0 asks for a PrimaryBranch, other columns for a SubItemRootBranch, and the
        /// options are discarded. This overload goes through the wrapper that also expands initial
        /// complex sub items; the next one only reports whether that is needed.
        /// </summary>
        private VirtualTree.TREENODE ExpandTreeNode(VirtualTree.TREENODE parentNode, VirtualTree.TREENODE startNode, int row, int column, bool insertNewChild, out int itemIncr, out int subItemIncr)
        {
            ExpansionOptions dummy;
            return this.ExpandTreeNode(parentNode, startNode, row, column, (column == 0) ? ObjectStyle.PrimaryBranch : ObjectStyle.SubItemRootBranch, insertNewChild, out dummy, out itemIncr, out subItemIncr);
        }
        private VirtualTree.TREENODE ExpandTreeNode(VirtualTree.TREENODE parentNode, VirtualTree.TREENODE startNode, int row, int column, bool insertNewChild, out int itemIncr, out bool requireInitialSubItemExpansion)
        {
            ExpansionOptions dummy;
            return this.ExpandTreeNode(parentNode, startNode, row, column, (column == 0) ? ObjectStyle.PrimaryBranch : ObjectStyle.SubItemRootBranch, insertNewChild, out dummy, out itemIncr, out requireInitialSubItemExpansion);
        }
        /// <summary>
        /// Wraps the core expansion and, for a new multi-column node with complex columns, expands
        /// those sub items at once. subItemIncr is passed on as an out argument, so whatever
        /// ExpandInitialComplexSubItems had written before a failure is still added to
        /// FullSubItemGain in the finally. The bare catch covers thrown objects not derived from
        /// Exception; both handlers collapse the node and rethrow.
        /// </summary>
        private VirtualTree.TREENODE ExpandTreeNode(VirtualTree.TREENODE parentNode, VirtualTree.TREENODE startNode, int row, int column, ObjectStyle branchStyle, bool insertNewChild, out ExpansionOptions expansionOptions, out int itemIncr, out int subItemIncr)
        {
            subItemIncr = 0;
            bool requireInitialSubItemExpansion;
            TREENODE result = this.ExpandTreeNode(parentNode, startNode, row, column, branchStyle, insertNewChild, out expansionOptions, out itemIncr, out requireInitialSubItemExpansion);
            if (result != null && requireInitialSubItemExpansion)
            {
                try
                {
                    this.ExpandInitialComplexSubItems(result as TREENODE_Multi, out subItemIncr);
                }
                catch (Exception)
                {
                    // The failure goes to the caller. The node is left collapsed, as the counts
                    // of the nodes above it do not hold its rows.
                    result.Expanded = false;
                    throw;
                }
                catch
                {
                    result.Expanded = false;
                    throw;
                }
                finally
                {
                    result.FullSubItemGain += subItemIncr;
                }
            }
            return result;
        }
        /// <summary>
        /// Core expansion: asks the parent's branch for the object at (row, column) in the given
        /// style and, when it is an IBranch, builds an expanded node whose ImmedCount and FullCount
        /// start at the branch's VisibleItemCount, also returned as itemIncr. Otherwise returns
        /// null with itemIncr 0.
        /// </summary>
        private VirtualTree.TREENODE ExpandTreeNode(VirtualTree.TREENODE parentNode, VirtualTree.TREENODE startNode,
            int row, int column, ObjectStyle branchStyle,
            bool insertNewChild, out ExpansionOptions expansionOptions, out int itemIncr, out bool requireInitialSubItemExpansion)
        {
            VirtualTree.TREENODE newNode, preSibling, tnChild;
            VirtualTree.TREENODE result = null;
            IBranch branch;
            try
            {
                // InExpansion is set only around GetObject and cleared in finally even if it
                // throws, so Redraw and DelayRedraw requests made during that call are ignored.
                this.SetStateFlag(TreeStateFlags.InExpansion, true);
                int options = 0;
                branch = parentNode.Branch.GetObject(row, column, branchStyle, ref options) as IBranch;
                expansionOptions = (ExpansionOptions)options;
            }
            finally
            {
                this.SetStateFlag(TreeStateFlags.InExpansion, false);
            }
            itemIncr = 0;
            requireInitialSubItemExpansion = false;
            result = null;
            if (branch != null)
            {
                itemIncr = branch.VisibleItemCount;
                // allowMultiColumn is always true here; only the tree's support and the branch's
                // column count decide the multi-column shape.
                bool allowMultiColumn = true;
                newNode = VirtualTree.CreateTreeNode(startNode, branch, this, allowMultiColumn, parentNode.InSubItemColumn, parentNode.MultiColumn);
                newNode.Index = row;
                newNode.ImmedCount = newNode.FullCount = itemIncr;
                // A multi-column node with complex columns needs its sub items expanded; this
                // method only reports that through requireInitialSubItemExpansion.
                if (allowMultiColumn && newNode.MultiColumn && newNode.ComplexColumns)
                {
                    requireInitialSubItemExpansion = true;
                }
                newNode.Expanded = true;
                // Recursion stays allowed unless the branch returned BlockRecursion in its
                // options.
                newNode.AllowRecursion = (expansionOptions & ExpansionOptions.BlockRecursion) == 0;
                newNode.UpdateDelayed = false;
                newNode.Parent = parentNode;
                if (newNode.Dynamic)
                {
                    this.AddTrackedNode(branch, newNode);
                }

                result = newNode;

                // Links the node into the parent's child list in Index order, unless startNode was
                // given, in which case CreateTreeNode has already put it in startNode's place.
                // Example: children at 1, 4 and 7 with row 5 put it between 4 and 7; row 0 makes
                // it FirstChild ahead of 1; a child with the same Index stays before it.
                if (insertNewChild && startNode == null)
                {
                    tnChild = parentNode.FirstChild;
                    preSibling = null;
                    if (tnChild != null)
                    {
                        while (row >= tnChild.Index && (tnChild = (preSibling = tnChild).NextSibling) != null);
                        if (preSibling != null)
                        {
                            preSibling.NextSibling = newNode;
                        }
                        else
                        {
                            parentNode.FirstChild = newNode;
                        }
                        newNode.NextSibling = tnChild;
                    }
                    else
                    {
                        parentNode.FirstChild = newNode;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Expands every complex sub item column of every row of a new multi-column node. The first
        /// pass counts complex columns from column 1 so the array can be sized, the second fills it
        /// in ascending order. For each row, the first sub item branch found creates a
        /// TREENODE_Complex holder for that row, inserted through InsertIndexedNode, and each sub
        /// item root is hung on it as a SUBITEMNODE in column order. totalIncrease sums the sub
        /// item gain added across all rows.
        /// </summary>
        private void ExpandInitialComplexSubItems(TREENODE_Multi tn, out int totalIncrease)
        {
            IMultiColumnBranch owner = tn.Branch as IMultiColumnBranch;
            // Without IMultiColumnBranch the column count is taken as 1 and nothing is expanded.
            int columns = owner == null ? 1 : owner.ColumnCount;
            totalIncrease = 0;
            if (columns > 1)
            {
                int i;
                int complexCount = 0;
                for (i = 1; i < columns; ++i)
                {
                    if ((tn.SubItemStyle(i) & SubItemCellStyles.Complex) != 0)
                    {
                        ++complexCount;
                    }
                }
                if (complexCount > 0)
                {
                    int[] complexColumns = new int[complexCount];
                    bool jagged = tn.JaggedColumns;
                    int fullCount = tn.FullCount;
                    // max is the last column index; for jagged branches it is recomputed per row.
                    // Example: a row whose GetJaggedColumnCount is 3 gives max 2, so complex
                    // columns 3 and above are skipped, and since the array is ascending the loop
                    // stops at the first of them.
                    int max = columns - 1;
                    complexCount = 0;
                    for (i = 1; i < columns; ++i)
                    {
                        if ((tn.SubItemStyle(i) & SubItemCellStyles.Complex) != 0)
                        {
                            complexColumns[complexCount] = i;
                            ++complexCount;
                        }
                    }
                    int row;
                    int dummy, dummy2;
                    SUBITEMNODE lastSubItem;
                    VirtualTree.TREENODE newNode, parent;
                    VirtualTree.TREENODE lastNode = null;
                    // lastNode is kept across rows and passed by reference to InsertIndexedNode
                    // each time a holder is created.
                    for (row = 0; row < fullCount; ++row)
                    {
                        lastSubItem = null;
                        parent = null;
                        if (jagged)
                        {
                            max = owner.GetJaggedColumnCount(row) - 1;
                        }
                        for (i = 0; i < complexCount; ++i)
                        {
                            if (jagged && complexColumns[i] > max)
                            {
                                break;
                            }
                            SUBITEMNODE subItem;
                            ExpansionOptions expansionOptions = (ExpansionOptions)0;
                            // Goes through the wrapper overload, so complex sub items nested
                            // inside a sub item branch are expanded as well; the item and sub item
                            // counts it returns are not used here.
                            newNode = ExpandTreeNode(tn, null, row, complexColumns[i], ObjectStyle.SubItemRootBranch,
                                false, out expansionOptions, out dummy, out dummy2);
                            if (newNode != null)
                            {
                                if (lastSubItem == null)
                                {
                                    parent = new VirtualTree.TREENODE_Complex();
                                    parent.Index = row;
                                    this.InsertIndexedNode(tn, parent, ref lastNode);
                                }
                                // A sub item root is not a row of its parent, so its Index is -1;
                                // it is marked ComplexSubItem unless the branch asked for
                                // UseAsSubItemExpansion. Its Parent is the row's holder, which
                                // lets FreeRecursive climb back from it.
                                newNode.SubItemRoot = true;
                                if ((expansionOptions & VirtualTree.ExpansionOptions.UseAsSubItemExpansion) == 0)
                                {
                                    newNode.ComplexSubItem = true;
                                }
                                newNode.Index = -1;
                                newNode.Parent = parent;
                                subItem = new VirtualTree.SUBITEMNODE();
                                subItem.Column = complexColumns[i];
                                subItem.RootNode = newNode;
                                // The first sub item of a row goes to the head of the holder's
                                // list and later ones after lastSubItem, keeping ascending column
                                // order.
                                if (lastSubItem == null)
                                {
                                    subItem.NextSibling = parent.FirstSubItem;
                                    parent.FirstSubItem = subItem;
                                }
                                else
                                {
                                    subItem.NextSibling = lastSubItem.NextSibling;
                                    lastSubItem.NextSibling = subItem;
                                }
                                lastSubItem = subItem;
                            }
                            if (parent != null)
                            {
                                // Once a holder exists, its gain is adjusted after every column,
                                // even one that yielded no branch; each returned increase goes
                                // both to the holder's FullSubItemGain and to totalIncrease, which
                                // the caller adds to tn.FullSubItemGain.
                                int increase = parent.AdjustSubItemGain();
                                parent.FullSubItemGain += increase;
                                totalIncrease += increase;
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
