/*
 * Represents one admission request, identified by a key built from the request object, and also
 * serves as a node of an AdmissionQueue. left, right, parent and isRedNode place it in a red-black
 * tree ordered by LastUseTime through CompareTo, while prev and next chain the nodes into a list
 * whose next Dispose uses as the in-order successor. Dispose unlinks the node from both structures
 * under a lock shared by all instances, rebalancing when a black node is removed. waitEvent is the
 * signal AdmissionManager sets when the entry moves to running.
 */
using System;
using System.Threading;
using System.Text;
using DataExchange.Types;

namespace DataExchange.Admissions
{
	public class AdmissionObject : IDisposable, IComparable, IComparable<AdmissionObject>
	{
		/// <summary>
		/// Static, so one lock serialises Dispose across every queue and node.
		/// </summary>
		internal static readonly object syncObj = new object();

		private string key;

		private DateTime expirationTime = DateTime.MaxValue;
		private DateTime lastUseTime = DateTime.UtcNow;

		internal AdmissionObject left;
		internal AdmissionObject right;
		internal AdmissionObject parent;

		internal AdmissionObject prev;
		internal AdmissionObject next;

		internal AdmissionQueue queue;
		/// <summary>
		/// New nodes start red, as red-black insertion expects; FreeNode restores this.
		/// </summary>
		internal bool isRedNode = true;
		internal readonly ManualResetEvent waitEvent = new ManualResetEvent(false);

		public static string GetObjectKey(object admissionObject)
		{
			return GetObjectKeyInternal(admissionObject, false);
		}
		/// <summary>
		/// A non-DataDescription object gets just its type's full name, so all such objects of one
		/// type share a key. With TargetSiteId S, TaskSessionID X and TaskID T the key is the full
		/// name + ".S.X.T."; the repeatable form leaves out the session and gives the full name +
		/// ".S.T.".
		/// </summary>
		private static string GetObjectKeyInternal(object admissionObject, bool isRepeatable)
		{
			string result = admissionObject.GetType().FullName;
			DataDescription dataDescription = admissionObject as DataDescription;
			if (dataDescription != null)
			{
				// check for target site uniqueness
				string delimiter = ".";
				string s = SettingsParser.GetSetting(dataDescription.TaskInfo, "TargetSiteId");
				if (s == null)
					s = String.Empty;
				result = result + delimiter + s;

				if(!isRepeatable)
				{
					// check tash session for unique admission
					s = SettingsParser.GetSetting(dataDescription.TaskInfo, "TaskSessionID");
					if (s != null)
					{
						result = result + delimiter + s;
					}
					else
					{
						result = result + delimiter;
					}
				}

				// check task to allow repeatable tasks
				s = SettingsParser.GetSetting(dataDescription.TaskInfo, "TaskID");
				if (s != null)
				{
					result = result + delimiter + s + delimiter;
				}
				else
				{
					result = result + delimiter + delimiter + dataDescription.Identifier;
				}
			}
			return result;
		}

		public static string GetObjectRepeatableKey(object admissionObject)
		{
			return GetObjectKeyInternal(admissionObject, true);
		}

		/// <summary>
		/// True only for a DataDescription whose task info has a TaskID.
		/// </summary>
		public static bool IsRepeatable(object admissionObject)
		{
			bool result = false;
			DataDescription dataDescription = admissionObject as DataDescription;
			if (dataDescription != null)
			{
				// check task
				string s = SettingsParser.GetSetting(dataDescription.TaskInfo, "TaskID");
				if (s != null)
				{
					result = true;
				}
			}
			return result;
		}

		public AdmissionObject(string key, DateTime expirationTime, DateTime lastUseTime)
		{
			this.key = key;
			this.expirationTime = expirationTime;
			this.lastUseTime = lastUseTime;
		}

		public string Key
		{
			get { return key; }
		}
		public DateTime ExpirationTime
		{
			get { return expirationTime; }
			set { expirationTime = value; }
		}
		public DateTime LastUseTime
		{
			get { return lastUseTime; }
		}

		public void Dispose()
		{
			lock (syncObj)
			{
				if (queue != null)
				{
					// The single remaining node, or an end of the list, is removed through the
					// queue's own routines; only a middle node takes the tree deletion below.
					if (queue.count == 1)
					{
						queue.FreeQueue();
					}
					else if (queue.first == this)
					{
						queue.DequeueFirst();
					}
					else if (queue.last == this)
					{
						queue.DequeueLast();
					}
					else
					{
						StringBuilder builder = queue.BeginLogQueueErrors("Dispose: " + Key);

						// remove node from the tree and the linked list
						AdmissionObject removedNode = this;
						AdmissionObject childNode = null;
						AdmissionObject branchNode = null;
						if (left != null
							&& right != null)
						{
							// With two children the successor is taken from the list; it is the
							// leftmost node of the right subtree, so it has no left child and only
							// its right child is spliced up.
							removedNode = next;
							childNode = next.right;
						}
						else if (left != null)
						{
							childNode = left;
						}
						else if (right != null)
						{
							childNode = right;
						}
						if (!removedNode.isRedNode)
						{
							// When the successor was this node's direct right child it takes this
							// place in the tree and becomes the parent of childNode, so
							// rebalancing starts from it.
							branchNode = (removedNode.parent == this ? removedNode : removedNode.parent);
						}

						// Order matters: the removed node is spliced out first, then the successor
						// is moved into this position, then the list link is closed.
						removedNode.ReplaceNode(childNode);
						CopyNode(removedNode);
						ConnectNeighbours();
						queue.DecrementCount();

						if (branchNode != null)
						{
							queue.BalanceNodeForDelete(branchNode, childNode);
						}

						queue.EndLogQueueErrors("Dispose: " + Key, builder);
					}
				}

				// Runs whether or not the node was queued, leaving no links to other nodes.
				FreeNode();
			}
		}

		#region node navigation

		internal AdmissionObject Uncle
		{
			get
			{
				AdmissionObject result = null;
				if (parent != null)
				{
					result = parent.Brother;
				}
				return result;
			}
		}
		internal AdmissionObject Brother
		{
			get
			{
				AdmissionObject result = null;
				if (parent != null)
				{
					if (this == parent.left)
					{
						result = parent.right;
					}
					else
					{
						result = parent.left;
					}
				}
				return result;
			}
		}
		internal AdmissionObject GrandParent
		{
			get
			{
				AdmissionObject result = null;
				if (parent != null)
				{
					result = parent.parent;
				}
				return result;
			}
		}
		internal AdmissionObject Child
		{
			get { return (left ?? right); }
		}

		/// <summary>
		/// Puts source into this node's tree position and colour. When source differs, this node
		/// has a left child; its right may be null because ReplaceNode can have replaced it with
		/// the successor's child.
		/// </summary>
		internal void CopyNode(AdmissionObject source)
		{
			if (source != this)
			{
				if (parent != null)
				{
					if (parent.left == this)
					{
						parent.left = source;
					}
					else
					{
						parent.right = source;
					}
				}
				else
				{
					queue.SetRoot(source);
				}

				left.parent = source;
				if (right != null)
				{
					right.parent = source;
				}
				source.left = left;
				source.right = right;
				source.parent = parent;
				source.isRedNode = isRedNode;
			}
		}
		/// <summary>
		/// Links replacement to this node's parent, or makes it the root; this node's own links are
		/// left as they were.
		/// </summary>
		internal void ReplaceNode(AdmissionObject replacement)
		{
			if (replacement != null)
			{
				replacement.parent = parent;
			}
			if (parent != null)
			{
				if (parent.left == this)
				{
					parent.left = replacement;
				}
				else
				{
					parent.right = replacement;
				}
			}
			else
			{
				queue.SetRoot(replacement);
			}
		}
		internal void FreeNode()
		{
			prev = null;
			next = null;
			left = null;
			right = null;
			parent = null;
			queue = null;
			isRedNode = true;
		}
		internal void ConnectNeighbours()
		{
			if (prev != null)
			{
				prev.next = next;
			}
			if (next != null)
			{
				next.prev = prev;
			}
		}
		internal void InsertNextNeighbour(AdmissionObject neighbour)
		{
			neighbour.next = next;
			this.next = neighbour;
			neighbour.prev = this;
			if (neighbour.next != null)
			{
				neighbour.next.prev = neighbour;
			}
		}
		internal void InsertPrevNeighbour(AdmissionObject neighbour)
		{
			neighbour.prev = prev;
			prev = neighbour;
			neighbour.next = this;
			if (neighbour.prev != null)
			{
				neighbour.prev.next = neighbour;
			}
		}

		/// <summary>
		/// ReplaceNode runs first because it reads this node's old parent; the right child's left
		/// subtree then becomes this node's right.
		/// </summary>
		internal void RotateLeft()
		{
			if (right != null)
			{
				ReplaceNode(right);

				parent = right;
				if (right.left != null)
				{
					right.left.parent = this;
				}
				right = right.left;
				parent.left = this;
			}
		}
		internal void RotateRight()
		{
			if (left != null)
			{
				ReplaceNode(left);

				parent = left;
				if (left.right != null)
				{
					left.right.parent = this;
				}
				left = left.right;
				parent.right = this;
			}
		}

		#endregion

		#region comparable interface
		/// <summary>
		/// Anything that is not an AdmissionObject, including null, compares as smaller.
		/// </summary>
		public int CompareTo(object obj)
		{
			int result = -1;
			AdmissionObject other = obj as AdmissionObject;
			if (other != null)
			{
				result = LastUseTime.CompareTo(other.LastUseTime);
			}
			return result;
		}
		public int CompareTo(AdmissionObject other)
		{
			return LastUseTime.CompareTo(other.LastUseTime);
		}
		#endregion
	}
}
