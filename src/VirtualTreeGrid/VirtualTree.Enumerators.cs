/*
 * Walks one column of the tree as a series of runs, where a run is a stretch of consecutive rows
 * from one branch. NextRun fetches each run from the tree and moves myNextStartRow past it.
 * MoveNext then steps RowInBranch and RowInTree together until the run's last row, and fetches the
 * next run after that. When a row filter is given, MoveNext reads it as ascending tree rows. Rows
 * the filter leaves out are either returned marked as excluded or skipped, by restarting the run
 * search at the next filter row. The single-column subclass replaces only NextRun, so it reads
 * runs laid out without sub item rows.
 */
namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    public partial class VirtualTree
    {
        /// <summary>
        /// Enumerates the items of a column run by run, each run from EnumOrderedListItems.
        /// </summary>
        private class ColumnItemEnumeratorImpl : ColumnItemEnumerator
        {
            protected readonly VirtualTree myTree;
            /// <summary>
            /// Tree row where the next run starts; -1 ends the walk. NextRun reads it and moves it
            /// past the run it returns.
            /// </summary>
            protected int myNextStartRow;
            private readonly int myColumn;
            private readonly ColumnPermutation myPermutation;
            private readonly bool myReturnBlankAnchors;
            private readonly int[] myRowFilter;
            private readonly bool myMarkExcluded;
            private readonly int myStartRow;
            private readonly int myEndRow;
            private int myFilterIndex;
            /// <summary>
            /// Last RowInBranch of the current run; stepping stops there.
            /// </summary>
            private int myLastRelativeRow;
            private bool myInRun;
            private EnumeratedItem myCurrent;

            /// <summary>
            /// The start row comes from the filter: a null filter gives 0; an empty one gives -1,
            /// so the first MoveNext returns false; otherwise it is the first filter row. With
            /// filter {3, 7} the walk starts at row 3. The end row is int.MaxValue, so only the
            /// filter or the end of the tree stops it.
            /// </summary>
            public ColumnItemEnumeratorImpl(VirtualTree tree, int column, ColumnPermutation permutation, bool returnBlankAnchors, int[] rowFilter, bool markExcludedFilterItems)
                : this(tree, column, permutation, returnBlankAnchors, (rowFilter == null) ? 0 : (rowFilter.Length == 0) ? -1 : rowFilter[0], int.MaxValue)
            {
                this.myRowFilter = rowFilter;
                this.myMarkExcluded = markExcludedFilterItems;
            }

            public ColumnItemEnumeratorImpl(VirtualTree tree, int column, ColumnPermutation permutation, bool returnBlankAnchors, int startRow, int endRow)
            {
                this.myTree = tree;
                this.myColumn = column;
                this.myPermutation = permutation;
                this.myReturnBlankAnchors = returnBlankAnchors;
                this.myStartRow = startRow;
                this.myEndRow = endRow;
                // Reset runs here so that the first MoveNext begins at the start row.
                this.Reset();
            }

            public override EnumeratedItem Current
            {
                get { return this.myCurrent; }
            }

            public override void Reset()
            {
                // An empty tree starts at -1, which ends the walk on the first MoveNext.
                this.myNextStartRow = (this.myTree.myRootNode == null) ? -1 : this.myStartRow;
                this.myFilterIndex = 0;
                this.myInRun = false;
            }

            public override bool MoveNext()
            {
                while (true)
                {
                    // Inside a run, moving to the next item only advances both row counters.
                    if (this.myInRun && this.myCurrent.RowInBranch < this.myLastRelativeRow)
                    {
                        this.myCurrent.RowInBranch++;
                        this.myCurrent.RowInTree++;
                    }
                    else
                    {
                        this.myInRun = false;
                        if (this.myNextStartRow == -1 || this.myNextStartRow > this.myEndRow)
                        {
                            return false;
                        }
                        // runStart is saved here because NextRun moves myNextStartRow past the
                        // run, and StartRun does not set RowInTree.
                        int runStart = this.myNextStartRow;
                        if (!this.NextRun())
                        {
                            // A blank section: nothing to return.
                            continue;
                        }
                        this.myInRun = true;
                        this.myCurrent.RowInTree = runStart;
                    }
                    // A run can reach past the end row, so each item is checked against it.
                    if (this.myCurrent.RowInTree > this.myEndRow)
                    {
                        return false;
                    }
                    if (this.myRowFilter == null)
                    {
                        return true;
                    }
                    // This skips filter entries below the current row. With filter {3, 7} and
                    // current row 5, the index moves to the entry 7.
                    while (this.myFilterIndex < this.myRowFilter.Length && this.myRowFilter[this.myFilterIndex] < this.myCurrent.RowInTree)
                    {
                        ++this.myFilterIndex;
                    }
                    // Once every filter row is behind the current row, no later row can match.
                    if (this.myFilterIndex == this.myRowFilter.Length)
                    {
                        return false;
                    }
                    this.myCurrent.RowFilterIndex = this.myFilterIndex;
                    // Here the filter entry is at or above the current row, so any mismatch means
                    // the row lies between two filter rows.
                    this.myCurrent.ExcludedByRowFilter = this.myRowFilter[this.myFilterIndex] != this.myCurrent.RowInTree;
                    if (!this.myCurrent.ExcludedByRowFilter)
                    {
                        // The matched entry is used up, so the next row compares against the
                        // following entry.
                        ++this.myFilterIndex;
                        return true;
                    }
                    if (this.myMarkExcluded)
                    {
                        return true;
                    }
                    // Jump to the next filter row.
                    this.myInRun = false;
                    // The run search restarts at the filter row and the rows between are never
                    // visited. With filter {3, 7} and one run covering rows 3 to 10, row 3 is
                    // returned, row 4 is excluded, and the next run starts at row 7.
                    this.myNextStartRow = this.myRowFilter[this.myFilterIndex];
                }
            }

            /// <summary>
            /// Reads the run that starts at myNextStartRow and moves myNextStartRow past it;
            /// false for a blank section.
            /// </summary>
            protected virtual bool NextRun()
            {
                IBranch branch;
                int treeColumn, firstRelativeRow, lastRelativeRow, relativeColumn, level, trailingBlanks;
                bool simpleCell;
                // myNextStartRow goes in by ref and comes back past the run.
                this.myTree.EnumOrderedListItems(ref this.myNextStartRow, this.myColumn, this.myPermutation, this.myReturnBlankAnchors,
                    out branch, out treeColumn, out firstRelativeRow, out lastRelativeRow, out relativeColumn, out level, out trailingBlanks, out simpleCell);
                // StartRun returns false when no branch is given, which MoveNext treats as a blank
                // section.
                return this.StartRun(branch, firstRelativeRow, lastRelativeRow, relativeColumn, treeColumn, level, simpleCell);
            }

            protected bool StartRun(IBranch branch, int firstRelativeRow, int lastRelativeRow, int columnInBranch, int columnInTree, int level, bool simpleCell)
            {
                if (branch == null)
                {
                    return false;
                }
                // A fresh item resets RowFilterIndex and ExcludedByRowFilter. RowInTree is set
                // afterwards by MoveNext.
                this.myCurrent = new EnumeratedItem();
                this.myCurrent.Branch = branch;
                this.myCurrent.RowInBranch = firstRelativeRow;
                this.myCurrent.ColumnInBranch = columnInBranch;
                this.myCurrent.ColumnInTree = columnInTree;
                this.myCurrent.Level = level;
                this.myCurrent.SimpleCell = simpleCell;
                this.myLastRelativeRow = lastRelativeRow;
                return true;
            }
        }

        /// <summary>
        /// Enumerates column 0 by single column rows, each run from
        /// EnumSingleColumnOrderedListItems.
        /// </summary>
        private class SingleColumnItemEnumerator : ColumnItemEnumeratorImpl
        {
            /// <summary>
            /// Always column 0, with no permutation and no blank anchors.
            /// </summary>
            public SingleColumnItemEnumerator(VirtualTree tree, int[] rowFilter, bool markExcludedFilterItems)
                : base(tree, 0, null, false, rowFilter, markExcludedFilterItems)
            {
            }

            public SingleColumnItemEnumerator(VirtualTree tree, int startRow, int endRow)
                : base(tree, 0, null, false, startRow, endRow)
            {
            }

            protected override bool NextRun()
            {
                IBranch branch;
                int firstRelativeRow, lastRelativeRow, level;
                this.myTree.EnumSingleColumnOrderedListItems(ref this.myNextStartRow, out branch, out firstRelativeRow, out lastRelativeRow, out level);
                // Both columns are 0 and SimpleCell is false, because single-column rows have no
                // other columns.
                return this.StartRun(branch, firstRelativeRow, lastRelativeRow, 0, 0, level, false);
            }
        }
    }
}
