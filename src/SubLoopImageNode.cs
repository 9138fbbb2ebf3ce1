/*
 * Pairs a data-container node with its loop number, timestamp and image number; the image number
 * defaults to the all-ones sentinel InvalidImageNr.
 */
using System;
using CommonDataStructures;

namespace Quantification
{
	public class SubLoopImageNode
	{
		public SubLoopImageNode(DCNode Node, UInt64 LoopNr, DateTime TimeStamp, UInt64 imageNr = InvalidImageNr)
		{
			this.TimeStamp = TimeStamp;
			this.Node = Node;
			this.ImageNr = imageNr;
			this.LoopNr = LoopNr;
		}

		public const UInt64 InvalidImageNr = 0xFFFFFFFFFFFFFFFF;
		public DateTime TimeStamp;
		public DCNode Node;
		public UInt64 ImageNr;
		public UInt64 LoopNr;
	}
}
