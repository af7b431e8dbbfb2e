/*
 * Holds the in-memory tree of expanded branches behind the virtual tree. Each expanded item
 * becomes a node linked to its parent, first child and next sibling, and the node carries row
 * counts for its branch and for what is expanded beneath it. Per-node options are bits in one
 * field, and SetFlags fills several of them from a branch's features. Node variants add storage
 * only for sub item gain, sub item cells, NextNode chaining or an update counter; the base node
 * answers those with zero or null and drops writes. A row is located by a parent node plus an item
 * index, and a dictionary keeps, per branch, a chain of nodes linked through NextNode.
 */
namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    using System;
    using System.Collections.Generic;

    public partial class VirtualTree
    {
        #region Tree nodes
        /// <summary>
        /// Each value is a distinct bit, so any mix of options fits in the single myFlags field
        /// that GetFlag and SetFlag test and change one bit at a time.
        /// </summary>
        [Flags]
        private enum NodeFlags
        {
            Expanded = 1,
            UpdateDelayed = 2,
            NoChildExpansion = 4,
            Dynamic = 8,
            CallUpdate = 0x10,
            AllowRecursion = 0x20,
            NoTracking = 0x40,
            DefaultTracking = 0x80,
            MultiColumn = 0x100,
            SubItemRoot = 0x200,
            ComplexSubItem = 0x400,
            AllowMultiColumnChildren = 0x800,
            JaggedColumns = 0x1000,
            ComplexColumns = 0x2000,
            InSubItemColumn = 0x4000,
        }

        /// <summary>
        /// A branch shown in the tree. Index is the item of the parent's branch it hangs from (-1
        /// for the root and for sub item roots); the children are kept sorted by Index. The base
        /// node has no sub items, no sub item gain, one column and no NextNode; the variants add
        /// the storage their names give.
        /// </summary>
        private class TREENODE
        {
            /// <summary>
            /// Backs every boolean property of the node, including SubItemRoot.
            /// </summary>
            private NodeFlags myFlags;
            public IBranch Branch;
            public TREENODE Parent;
            public TREENODE FirstChild;
            public TREENODE NextSibling;
            public int Index;
            /// <summary>
            /// TotalCount adds FullSubItemGain to FullCount, and the tracker code treats a
            /// branch-relative row as valid only when it is below ImmedCount.
            /// </summary>
            public int ImmedCount;
            public int FullCount;
            /// <summary>
            /// Head of this node's tracker chain; NODEPOSITIONTRACKER.Add pushes new trackers at
            /// the front, so the chain runs newest first.
            /// </summary>
            public NODEPOSITIONTRACKER FirstPositionTracker;

            /// <summary>
            /// The base node stores none of these five values: getters give 0 or null and setters
            /// discard the value, so a write only sticks on a variant that overrides the property.
            /// </summary>
            public virtual int ImmedSubItemGain { get { return 0; } set { } }
            public virtual int FullSubItemGain { get { return 0; } set { } }
            public virtual SUBITEMNODE FirstSubItem { get { return null; } set { } }
            public virtual TREENODE NextNode { get { return null; } set { } }
            public virtual int UpdateCounter { get { return 0; } set { } }

            /// <summary>
            /// The sub item rows inside this node's expansion.
            /// </summary>
            public int ExpandedSubItemGain
            {
                // Example: FullSubItemGain 5 and ImmedSubItemGain 2 give 3; on a node without
                // ImmedSubItemGain storage this equals FullSubItemGain.
                get { return this.FullSubItemGain - this.ImmedSubItemGain; }
            }

            public int TotalCount
            {
                // Example: FullCount 10 and FullSubItemGain 3 give 13; on the base node
                // FullSubItemGain is 0, so TotalCount equals FullCount.
                get { return this.FullCount + this.FullSubItemGain; }
            }

            public bool Expanded { get { return this.GetFlag(NodeFlags.Expanded); } set { this.SetFlag(NodeFlags.Expanded, value); } }
            public bool UpdateDelayed { get { return this.GetFlag(NodeFlags.UpdateDelayed); } set { this.SetFlag(NodeFlags.UpdateDelayed, value); } }
            public bool NoChildExpansion { get { return this.GetFlag(NodeFlags.NoChildExpansion); } set { this.SetFlag(NodeFlags.NoChildExpansion, value); } }
            public bool Dynamic { get { return this.GetFlag(NodeFlags.Dynamic); } set { this.SetFlag(NodeFlags.Dynamic, value); } }
            public bool CallUpdate { get { return this.GetFlag(NodeFlags.CallUpdate); } set { this.SetFlag(NodeFlags.CallUpdate, value); } }
            public bool AllowRecursion { get { return this.GetFlag(NodeFlags.AllowRecursion); } set { this.SetFlag(NodeFlags.AllowRecursion, value); } }
            public bool NoTracking { get { return this.GetFlag(NodeFlags.NoTracking); } set { this.SetFlag(NodeFlags.NoTracking, value); } }
            public bool DefaultTracking { get { return this.GetFlag(NodeFlags.DefaultTracking); } set { this.SetFlag(NodeFlags.DefaultTracking, value); } }
            public bool MultiColumn { get { return this.GetFlag(NodeFlags.MultiColumn); } set { this.SetFlag(NodeFlags.MultiColumn, value); } }
            public bool ComplexSubItem { get { return this.GetFlag(NodeFlags.ComplexSubItem); } set { this.SetFlag(NodeFlags.ComplexSubItem, value); } }
            public bool AllowMultiColumnChildren { get { return this.GetFlag(NodeFlags.AllowMultiColumnChildren); } set { this.SetFlag(NodeFlags.AllowMultiColumnChildren, value); } }
            public bool JaggedColumns { get { return this.GetFlag(NodeFlags.JaggedColumns); } set { this.SetFlag(NodeFlags.JaggedColumns, value); } }
            public bool ComplexColumns { get { return this.GetFlag(NodeFlags.ComplexColumns); } set { this.SetFlag(NodeFlags.ComplexColumns, value); } }
            public bool InSubItemColumn { get { return this.GetFlag(NodeFlags.InSubItemColumn); } set { this.SetFlag(NodeFlags.InSubItemColumn, value); } }

            /// <summary>
            /// A sub item root is always in a sub item column.
            /// </summary>
            public bool SubItemRoot
            {
                get { return this.GetFlag(NodeFlags.SubItemRoot); }
                set
                {
                    this.SetFlag(NodeFlags.SubItemRoot, value);
                    if (value)
                    {
                        // Setting SubItemRoot to false leaves InSubItemColumn as it was.
                        this.InSubItemColumn = true;
                    }
                }
            }

            private bool GetFlag(NodeFlags flag)
            {
                return (this.myFlags & flag) != 0;
            }

            private void SetFlag(NodeFlags flag, bool value)
            {
                // Example: flags Expanded and Dynamic (9) with Dynamic cleared become 1; the other
                // bits are kept.
                this.myFlags = value ? (this.myFlags | flag) : (this.myFlags & ~flag);
            }

            /// <summary>
            /// Recomputes exactly seven flags from the features; Expanded, UpdateDelayed,
            /// AllowRecursion, MultiColumn, SubItemRoot, ComplexSubItem, AllowMultiColumnChildren
            /// and InSubItemColumn keep their current values.
            /// </summary>
            public void SetFlags(BranchFeatures features)
            {
                this.NoChildExpansion = (features & BranchFeatures.Expansions) == 0;
                this.CallUpdate = (features & BranchFeatures.DelayedUpdates) != 0;
                this.DefaultTracking = (features & BranchFeatures.DefaultPositionTracking) != 0;
                // NoTracking is set only when neither tracking feature is present;
                // DefaultPositionTracking alone both sets DefaultTracking and clears NoTracking.
                this.NoTracking = (features & (BranchFeatures.PositionTracking | BranchFeatures.DefaultPositionTracking)) == 0;
                this.JaggedColumns = (features & BranchFeatures.JaggedColumns) != 0;
                this.ComplexColumns = (features & BranchFeatures.ComplexColumns) != 0;
                this.Dynamic = RequireDynamic(features);
            }

            /// <summary>
            /// Static, so the features can be tested without a node; this reads the same bit
            /// SetFlags uses for Dynamic.
            /// </summary>
            public static bool RequireDynamic(BranchFeatures features)
            {
                return (features & BranchFeatures.Removable) != 0;
            }

            /// <summary>
            /// Reads the same bit SetFlags uses for CallUpdate.
            /// </summary>
            public static bool RequireUpdatable(BranchFeatures features)
            {
                return (features & BranchFeatures.DelayedUpdates) != 0;
            }

            /// <summary>
            /// Every row has one column here; TREENODE_Multi asks the branch instead.
            /// </summary>
            public virtual int GetColumnCount(int row)
            {
                return 1;
            }

            public virtual SubItemCellStyles SubItemStyle(int column)
            {
                return SubItemCellStyles.Simple;
            }

            /// <summary>
            /// Walks the sibling list and stops at the first Index not below the target, which
            /// relies on children being sorted by Index. Example: children at 2, 5 and 9; index 5
            /// returns the second, while index 4 stops at 5 and returns null.
            /// </summary>
            public TREENODE GetChildNode(int index)
            {
                TREENODE child = this.FirstChild;
                while (child != null && child.Index < index)
                {
                    child = child.NextSibling;
                }
                return (child != null && child.Index == index) ? child : null;
            }

            /// <summary>
            /// Same early-stopping walk by Column; on variants without sub item storage
            /// FirstSubItem is null, so this returns null for every column.
            /// </summary>
            public SUBITEMNODE SubItemAtColumn(int column)
            {
                SUBITEMNODE subItem = this.FirstSubItem;
                while (subItem != null && subItem.Column < column)
                {
                    subItem = subItem.NextSibling;
                }
                return (subItem != null && subItem.Column == column) ? subItem : null;
            }

            /// <summary>
            /// Sets ImmedSubItemGain to the rows the expanded sub items need below the row, and
            /// returns the change.
            /// </summary>
            public int AdjustSubItemGain()
            {
                int gain = 0;
                // Collapsed sub item roots add nothing. Sub items of one row sit side by side in
                // columns, so the gain is the tallest expansion, not the sum.
                for (SUBITEMNODE subItem = this.FirstSubItem; subItem != null; subItem = subItem.NextSibling)
                {
                    TREENODE root = subItem.RootNode;
                    if (root.Expanded)
                    {
                        // A complex sub item counts one row fewer than its TotalCount. Example: an
                        // expanded simple root with TotalCount 3 and an expanded complex root with
                        // TotalCount 5 give max(3, 4) = 4.
                        gain = Math.Max(gain, root.ComplexSubItem ? root.TotalCount - 1 : root.TotalCount);
                    }
                }
                // Example: with a previous gain of 2 and a new gain of 4 the method returns 2;
                // with no sub items the gain and the change are both 0.
                int change = gain - this.ImmedSubItemGain;
                this.ImmedSubItemGain = gain;
                return change;
            }
        }

        /// <summary>
        /// Adds storage for NextNode, the link TrackedTreeNodeCollection chains through; on a node
        /// without it, a link set by Add is dropped.
        /// </summary>
        private class TREENODE_Tracked : TREENODE
        {
            private TREENODE myNextNode;
            public override TREENODE NextNode { get { return this.myNextNode; } set { this.myNextNode = value; } }
        }

        /// <summary>
        /// Adds storage for UpdateCounter, which the base node always reports as 0.
        /// </summary>
        private class TREENODE_Updatable : TREENODE
        {
            private int myUpdateCounter;
            public override int UpdateCounter { get { return this.myUpdateCounter; } set { this.myUpdateCounter = value; } }
        }

        /// <summary>
        /// Each feature mix is a separate class because a class has one base; this one takes
        /// NextNode from TREENODE_Tracked and adds its own counter.
        /// </summary>
        private class TREENODE_Tracked_Updatable : TREENODE_Tracked
        {
            private int myUpdateCounter;
            public override int UpdateCounter { get { return this.myUpdateCounter; } set { this.myUpdateCounter = value; } }
        }

        /// <summary>
        /// Adds FullSubItemGain but no sub item list, so ImmedSubItemGain stays 0 and
        /// ExpandedSubItemGain equals FullSubItemGain.
        /// </summary>
        private class TREENODE_Single : TREENODE
        {
            private int myFullSubItemGain;
            public override int FullSubItemGain { get { return this.myFullSubItemGain; } set { this.myFullSubItemGain = value; } }
        }

        private class TREENODE_Single_Tracked : TREENODE_Single
        {
            private TREENODE myNextNode;
            public override TREENODE NextNode { get { return this.myNextNode; } set { this.myNextNode = value; } }
        }

        private class TREENODE_Single_Updatable : TREENODE_Single
        {
            private int myUpdateCounter;
            public override int UpdateCounter { get { return this.myUpdateCounter; } set { this.myUpdateCounter = value; } }
        }

        private class TREENODE_Single_Tracked_Updatable : TREENODE_Single_Tracked
        {
            private int myUpdateCounter;
            public override int UpdateCounter { get { return this.myUpdateCounter; } set { this.myUpdateCounter = value; } }
        }

        /// <summary>
        /// Adds its own sub item list and ImmedSubItemGain, so AdjustSubItemGain can record a gain
        /// only on this class and the classes built on it.
        /// </summary>
        private class TREENODE_Complex : TREENODE_Single
        {
            private int myImmedSubItemGain;
            private SUBITEMNODE myFirstSubItem;
            public override int ImmedSubItemGain { get { return this.myImmedSubItemGain; } set { this.myImmedSubItemGain = value; } }
            public override SUBITEMNODE FirstSubItem { get { return this.myFirstSubItem; } set { this.myFirstSubItem = value; } }
        }

        private class TREENODE_Complex_Tracked : TREENODE_Complex
        {
            private TREENODE myNextNode;
            public override TREENODE NextNode { get { return this.myNextNode; } set { this.myNextNode = value; } }
        }

        private class TREENODE_Complex_Updatable : TREENODE_Complex
        {
            private int myUpdateCounter;
            public override int UpdateCounter { get { return this.myUpdateCounter; } set { this.myUpdateCounter = value; } }
        }

        private class TREENODE_Complex_Tracked_Updatable : TREENODE_Complex_Tracked
        {
            private int myUpdateCounter;
            public override int UpdateCounter { get { return this.myUpdateCounter; } set { this.myUpdateCounter = value; } }
        }

        /// <summary>
        /// A node of a multi-column branch: column count and styles come from the branch.
        /// </summary>
        private class TREENODE_Multi : TREENODE_Complex
        {
            /// <summary>
            /// The cast requires Branch to implement IMultiColumnBranch; any other branch throws
            /// InvalidCastException here.
            /// </summary>
            public override int GetColumnCount(int row)
            {
                IMultiColumnBranch multi = (IMultiColumnBranch)this.Branch;
                // With JaggedColumns set, each row asks the branch for its own count; otherwise
                // every row gets the branch's single ColumnCount.
                return this.JaggedColumns ? multi.GetJaggedColumnCount(row) : multi.ColumnCount;
            }

            public override SubItemCellStyles SubItemStyle(int column)
            {
                // Goes to the branch for every column, where the base node answers Simple.
                return ((IMultiColumnBranch)this.Branch).ColumnStyles(column);
            }
        }

        private class TREENODE_Multi_Tracked : TREENODE_Multi
        {
            private TREENODE myNextNode;
            public override TREENODE NextNode { get { return this.myNextNode; } set { this.myNextNode = value; } }
        }

        private class TREENODE_Multi_Updatable : TREENODE_Multi
        {
            private int myUpdateCounter;
            public override int UpdateCounter { get { return this.myUpdateCounter; } set { this.myUpdateCounter = value; } }
        }

        private class TREENODE_Multi_Tracked_Updatable : TREENODE_Multi_Tracked
        {
            private int myUpdateCounter;
            public override int UpdateCounter { get { return this.myUpdateCounter; } set { this.myUpdateCounter = value; } }
        }

        /// <summary>
        /// The branch shown in one column of a row. A row's sub items are kept in column order.
        /// </summary>
        private class SUBITEMNODE
        {
            /// <summary>
            /// The sub items of a row are sorted by Column, which lets SubItemAtColumn stop early.
            /// </summary>
            public int Column;
            /// <summary>
            /// The node of the branch shown in this cell; its Expanded and TotalCount drive
            /// AdjustSubItemGain and IsExpanded.
            /// </summary>
            public TREENODE RootNode;
            public SUBITEMNODE NextSibling;
        }

        /// <summary>
        /// Where a row stands: item Index of ParentNode's branch, Level below the root, and
        /// SubItemOffset rows below the item's own row (0 on the item's row).
        /// </summary>
        private struct ITEMPOSITION
        {
            public TREENODE ParentNode;
            public int Index;
            public int Level;
            /// <summary>
            /// Any value above 0 puts the row inside the sub item rows of the item, where IsBlank
            /// treats every column as blank.
            /// </summary>
            public int SubItemOffset;

            public bool IsBlank(int column)
            {
                // Example: on the item's own row, with 3 columns for Index, columns 0 to 2 are
                // real and column 3 or higher is blank.
                return this.SubItemOffset > 0 || column >= this.ParentNode.GetColumnCount(this.Index);
            }

            public bool IsExpanded(int column)
            {
                // A blank cell cannot be expanded, and this also keeps the lookups below off rows
                // that hold no cell.
                if (this.IsBlank(column))
                {
                    return false;
                }
                TREENODE child = this.ParentNode.GetChildNode(this.Index);
                if (child == null)
                {
                    return false;
                }
                // Column 0 is the item's own node, and other columns go through the node's sub
                // item for that column; a missing child or sub item means not expanded.
                if (column == 0)
                {
                    return child.Expanded;
                }
                SUBITEMNODE subItem = child.SubItemAtColumn(column);
                return subItem != null && subItem.RootNode.Expanded;
            }

            public bool IsExpandable(int column)
            {
                // NoChildExpansion blocks only column 0, so sub item columns still ask the branch,
                // and the branch is asked only once both earlier checks pass.
                return !this.IsBlank(column)
                    && !(column == 0 && this.ParentNode.NoChildExpansion)
                    && this.ParentNode.Branch.IsExpandable(this.Index, column);
            }
        }

        /// <summary>
        /// The nodes of each branch, chained through NextNode.
        /// </summary>
        private class TrackedTreeNodeCollection
        {
            /// <summary>
            /// Maps each branch to the first node of its chain; a branch with no nodes has no
            /// entry.
            /// </summary>
            private readonly Dictionary<IBranch, TREENODE> myFirstNodes = new Dictionary<IBranch, TREENODE>();

            public TREENODE this[IBranch branch]
            {
                // Gives null for a branch without an entry instead of throwing.
                get
                {
                    TREENODE node;
                    return this.myFirstNodes.TryGetValue(branch, out node) ? node : null;
                }
            }

            public void Add(IBranch branch, TREENODE node)
            {
                TREENODE last = this[branch];
                // Cleared first so a node carrying an old link cannot drag other nodes into this
                // chain.
                node.NextNode = null;
                if (last == null)
                {
                    this.myFirstNodes[branch] = node;
                    return;
                }
                // Walks to the tail so nodes stay in the order they were added; each add costs one
                // step per node already in the chain.
                while (last.NextNode != null)
                {
                    last = last.NextNode;
                }
                last.NextNode = node;
            }

            public void Remove(IBranch branch, TREENODE node)
            {
                TREENODE first = this[branch];
                if (first == node)
                {
                    // Removing the only node drops the dictionary entry, so no branch is left
                    // mapped to an empty chain.
                    if (node.NextNode == null)
                    {
                        this.myFirstNodes.Remove(branch);
                    }
                    else
                    {
                        this.myFirstNodes[branch] = node.NextNode;
                    }
                    return;
                }
                // A node that is not in the chain leaves the collection unchanged, and the removed
                // node keeps its own NextNode value.
                for (TREENODE previous = first; previous != null; previous = previous.NextNode)
                {
                    if (previous.NextNode == node)
                    {
                        previous.NextNode = node.NextNode;
                        return;
                    }
                }
            }
        }
        #endregion
    }
}
