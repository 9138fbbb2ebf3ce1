/*
 * Enumerates three application modes, valued zero to two in declaration order.
 */
namespace Quantification
{
	public enum ApplicationMode
	{
		eNormal,
		eFRAP,
		eFRAPXT,
	}
}
