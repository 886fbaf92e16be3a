/*
 * Keeps AdmissionObject items ordered by their CompareTo and hands out the smallest or largest on
 * request, in one of two modes chosen at construction. Simple mode stores items in a plain List
 * and finds the minimum or maximum by a linear scan on every dequeue. Tree mode builds a red-black
 * tree from the objects' own parent/left/right links and also threads them into a sorted prev/next
 * chain, so first and last are reached directly and removal only touches one end. Every public
 * member takes the lock on AdmissionObject.syncObj, which is shared by all queues, and the
 * internal tree helpers run while that lock is held. When internal-state logging is on, each tree
 * operation snapshots the queue beforehand and writes both snapshots to the error log if
 * ValidateQueue fails afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DataExchange.Admissions
{
    public class AdmissionQueue : IDisposable
    {
        /// <summary>
        /// Backing store for simple mode only; tree mode leaves it empty and keeps items in the
        /// nodes themselves.
        /// </summary>
        private List<AdmissionObject> internalList = new List<AdmissionObject>();
        private string name = string.Empty;
        /// <summary>
        /// Set only in the constructor; the two modes keep items in separate structures, so each
        /// public member branches on it first.
        /// </summary>
        private bool useSimpleMode;
        /// <summary>
        /// Enables the before/after validation snapshots in tree mode; Dispose clears it so
        /// draining the queue does not validate after each removal.
        /// </summary>
        private bool logInternalState;
        /// <summary>
        /// Both timestamps start at construction time and are refreshed on enqueue, dequeue and
        /// reset; readers take the same lock.
        /// </summary>
        private DateTime lastDequeueTime = DateTime.UtcNow;
        private DateTime lastEnqueueTime = DateTime.UtcNow;

        /// <summary>
        /// Tree-mode bookkeeping: the number of linked nodes, the tree root, and the two ends of
        /// the sorted prev/next chain, where first holds the smallest item and last the largest.
        /// </summary>
        internal int count;
        internal AdmissionObject root;
        internal AdmissionObject first;
        internal AdmissionObject last;

        public AdmissionQueue(string queueName, bool useSimpleQueueMode, bool logInternalQueueState)
        {
            this.name = queueName;
            this.logInternalState = logInternalQueueState;
            this.useSimpleMode = useSimpleQueueMode;
        }

        /// <summary>
        /// In tree mode an object whose queue reference is already set is ignored, so it sits in at
        /// most one tree queue at a time; simple mode appends unconditionally.
        /// </summary>
        public void Enqueue(AdmissionObject admissionObject)
        {
            if (useSimpleMode)
            {
                lock (AdmissionObject.syncObj)
                {
                    internalList.Add(admissionObject);
                    lastEnqueueTime = DateTime.UtcNow;
                }
            }
            else
            {
                lock (AdmissionObject.syncObj)
                {
                    if (admissionObject.queue == null)
                    {
                        StringBuilder strb = BeginLogQueueErrors("Enqueue: " + admissionObject.Key);

                        // FreeNode is called before the node is attached and its queue is set;
                        // that queue back-reference is what Contains tests in tree mode.
                        admissionObject.FreeNode();
                        admissionObject.queue = this;

                        if (root != null)
                        {
                            AdmissionObject current = root;

                            while (current != null)
                            {
                                // Smaller keys go left and equal keys go right, so a new item is
                                // placed after existing equal items in sorted order and equal
                                // items keep their arrival order.
                                if (admissionObject.CompareTo(current) < 0)
                                {
                                    if (current.left == null)
                                    {
                                        admissionObject.parent = current;
                                        current.left = admissionObject;
                                        // A new left child is the immediate predecessor of its
                                        // parent in sorted order, so it is spliced into the chain
                                        // just before the parent; the right branch mirrors this
                                        // with the successor.
                                        current.InsertPrevNeighbour(admissionObject);
                                        break;
                                    }
                                    else
                                    {
                                        current = current.left;
                                    }
                                }
                                else
                                {
                                    if (current.right == null)
                                    {
                                        admissionObject.parent = current;
                                        current.right = admissionObject;
                                        current.InsertNextNeighbour(admissionObject);
                                        break;
                                    }
                                    else
                                    {
                                        current = current.right;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The first item of an empty tree becomes the root with no neighbours,
                            // and CheckBorders then makes it both first and last.
                            root = admissionObject;
                        }

                        // Must run after the neighbour link so prev/next are set: a node with no
                        // predecessor becomes first, one with no successor becomes last.
                        CheckBorders(admissionObject);

                        IncrementCount();

                        // Rebalancing runs only after the node is fully linked into both the tree
                        // and the chain, since rotations rearrange the tree links around it.
                        BalanceNodeForInsert(admissionObject);

                        EndLogQueueErrors("Enqueue: " + admissionObject.Key, strb);
                    }
                }
            }
        }

        public AdmissionObject DequeueFirst()
        {
            if (useSimpleMode)
            {

                lock (AdmissionObject.syncObj)
                {
                    AdmissionObject retValue = null;

                    if (internalList.Count > 0)
                    {
                        // Linear scan for the minimum; the strict less-than keeps the earliest
                        // index among equal items. For keys [5, 3, 3], index moves to 1 at i=1 and
                        // stays there at i=2, so the first 3 is removed.
                        int index = 0;
                        retValue = internalList[index];
                        for (int i = index + 1; i < internalList.Count; i++)
                        {
                            if (internalList[i].CompareTo(retValue) < 0)
                            {
                                index = i;
                                retValue = internalList[index];
                            }
                        }
                        internalList.RemoveAt(index);
                        lastDequeueTime = DateTime.UtcNow;
                    }

                    return retValue;
                }
            }
            else
            {
                AdmissionObject retValue = null;
                lock (AdmissionObject.syncObj)
                {
                    if (first != null)
                    {
                        StringBuilder strb = BeginLogQueueErrors("DequeueFirst");

                        retValue = first;

                        AdmissionObject parent = null;
                        // Removing a red node never changes black height, so the parent is
                        // remembered for rebalancing only when the removed node was black.
                        if (!retValue.isRedNode)
                            parent = retValue.parent;

                        // The smallest node of a binary search tree has no left child, so its
                        // right child is the only subtree that can take its place.
                        AdmissionObject child = retValue.right;

                        retValue.ReplaceNode(child);

                        // Advances first to the successor. With a single item next is null,
                        // SetFirst calls FreeQueue and count is already 0, so the following
                        // DecrementCount leaves it unchanged.
                        SetFirst(retValue.next);

                        retValue.FreeNode();

                        DecrementCount();

                        // parent is null when the removed node was red or was the root; in both
                        // cases no fix-up runs.
                        if (parent != null)
                            BalanceNodeForDelete(parent, child);

                        EndLogQueueErrors("DequeueFirst", strb);
                    }
                }
                return retValue;
            }
        }

        public AdmissionObject DequeueLast()
        {
            if (useSimpleMode)
            {
                lock (AdmissionObject.syncObj)
                {
                    AdmissionObject retValue = null;

                    if (internalList.Count > 0)
                    {
                        // Mirror scan from the end with strict greater-than, so among equal maxima
                        // the highest index wins: for [7, 2, 7] index stays at 2 and the last 7 is
                        // removed.
                        int index = internalList.Count - 1;
                        retValue = internalList[index];
                        for (int i = index - 1; i >= 0; i--)
                        {
                            if (internalList[i].CompareTo(retValue) > 0)
                            {
                                index = i;
                                retValue = internalList[index];
                            }
                        }
                        internalList.RemoveAt(index);
                        lastDequeueTime = DateTime.UtcNow;
                    }

                    return retValue;
                }
            }
            else
            {
                AdmissionObject retValue = null;
                lock (AdmissionObject.syncObj)
                {
                    if (last != null)
                    {
                        StringBuilder strb = BeginLogQueueErrors("DequeueLast");

                        retValue = last;

                        AdmissionObject parent = null;
                        if (!retValue.isRedNode)
                            parent = retValue.parent;

                        // The largest node has no right child, so its left child is the only
                        // possible replacement.
                        AdmissionObject child = retValue.left;

                        retValue.ReplaceNode(child);

                        // Moves last back to the predecessor, or resets the whole queue through
                        // FreeQueue when none is left.
                        this.SetLast(retValue.prev);

                        retValue.FreeNode();

                        DecrementCount();

                        if (parent != null)
                            BalanceNodeForDelete(parent, child);

                        EndLogQueueErrors("DequeueLast", strb);
                    }
                }
                return retValue;
            }
        }

        public bool Contains(AdmissionObject admissionObject)
        {
            if (useSimpleMode)
            {
                lock (AdmissionObject.syncObj)
                {
                    bool retValue = false;
                    // List.Contains compares with Equals and scans the whole list.
                    if (internalList.Contains(admissionObject))
                    {
                        retValue = true;
                    }
                    return retValue;
                }
            }
            else
            {
                bool retValue = false;
                lock (AdmissionObject.syncObj)
                {
                    // Membership is read from the object's back-reference to its queue, so no
                    // search is needed.
                    retValue = admissionObject.queue == this;
                }
                return retValue;
            }
        }

        public int Count
        {
            get
            {
                // Tree mode reports the maintained counter rather than walking the chain;
                // ValidateQueue compares the two.
                if (useSimpleMode)
                {
                    lock (AdmissionObject.syncObj)
                    {
                        return internalList.Count;
                    }
                }
                else
                {
                    lock (AdmissionObject.syncObj)
                    {
                        return this.count;
                    }
                }
            }
        }

        public DateTime LastDequeueTime
        {
            get
            {
                lock (AdmissionObject.syncObj)
                {
                    return lastDequeueTime;
                }
            }
        }

        public DateTime LastEnqueueTime
        {
            get
            {
                lock (AdmissionObject.syncObj)
                {
                    return lastEnqueueTime;
                }
            }
        }

        /// <summary>
        /// Simple mode clears the list and resets the timestamps; tree mode removes nodes one by
        /// one so each gets its own FreeNode call, then FreeQueue resets the queue fields.
        /// </summary>
        public void Dispose()
        {
            if (useSimpleMode)
            {
                lock (AdmissionObject.syncObj)
                {
                    internalList.Clear();
                    lastDequeueTime = DateTime.UtcNow;
                    lastEnqueueTime = DateTime.UtcNow;
                }
            }
            else
            {

                lock (AdmissionObject.syncObj)
                {
                    // Logging is switched off first so the drain does not snapshot and validate
                    // after every removal. DequeueFirst re-enters the same lock, which Monitor
                    // allows on the owning thread.
                    this.logInternalState = false;
                    while (DequeueFirst() != null)
                    {
                    }
                    FreeQueue();
                }
            }
        }

        /// <summary>
        /// Red-black insert fix-up, run only when the node's parent is red. A red parent with no
        /// grandparent is the root, so it is simply painted black.
        /// </summary>
        internal void BalanceNodeForInsert(AdmissionObject node)
        {
            if (node != null && node.parent != null && node.parent.isRedNode)
            {
                AdmissionObject grandParent = node.GrandParent;

                if (grandParent == null)
                {
                    node.parent.isRedNode = false;
                }
                else
                {
                    AdmissionObject uncle = node.Uncle;

                    // Red uncle: recolour parent and uncle black and grandparent red, then repeat
                    // the check from the grandparent, which may now sit under a red parent.
                    if (uncle != null && uncle.isRedNode)
                    {
                        uncle.isRedNode = false;
                        node.parent.isRedNode = false;
                        grandParent.isRedNode = true;
                        BalanceNodeForInsert(grandParent);
                    }
                    else
                    {
                        // Black or missing uncle with the node on the inner side: rotating at the
                        // parent turns the zig-zag into a straight line, and node then points at
                        // the former parent, now the lower of the two reds.
                        if (node == node.parent.right && node.parent == grandParent.left)
                        {
                            node.parent.RotateLeft();
                            node = node.left;
                        }
                        else if (node == node.parent.left && node.parent == grandParent.right)
                        {
                            node.parent.RotateRight();
                            node = node.right;
                        }

                        // Straight-line case: parent becomes black and grandparent red, then a
                        // rotation at the grandparent lifts the parent to the top of this subtree.
                        node.parent.isRedNode = false;
                        grandParent.isRedNode = true;

                        if (node == node.parent.left && node.parent == grandParent.left)
                        {
                            grandParent.RotateRight();
                        }
                        else
                        {
                            grandParent.RotateLeft();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called with the removed black node's parent and the node that took its place. A lone
        /// child of a black node in a red-black tree is red, so painting a non-null replacement
        /// black restores the lost black height; a null replacement means a black leaf vanished and
        /// the full fix-up runs.
        /// </summary>
        internal void BalanceNodeForDelete(AdmissionObject node, AdmissionObject replacement)
        {
            if (node != null)
            {
                if (replacement != null)
                {
                    replacement.isRedNode = false;
                }
                else
                {
                    ReBalanceNodeForDelete(node, replacement);
                }
            }
        }

        /// <summary>
        /// Red-black delete fix-up seen from the parent of the side that lost one black. A red
        /// sibling is first rotated above the parent so that the sibling looked up again is black;
        /// the remaining cases split on the colours of the parent and the sibling's children.
        /// </summary>
        private void ReBalanceNodeForDelete(AdmissionObject node, AdmissionObject replacement)
        {
            if (node != null)
            {
                AdmissionObject sibling = GetSibling(node, replacement);

                if (sibling != null)
                {
                    if (sibling.isRedNode)
                    {
                        sibling.isRedNode = false;
                        node.isRedNode = true;

                        if (sibling == node.right)
                        {
                            node.RotateLeft();
                        }
                        else
                        {
                            node.RotateRight();
                        }
                    }

                    sibling = GetSibling(node, replacement);

                    // Black parent and black sibling with no red children: making the sibling red
                    // shortens both sides by one black, so the deficit is pushed up by repeating
                    // from the grandparent with the parent as the side that lost height.
                    if (sibling != null
                        && !node.isRedNode && (sibling.left == null || !sibling.left.isRedNode) && (sibling.right == null || !sibling.right.isRedNode))
                    {
                        sibling.isRedNode = true;

                        ReBalanceNodeForDelete(node.parent, node);
                    }
                    else if (sibling != null
                        && node.isRedNode && (sibling.left == null || !sibling.left.isRedNode) && (sibling.right == null || !sibling.right.isRedNode))
                    {
                        // Red parent and black sibling with black children: swapping their colours
                        // adds the missing black on the deficient side without changing the other
                        // side.
                        node.isRedNode = false;
                        sibling.isRedNode = true;
                    }
                    else
                    {
                        // Reaching this branch means the sibling has at least one red child. If
                        // the far child is not red the near one must be, so sibling.left or
                        // sibling.right is non-null here; rotating at the sibling brings that red
                        // child up as the new sibling with a red far child.
                        if (sibling != null
                            && sibling == node.right && (sibling.right == null || !sibling.right.isRedNode))
                        {
                            sibling.isRedNode = true;
                            sibling.left.isRedNode = false;
                            sibling.RotateRight();
                        }
                        else if (sibling != null
                            && sibling == node.left && (sibling.left == null || !sibling.left.isRedNode))
                        {
                            sibling.isRedNode = true;
                            sibling.right.isRedNode = false;
                            sibling.RotateLeft();
                        }

                        // Far-nephew case: the sibling takes the parent's colour, the parent and
                        // far nephew turn black, and a rotation at the parent moves the sibling on
                        // top, giving the deficient side one more black.
                        sibling = GetSibling(node, replacement);

                        if (sibling != null)
                        {
                            sibling.isRedNode = node.isRedNode;
                            node.isRedNode = false;

                            if (sibling == node.right)
                            {
                                sibling.right.isRedNode = false;
                                node.RotateLeft();
                            }
                            else
                            {
                                sibling.left.isRedNode = false;
                                node.RotateRight();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the sibling of the side that lost height: with no replacement node it uses
        /// node.Child, otherwise replacement.Brother.
        /// </summary>
        private AdmissionObject GetSibling(AdmissionObject node, AdmissionObject replacement)
        {
            AdmissionObject retValue = null;

            if (replacement == null)
            {
                retValue = node.Child;
            }
            else
            {
                retValue = replacement.Brother;
            }

            return retValue;
        }

        /// <summary>
        /// Resets tree-mode fields without touching the nodes; it runs when the sorted chain runs
        /// out and from Dispose, and leaves count at 0 so a following DecrementCount does nothing.
        /// </summary>
        internal void FreeQueue()
        {
            first = null;
            last = null;
            root = null;
            count = 0;
            lastDequeueTime = DateTime.UtcNow;
            lastEnqueueTime = DateTime.UtcNow;
        }

        internal void CheckBorders(AdmissionObject node)
        {
            if (node.prev == null)
            {
                first = node;
            }

            if (node.next == null)
            {
                last = node;
            }
        }

        /// <summary>
        /// Clears the new root's parent link so upward walks stop at it; a null node empties the
        /// tree reference.
        /// </summary>
        internal void SetRoot(AdmissionObject node)
        {
            this.root = node;
            if (node != null)
            {
                node.parent = null;
            }
        }

        /// <summary>
        /// A null successor means the last item was removed, so the whole queue is reset through
        /// FreeQueue instead of only first.
        /// </summary>
        internal void SetFirst(AdmissionObject node)
        {
            if (node != null)
            {
                node.prev = null;
                first = node;
            }
            else
            {
                FreeQueue();
            }
        }

        internal void SetLast(AdmissionObject node)
        {
            if (node != null)
            {
                node.next = null;
                last = node;
            }
            else
            {
                FreeQueue();
            }
        }

        internal void IncrementCount()
        {
            this.count++;
            lastEnqueueTime = DateTime.UtcNow;
        }

        internal void DecrementCount()
        {
            if (this.count > 0)
            {
                this.count--;
                lastDequeueTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Walks the chain from first checking ownership, non-decreasing order, back-links and that
        /// it ends at last, then compares the walked length with Count and validates the tree,
        /// whose node count must also equal Count. Count re-enters syncObj, which Monitor permits.
        /// </summary>
        internal bool ValidateQueue()
        {
            bool result = true;
            int counter = 0;
            int realCount = 0;
            int level;

            lock (AdmissionObject.syncObj)
            {
                if (this.first != null && this.last != null)
                {
                    // Cheap early check: first must not compare greater than last; if it fails the
                    // chain walk is skipped.
                    result = result && !(this.first.CompareTo(this.last) > 0);
                }

                if (result)
                {
                    AdmissionObject node = first;

                    while (node != null)
                    {
                        result = result
                            && node.queue == this
                            && (node.next == null || node.CompareTo(node.next) <= 0)
                            && (node.next != null || node == this.last)
                            && (node.next == null || node.next.prev == node);

                        node = node.next;
                        counter++;

                        if (!result)
                        {
                            break;
                        }
                    }
                }

                result = result && counter == Count
                    && ValidateTreeNode(root, ref realCount, out level)
                    && realCount == Count;
            }
            return result;
        }

        /// <summary>
        /// Recursive check of one subtree: ownership, order of each child against its parent,
        /// parent back-links, and no red node with a red child. level returns the black height, and
        /// both sides must match. Example: a black node with two red leaves gets 0 from each leaf,
        /// since red adds nothing, and reports level 1.
        /// </summary>
        private bool ValidateTreeNode(AdmissionObject current, ref int realCount, out int level)
        {
            bool result = true;

            if (current != null)
            {
                realCount = realCount + 1;

                if (current.queue != this)
                {
                    result = false;
                }
                else if ((current.left != null && current.left.CompareTo(current) > 0)
                    || (current.right != null && current.right.CompareTo(current) < 0))
                {
                    result = false;
                }
                else if ((current.left != null && current.left.parent != current)
                    || (current.right != null && current.right.parent != current))
                {
                    result = false;
                }
                else if (current.isRedNode)
                {
                    if ((current.left != null && current.left.isRedNode)
                        || (current.right != null && current.right.isRedNode))
                    {
                        result = false;
                    }
                }

                int levelL = 0;
                int levelR = 0;
                int realCountL = 0;
                int realCountR = 0;

                // Short-circuits on the first failure; counts and levels from skipped subtrees
                // stay 0, which is harmless because result is already false.
                result = result && ValidateTreeNode(current.left, ref realCountL, out levelL)
                    && ValidateTreeNode(current.right, ref realCountR, out levelR)
                    && levelL == levelR;

                realCount = realCount + realCountL + realCountR;

                level = current.isRedNode ? levelL : levelL + 1;
            }
            else
            {
                level = 0;
            }

            return result;
        }

        /// <summary>
        /// Returns null when logging is off, which makes the matching EndLogQueueErrors call do
        /// nothing; otherwise the builder already holds a full snapshot taken before the operation,
        /// paid for even when validation later passes.
        /// </summary>
        internal StringBuilder BeginLogQueueErrors(string operation)
        {
            StringBuilder strb = null;
            if (logInternalState)
            {
                strb = new StringBuilder();
                strb.AppendLine("Validation of admission queue failed during the following operation - [" + operation + "]");
                strb.AppendLine("Start log before [" + operation + "] for admission queue [" + name + "] ...");
                LogCurrentAdmissionQueue(null, false, true, true, strb);
                strb.AppendLine("End log before [" + operation + "] for admission queue [" + name + "] ...");
            }
            return strb;
        }

        /// <summary>
        /// Validates after the operation and writes the before and after snapshots as one error
        /// entry only when validation fails; a passing check discards the builder.
        /// </summary>
        internal void EndLogQueueErrors(string operation, StringBuilder strb)
        {
            if (strb != null && logInternalState)
            {
                if (!ValidateQueue())
                {
                    strb.AppendLine("Start log after [" + operation + "] for admission queue [" + name + "] ...");
                    LogCurrentAdmissionQueue(null, false, true, true, strb);
                    strb.AppendLine("End log after [" + operation + "] for admission queue [" + name + "] ...");
                    AdmissionManager.Log.LogError(this, strb.ToString());
                }
            }
        }

        /// <summary>
        /// Static, so it throttles the counted log calls of every queue together.
        /// </summary>
        private static int counter = 0;

        private void LogCurrentAdmissionQueue(string operation)
        {
            StringBuilder strb = new StringBuilder();
            LogCurrentAdmissionQueue(operation, true, true, true, strb);
            AdmissionManager.Log.LogWarning(this, strb.ToString());
        }

        /// <summary>
        /// With useCounter, output is produced once per 10001 calls: counter climbs to 10001,
        /// exceeds 10000, writes and resets to 0. Without it, output is written on every call.
        /// </summary>
        private void LogCurrentAdmissionQueue(string operation, bool useCounter, bool logList, bool logTree, StringBuilder strb)
        {
            lock (AdmissionObject.syncObj)
            {
                if (useCounter)
                {
                    counter++;
                }

                if (!useCounter || counter > 10000)
                {
                    if (useCounter)
                    {
                        counter = 0;
                    }

                    if (operation != null)
                        strb.AppendLine("Start [" + operation + "] for admission queue [" + name + "] ...");

                    strb.AppendLine("List:" + Count);

                    if (logList)
                    {
                        // Lists items in chain order, smallest first, with their LastUseTime and
                        // Key.
                        AdmissionObject node = this.first;
                        while (node != null)
                        {
                            strb.AppendLine(node.LastUseTime.ToString("hh:mm:ss.fffffff") + " q- " + node.Key);
                            node = node.next;
                        }
                    }

                    if (logTree)
                    {
                        strb.AppendLine("Tree:");
                        LogTreeNode(root, 1, strb);
                    }

                    if (operation != null)
                        strb.AppendLine("End [" + operation + "] for admission queue [" + name + "] ...");
                }
            }
        }

        /// <summary>
        /// Pre-order dump: each node's line shows its children and parent, then its left and right
        /// subtrees follow one level deeper.
        /// </summary>
        private void LogTreeNode(AdmissionObject current, int level, StringBuilder strb)
        {
            if (current != null)
            {
                strb.AppendLine("Level - " + level.ToString() + " Root - " + NodeText(current) + " Left - " + NodeText(current.left) + " Right - " + NodeText(current.right) + " Parent - " + NodeText(current.parent));
                level++;
                LogTreeNode(current.left, level, strb);
                LogTreeNode(current.right, level, strb);
            }
        }

        /// <summary>
        /// Renders a node as its LastUseTime followed by R or B for its colour, or "null" when
        /// absent.
        /// </summary>
        private string NodeText(AdmissionObject node)
        {
            string retValue = "null";

            if (node != null)
            {
                retValue = node.LastUseTime.ToString("hh:mm:ss.fffffff");
                retValue = retValue + "(" + (node.isRedNode ? "R" : "B") + ")";
            }

            return retValue;
        }
    }
}
