namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    /// <summary>
    /// The display order of the native columns. Hidden columns have no display column.
    /// </summary>
    public class ColumnPermutation
    {
        private readonly int[] myNativeColumns;
        private readonly int[] myPermutedColumns;

        /// <summary>
        /// Creates the permutation.
        /// </summary>
        /// <param name="nativeColumnCount">The number of native columns.</param>
        /// <param name="displayOrder">The native column shown in each display column; a native
        /// column missing here is hidden.</param>
        public ColumnPermutation(int nativeColumnCount, int[] displayOrder)
        {
            this.myNativeColumns = (int[])displayOrder.Clone();
            this.myPermutedColumns = new int[nativeColumnCount];
            for (int i = 0; i < nativeColumnCount; ++i)
            {
                this.myPermutedColumns[i] = -1;
            }
            for (int i = 0; i < displayOrder.Length; ++i)
            {
                this.myPermutedColumns[displayOrder[i]] = i;
            }
        }

        /// <summary>
        /// The display column of a native column, -1 when it is hidden.
        /// </summary>
        public int GetPermutedColumn(int nativeColumn)
        {
            return this.myPermutedColumns[nativeColumn];
        }

        /// <summary>
        /// The native column shown in a display column.
        /// </summary>
        public int GetNativeColumn(int permutedColumn)
        {
            return this.myNativeColumns[permutedColumn];
        }

        /// <summary>
        /// The display column that anchors a cell of a row whose last native column is
        /// lastNativeColumn: the column itself when it holds a cell, else the nearest display
        /// column to its left that does, else the nearest to its right, else -1.
        /// </summary>
        public BlankExpansionData GetColumnExpansion(int permutedColumn, int lastNativeColumn)
        {
            for (int i = permutedColumn; i >= 0; --i)
            {
                if (this.myNativeColumns[i] <= lastNativeColumn)
                {
                    return new BlankExpansionData(i);
                }
            }
            for (int i = permutedColumn + 1; i < this.myNativeColumns.Length; ++i)
            {
                if (this.myNativeColumns[i] <= lastNativeColumn)
                {
                    return new BlankExpansionData(i);
                }
            }
            return new BlankExpansionData(-1);
        }
    }

    /// <summary>
    /// The display column that anchors a blank cell, -1 for none.
    /// </summary>
    public struct BlankExpansionData
    {
        /// <summary>
        /// Creates the data.
        /// </summary>
        public BlankExpansionData(int anchorColumn)
        {
            this.AnchorColumn = anchorColumn;
        }

        /// <summary>
        /// The anchor's display column, -1 for none.
        /// </summary>
        public int AnchorColumn { get; private set; }
    }
}
