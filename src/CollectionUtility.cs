using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Obtanix.Utility
{
	/// <summary>
	/// Extension methods that allow simpler access to <see cref="SerializationInfo"/> members.
	/// </summary>
	public static class SerializationInfoExtensions
	{
		/// <summary>
		/// Gets a <see cref="SerializationInfo"/>.
		/// </summary>
		/// <typeparam name="T">The <see cref="Type"/> of the member.</typeparam>
		/// <param name="info">
		/// <see cref="SerializationInfo"/>.
		/// </param>
		/// <param name="memberName">
		/// The name of the <see cref="SerializationInfo"/>.
		/// </param>
		/// <returns>
		/// The object in the <see cref="SerializationInfo"/>.
		/// </returns>
		public static T Get<T>(this SerializationInfo info, string memberName)
		{
			// The cast is unchecked against the stored type, so a mismatched member throws
			// InvalidCastException here rather than returning a default.
			return (T)info.GetValue(memberName, typeof(T));
		}

		/// <summary>
		/// Try to get a <see cref="SerializationInfo"/>.
		/// </summary>
		/// <typeparam name="T">The <see cref="Type"/> of the member.</typeparam>
		/// <param name="info">
		/// <see cref="SerializationInfo"/>.
		/// </param>
		/// <param name="memberName">
		/// The name of the <see cref="SerializationInfo"/>.
		/// </param>
		/// <param name="member">
		/// If the member exists it is changed, otherwise left alone.
		/// </param>
		/// <returns>
		/// True if the member exists, otherwise false.
		/// </returns>
		public static bool TryGet<T>(this SerializationInfo info, string memberName, ref T member)
		{
			// Checks through this file's CanGetValue extension, not a SerializationInfo member, so
			// a stored null counts as gettable for any T that can hold null.
			if (!info.CanGetValue(memberName, typeof(T)))
			{
				return false;
			}

			// The member is assigned only after the type check passes, so on false the caller's
			// value is left exactly as it was.
			member = info.Get<T>(memberName);
			return true;
		}

		/// <summary>
		/// Test if a <see cref="SerializationInfo"/> exists.
		/// </summary>
		/// <param name="info">
		/// <see cref="SerializationInfo"/>.
		/// </param>
		/// <param name="member">
		/// The name of the <see cref="SerializationInfo"/>.
		/// </param>
		/// <returns>
		/// True if the member exists, otherwise false.
		/// </returns>
		public static bool Exists(this SerializationInfo info, string member)
		{
			// SerializationInfo has no lookup by name, so this walks every entry; the name match
			// is ordinal and case-sensitive.
			var iterator = info.GetEnumerator();
			while (iterator.MoveNext())
			{
				if (iterator.Current.Name.Equals(member))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Test if a <see cref="SerializationInfo"/> exists and that it is of a <see cref="Type"/>.
		/// </summary>
		/// <param name="info">
		/// <see cref="SerializationInfo"/>.
		/// </param>
		/// <param name="member">
		/// The name of the <see cref="SerializationInfoEnumerator"/>.
		/// </param>
		/// <param name="type">The types the member must be.</param>
		/// <returns>
		/// True if the member exists, otherwise false.
		/// </returns>
		public static bool CanGetValue(this SerializationInfo info, string member, Type type)
		{
			var iterator = info.GetEnumerator();
			while (iterator.MoveNext())
			{
				if (iterator.Current.Name.Equals(member))
				{
					var currentType = iterator.Current.ObjectType;
					// A null value matches any requested type that can hold null.
					return
						iterator.Current.Value == null
							? (!type.IsValueType || Nullable.GetUnderlyingType(type) != null)
							: (currentType == type
								|| currentType.GetInterfaces().Contains(type)
								|| currentType.IsSubclassOf(type));
				}
			}

			// A missing member and a member of the wrong type both give false, so callers cannot
			// tell the two apart.
			return false;
		}
	}

	/// <summary>
	/// A simple priority queue using a sorted linked list.
	/// </summary>
	/// <typeparam name="T">The type of object to be stored in the <see cref="PriorityQueue{T}"/>.</typeparam>
	public sealed class PriorityQueue<T>
	{
		#region Constants and Fields
		// Default initial capacity.
		private const int Capacity = 31;
		/// <summary>
		/// Entries stay sorted by ascending priority, so index 0 is always the next item to
		/// dequeue.
		/// </summary>
		private readonly List<Entry> _entries;
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new <see cref="PriorityQueue{T}"/> instance that is empty, has the default initial capacity, and uses the default equality comparer.
		/// </summary>
		public PriorityQueue()
		{
			_entries = new List<Entry>(Capacity);
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets the number of items contained within the <see cref="PriorityQueue{T}"/>.
		/// </summary>
		/// <value>
		/// The number of items held within the <see cref="PriorityQueue{T}"/>.
		/// </value>
		public int Count
		{
			get
			{
				return _entries.Count;
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Removes and returns the item at the beginning of the <see cref="PriorityQueue{T}"/>.
		/// </summary>
		/// <returns>
		/// The item that is removed from the beginning of the <see cref="PriorityQueue{T}"/>.
		/// </returns>
		/// <exception cref="InvalidOperationException">
		/// The <see cref="PriorityQueue{T}"/> is empty.
		/// </exception>
		public T Dequeue()
		{
			if (_entries.Count < 1)
			{
				throw new InvalidOperationException("PriorityQueue is empty");
			}

			var item = _entries[0].Item;
			// RemoveAt(0) shifts every remaining entry, so a dequeue costs time linear in Count.
			_entries.RemoveAt(0);
			return item;
		}

		/// <summary>
		/// Adds an item to the <see cref="PriorityQueue{T}"/>.
		/// </summary>
		/// <param name="item">
		/// The item to add to the <see cref="PriorityQueue{T}"/>.
		/// </param>
		/// <param name="priority">The priority of the item to be enqueued (Lower numbers processed first).</param>
		/// <exception cref="ArgumentNullException">
		/// The item is null.
		/// </exception>
		public void Enqueue(T item, long priority)
		{
			if (item == null)
			{
				throw new ArgumentNullException("Null item enqueued");
			}

			// Insert, sorted smallest (priority 0) to largest.
			for (var index = _entries.Count - 1; index >= 0; index--)
			{
				// Using <= places a new item after every existing one of equal priority, so equal
				// priorities come out first-in first-out. For example, entering A and B both at 5,
				// then C at 3, dequeues C, A, B.
				if (_entries[index].Priority <= priority)
				{
					_entries.Insert(index + 1, new Entry(item, priority));
					return;
				}
			}

			// Reached when the queue is empty or every stored priority is larger than the new one.
			_entries.Insert(0, new Entry(item, priority));
		}

		/// <summary>
		/// Clears the items held within the <see cref="PriorityQueue{T}"/>.
		/// </summary>
		public void Clear()
		{
			_entries.Clear();
		}

		/// <summary>
		/// Removes the first occurrence of a specific object from the<see cref="PriorityQueue{T}"/>.
		/// </summary>
		/// <param name="item">
		/// The object to remove from the <see cref="PriorityQueue{T}"/>.
		/// </param>
		public void Remove(T item)
		{
			// When nothing matches, FirstOrDefault gives a default Entry whose Item is the default
			// of T, and the checks below then skip the removal.
			var entry = _entries.FirstOrDefault(e => item.Equals(e.Item));
			if (entry.Item != null && item.Equals(entry.Item))
			{
				// List.Remove compares entries by value, so it removes the first entry equal in
				// both item and priority, which is the one just found.
				_entries.Remove(entry);
			}
		}

		/// <summary>
		/// Removes the all the items that match the conditions defined by the specified predicate.
		/// </summary>
		/// <param name="predicate">
		/// The predicate that defines the conditions of the elements to remove.
		/// </param>
		public void RemoveAll(Predicate<T> predicate)
		{
			// Removes every matching entry, not just the first; the relative order of the rest is
			// kept.
			_entries.RemoveAll(entry => predicate(entry.Item));
		}
		#endregion

		#region Nested Classes
		/// <summary>
		/// A entry that holds the priority of each item within the <see cref="PriorityQueue{T}"/>.
		/// </summary>
		public struct Entry
		{
			#region Constructors
			/// <summary>
			/// Initializes a new instance of the <see cref="Entry"/> struct.
			/// </summary>
			/// <param name="item">The item of the <see cref="PriorityQueue{T}"/>.</param>
			/// <param name="priority">The priority of the item.</param>
			public Entry(T item, long priority)
			{
				Item = item;
				Priority = priority;
			}
			#endregion

			#region Properties
			/// <summary>
			/// Gets the item held within the entry.
			/// </summary>
			/// <value>
			/// A reference to the item held within the entry.
			/// </value>
			public T Item { get; }

			/// <summary>
			/// Gets the priority held within the entry.
			/// </summary>
			/// <value>
			/// The priority of the item held within the entry.
			/// </value>
			public long Priority { get; }
			#endregion
		}
		#endregion
	}
}
