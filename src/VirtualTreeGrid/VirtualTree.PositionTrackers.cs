namespace Microsoft.VisualStudio.VirtualTreeGrid
{
    public partial class VirtualTree
    {
        /// <summary>
        /// Follows one PositionTracker across a list shuffle. The trackers of a shuffle form one
        /// list (NextTracker), and the trackers of each node a chain from
        /// TREENODE.FirstPositionTracker (NextOnNode).
        /// </summary>
        private abstract class NODEPOSITIONTRACKER
        {
            private PositionTracker[] myPositions;
            private int myIndex;
            private int myColumn;
            protected TREENODE myNode;
            private NODEPOSITIONTRACKER myNextTracker;
            protected NODEPOSITIONTRACKER myNextOnNode;

            /// <summary>
            /// The item's row in the node's branch now, -1 when it is gone.
            /// </summary>
            protected abstract int CurrentRelativeRow { get; }

            /// <summary>
            /// Makes a tracker for positions[index] on node, links it after last and makes it
            /// last. Returns false when the branch gives no tracking object.
            /// </summary>
            public static bool Add(TREENODE node, PositionTracker[] positions, int index, int row, int column, ref NODEPOSITIONTRACKER last)
            {
                NODEPOSITIONTRACKER tracker;
                if (node.DefaultTracking)
                {
                    tracker = new NODEPOSITIONTRACKER_Default(row);
                }
                else
                {
                    int options = 0;
                    object trackingObject = node.Branch.GetObject(row, column, ObjectStyle.TrackingObject, ref options);
                    if (trackingObject == null)
                    {
                        return false;
                    }
                    tracker = new NODEPOSITIONTRACKER_Dynamic(trackingObject);
                }
                tracker.myPositions = positions;
                tracker.myIndex = index;
                tracker.myColumn = column;
                tracker.myNode = node;
                tracker.myNextOnNode = node.FirstPositionTracker;
                node.FirstPositionTracker = tracker;
                if (last != null)
                {
                    last.myNextTracker = tracker;
                }
                last = tracker;
                return true;
            }

            /// <summary>
            /// Unhooks every tracker of the list from its node and clears head.
            /// </summary>
            public static void DetachAll(ref NODEPOSITIONTRACKER head)
            {
                for (NODEPOSITIONTRACKER tracker = head; tracker != null; tracker = tracker.myNextTracker)
                {
                    if (tracker.myNode != null)
                    {
                        tracker.myNode.FirstPositionTracker = null;
                        tracker.myNode = null;
                    }
                }
                head = null;
            }

            /// <summary>
            /// Writes each tracked position's EndRow and Column from where its item stands now.
            /// </summary>
            public static void UpdateEndPositions(NODEPOSITIONTRACKER head, VirtualTree tree)
            {
                for (NODEPOSITIONTRACKER tracker = head; tracker != null; tracker = tracker.myNextTracker)
                {
                    int endRow = -1;
                    int column = tracker.myColumn;
                    int relativeRow = (tracker.myNode == null) ? -1 : tracker.CurrentRelativeRow;
                    if (relativeRow >= 0 && relativeRow < tracker.myNode.ImmedCount)
                    {
                        int singleColumnRow;
                        TREENODE locateNode = tracker.myNode;
                        VirtualTreeCoordinate coordinate = tree.EnumAbsoluteIndices(relativeRow, ref locateNode, out singleColumnRow);
                        if (coordinate.IsValid)
                        {
                            endRow = coordinate.Row;
                            column += coordinate.Column;
                        }
                    }
                    tracker.myPositions[tracker.myIndex].EndRow = endRow;
                    tracker.myPositions[tracker.myIndex].Column = column;
                }
            }

            /// <summary>
            /// The node of this tracker's chain is deleted: every tracker of the chain is lost.
            /// </summary>
            public void OnParentNodeDeleted()
            {
                for (NODEPOSITIONTRACKER tracker = this; tracker != null; tracker = tracker.myNextOnNode)
                {
                    tracker.myPositions[tracker.myIndex].EndRow = -1;
                    tracker.myNode = null;
                }
            }
        }

        /// <summary>
        /// Follows an item by its index in the branch.
        /// </summary>
        private class NODEPOSITIONTRACKER_Default : NODEPOSITIONTRACKER
        {
            private readonly int myRow;

            public NODEPOSITIONTRACKER_Default(int row)
            {
                this.myRow = row;
            }

            protected override int CurrentRelativeRow
            {
                get { return this.myRow; }
            }
        }

        /// <summary>
        /// Follows an item by the tracking object its branch handed out.
        /// </summary>
        private class NODEPOSITIONTRACKER_Dynamic : NODEPOSITIONTRACKER
        {
            private readonly object myTrackingObject;

            public NODEPOSITIONTRACKER_Dynamic(object trackingObject)
            {
                this.myTrackingObject = trackingObject;
            }

            protected override int CurrentRelativeRow
            {
                get { return this.myNode.Branch.LocateTrackingObject(this.myTrackingObject); }
            }

            /// <summary>
            /// Moves a node's chain of trackers onto the detached list; they no longer follow a
            /// node.
            /// </summary>
            public static void DetachTrackers(ref NODEPOSITIONTRACKER first, ref NODEPOSITIONTRACKER_Dynamic detached)
            {
                NODEPOSITIONTRACKER next;
                for (NODEPOSITIONTRACKER tracker = first; tracker != null; tracker = next)
                {
                    NODEPOSITIONTRACKER_Dynamic dynamic = (NODEPOSITIONTRACKER_Dynamic)tracker;
                    next = dynamic.myNextOnNode;
                    dynamic.myNode = null;
                    dynamic.myNextOnNode = detached;
                    detached = dynamic;
                }
                first = null;
            }
        }
    }
}
