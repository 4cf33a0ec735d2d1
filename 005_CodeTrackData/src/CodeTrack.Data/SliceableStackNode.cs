/*
 * Builds call trees of SliceableStackNode keyed by function offset, summing cycles, durations and
 * counts per node. The instance Add merges a processed stack subtree recursively into the
 * children. The static Add instead threads one processed sample into a StackNode tree. Get finds
 * or creates a child by offset, and Increment accumulates into a node.
 */
using CodeTrack.Common.Communication;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CodeTrack.Data
{
	public class SliceableStackNode
	{
		public ulong FunctionOffset;
		public ulong OuterCycles;
		public double OuterDuration;
		public double InnerDuration;
		public ulong Count;

		public List<SliceableStackNode> Nodes;

		public SliceableStackNode(ulong functionOffset)
		{
			Nodes = new List<SliceableStackNode>();
			OuterDuration = 0;
			InnerDuration = 0;
			OuterCycles = 0;
			FunctionOffset = functionOffset;
			// Nodes built here start with Count at ulong.MaxValue, while children created by Add
			// start at 0.
			Count = ulong.MaxValue;
		}


		public void Add(processedData.StackNode node)
		{
			// A node whose offset is ulong.MaxValue is skipped together with its whole subtree.
			if (node.FunctionOffset == ulong.MaxValue)
				return;

			// Children are matched by offset with a linear scan. Merging the same subtree twice
			// doubles its sums instead of adding new children.
			var item = Nodes.FirstOrDefault(n => n.FunctionOffset == node.FunctionOffset);

			if (item == null)
				Nodes.Add(item = new SliceableStackNode(node.FunctionOffset) { Count = 0 });

			item.OuterCycles += node.OuterCycles;
			item.OuterDuration += node.OuterDuration;
			item.InnerDuration += node.InnerDuration;

			item.Count += node.Count;

			foreach (var n in node.Nodes)
				item.Add(n);
		}

		public static bool Add(StackNode node, processedData.StackSample sample, InfoCollection infos)
		{
			var current = node;

			// Rejects the entire sample when any offset is missing from infos.MethodInfos, so the
			// tree is never extended only part of the way.
			if (sample.FunctionOffsets.Distinct().Any(n => !infos.MethodInfos.ContainsKey(n)))
				return false;

			// Each offset becomes a child of the previous one, in the order the sample lists them.
			foreach (var fid in sample.FunctionOffsets)
			{
				var parent = current;

				current = parent.Nodes.FirstOrDefault(n => n.FunctionId == fid);

				if (current == null)
				{
					current = new StackNode(fid)
					{
						OuterDuration = sample.Chronoweight,
						OuterCycles = sample.Threadcycles,
						InnerDuration = sample.Chronoweight
					};

					parent.Nodes.Add(current);
				}
				else
				{
					current.OuterDuration += sample.Chronoweight;
					current.OuterCycles += sample.Threadcycles;
					// On an existing node, InnerDuration is reset to the new accumulated
					// OuterDuration.
					current.InnerDuration = current.OuterDuration;
				}
			}

			return true;
		}

		/// <summary>
		/// OuterDuration, OuterCycles and Count accumulate, while InnerDuration is overwritten by
		/// the latest duration.
		/// </summary>
		public void Increment(double duration, ulong cycles, ulong count)
		{
			OuterDuration += duration;
			OuterCycles += cycles;
			InnerDuration = duration;
			Count += count;
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SliceableStackNode Get(ulong functionOffset)
		{
			var node = Nodes.FirstOrDefault(n => n.FunctionOffset == functionOffset);

			if (node == null)
				Nodes.Add(node = new SliceableStackNode(functionOffset));

			return node;
		}




	}






}
