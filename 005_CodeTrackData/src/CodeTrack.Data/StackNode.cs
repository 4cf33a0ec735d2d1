/*
 * StackNode forms a call tree keyed by function id that sums cycles, durations and counts. The
 * instance Add merges a raw stack subtree, and the static Add threads one raw sample down the
 * tree. Get finds or creates a child, and Increment accumulates into a node.
 */
using CodeTrack.Common.Communication;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CodeTrack.Data
{
	public class StackNode
	{
		public ulong FunctionId;
		public ulong OuterCycles;
		public double OuterDuration;
		public double InnerDuration;
		public ulong Count;

		public List<StackNode> Nodes;

		public StackNode(ulong functionId)
		{
			Nodes = new List<StackNode>();
			OuterDuration = 0;
			InnerDuration = 0;
			OuterCycles = 0;
			FunctionId = functionId;
			// Directly constructed nodes, including those from Get, start with Count at
			// ulong.MaxValue, while Add-created children start at 0.
			Count = ulong.MaxValue;
		}


		/// <summary>
		/// Unlike the sliceable variant, no function id is skipped; every raw node and its subtree
		/// are merged.
		/// </summary>
		public void Add(rawdata.StackNode node)
		{
			var item = Nodes.FirstOrDefault(n => n.FunctionId == node.FunctionId);

			if (item == null)
				Nodes.Add(item = new StackNode(node.FunctionId) { Count = 0 });

			item.OuterCycles += node.OuterCycles;
			item.OuterDuration += node.OuterDuration;
			item.InnerDuration += node.InnerDuration;
			item.Count += node.Count;

			foreach (var n in node.Nodes)
				item.Add(n);
		}

		public static bool Add(StackNode node, rawdata.StackSample sample, InfoCollection infos)
		{
			var current = node;

			// All ids must be known before anything is inserted, so a sample with one unknown id
			// leaves the tree unchanged.
			if (sample.FunctionIds.Distinct().Any(n => !infos.MethodInfos.ContainsKey(n)))
				return false;

			foreach (var fid in sample.FunctionIds)
			{
				var parent = current;

				// Follows or creates one child per id. For ids [A, B], the path goes root → A → B,
				// and each node on it gets the sample's weight.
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
					// InnerDuration mirrors the accumulated OuterDuration once a node has been hit
					// more than once.
					current.InnerDuration = current.OuterDuration;
				}
			}

			return true;
		}

		/// <summary>
		/// InnerDuration keeps only the last duration passed in, while the other three fields add
		/// up.
		/// </summary>
		public void Increment(double duration, ulong cycles, ulong count)
		{
			OuterDuration += duration;
			OuterCycles += cycles;
			InnerDuration = duration;
			Count += count;
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public StackNode Get(ulong functionId)
		{
			var node = Nodes.FirstOrDefault(n => n.FunctionId == functionId);

			if (node == null)
				Nodes.Add(node = new StackNode(functionId));

			return node;
		}




	}






}
