/*
 * Combinable bit flags for result kinds, for example eGraph | eTable = 5; eAll sets all sixteen
 * bits.
 */
using System;

namespace Quantification
{
	[Flags]
	public enum ResultType : ushort
	{
		eNone = 0,
		eGraph = 1,
		eImage = 2,
		eTable = 4,
		eAll = 65535
	}
}
