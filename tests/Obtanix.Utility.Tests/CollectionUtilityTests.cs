/*
 * Tests for the library's priority queue and for the SerializationInfo extension methods. The
 * queue tests check dequeue order by priority, removal, and the errors for empty and null input.
 * The serialization tests round-trip a small ISerializable sample by hand: Serialize fills a
 * SerializationInfo through GetObjectData, and Deserialize passes it to the protected constructor,
 * which reads the members back through Get, TryGet and Exists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Xunit;

namespace Obtanix.Utility.Tests
{
	public class PriorityQueueTests
	{
		[Fact]
		public void Dequeue_LowerPriorityFirstAndEqualInOrder()
		{
			var queue = new PriorityQueue<string>();
			queue.Enqueue("A", 5);
			queue.Enqueue("B", 5);
			queue.Enqueue("C", 3);
			queue.Enqueue("D", 9);
			// Priority 3 is lower than 5 and 9, so C comes out first. A and B share priority 5 and
			// leave in the order they were enqueued.
			Assert.Equal(new[] { "C", "A", "B", "D" }, new[] { queue.Dequeue(), queue.Dequeue(), queue.Dequeue(), queue.Dequeue() });
		}

		[Fact]
		public void Remove_RemoveAllAndClear_TakeItemsOut()
		{
			var queue = new PriorityQueue<string>();
			foreach (var item in new[] { "a1", "b1", "a2", "b2", "c" })
			{
				queue.Enqueue(item, 1);
			}

			queue.Remove("b1");
			// Removing an absent item does nothing, so the count drops only from 5 to 4.
			queue.Remove("missing");
			Assert.Equal(4, queue.Count);
			queue.RemoveAll(item => item.StartsWith("a"));
			// RemoveAll takes out a1 and a2, which leaves b2 and c at equal priority. b2 was
			// enqueued first, so it comes out first.
			Assert.Equal("b2", queue.Dequeue());
			queue.Clear();
			Assert.Equal(0, queue.Count);

			var numbers = new PriorityQueue<int>();
			numbers.Enqueue(0, 0);
			// The only entry is the default int 0, and removing an absent 7 must not take it out.
			numbers.Remove(7);
			Assert.Equal(1, numbers.Count);
		}

		[Fact]
		public void EmptyDequeueAndNullEnqueue_Throw()
		{
			var queue = new PriorityQueue<string>();
			Assert.Throws<InvalidOperationException>(() => queue.Dequeue());
			Assert.Throws<ArgumentNullException>(() => queue.Enqueue(null, 1));
		}
	}

	public class SerializationInfoExtensionsTests
	{
		[Serializable]
		private class Sample : ISerializable
		{
			public string Name = "unset";
			public int Count = -1;
			public bool HasTags;

			public Sample()
			{
			}

			protected Sample(SerializationInfo info, StreamingContext context)
			{
				Name = info.Get<string>("Name");
				// When the member is missing or is not an int, TryGet leaves Count at its initial
				// -1.
				info.TryGet("Count", ref Count);
				HasTags = info.Exists("Tags");
			}

			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("Name", Name);
				info.AddValue("Count", Count);
				info.AddValue("Tags", new List<string>());
			}

			public static Sample Deserialize(SerializationInfo info) => new Sample(info, default);
		}

		private static SerializationInfo Serialize(Sample sample)
		{
#pragma warning disable SYSLIB0050
			var info = new SerializationInfo(typeof(Sample), new FormatterConverter());
#pragma warning restore SYSLIB0050
			sample.GetObjectData(info, default);
			return info;
		}

		[Fact]
		public void DeserializationConstructor_ReadsItsMembers()
		{
			var copy = Sample.Deserialize(Serialize(new Sample { Name = "tool", Count = 3 }));
			Assert.Equal("tool", copy.Name);
			Assert.Equal(3, copy.Count);
			Assert.True(copy.HasTags);
		}

		[Fact]
		public void TryGet_LeavesTheValueForAMissingOrOtherTypedMember()
		{
			var info = Serialize(new Sample { Name = "tool" });
			var count = 7;
			Assert.False(info.TryGet("Missing", ref count));
			// Name holds a string, so TryGet into an int fails just as it does for a missing
			// member, and count stays 7.
			Assert.False(info.TryGet("Name", ref count));
			Assert.Equal(7, count);
			var name = "";
			Assert.True(info.TryGet("Name", ref name));
			Assert.Equal("tool", name);
		}

		[Fact]
		public void ExistsAndCanGetValue_MatchNameAndType()
		{
			var info = Serialize(new Sample());
			info.AddValue("Error", new ArgumentException());
			Assert.False(info.Exists("name"));
			Assert.True(info.CanGetValue("Tags", typeof(List<string>)));
			// CanGetValue accepts any type the stored value can be assigned to: a List as
			// IEnumerable, and an ArgumentException as Exception. Member names must match case
			// exactly.
			Assert.True(info.CanGetValue("Tags", typeof(IEnumerable<string>)));
			Assert.True(info.CanGetValue("Error", typeof(Exception)));
			Assert.False(info.CanGetValue("Tags", typeof(string)));
			Assert.False(info.CanGetValue("tags", typeof(List<string>)));
		}
	}
}
