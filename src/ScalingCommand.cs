/*
 * Two scaling commands: eAccept is zero and the default, and eCancel is one.
 */
namespace Quantification
{
	public enum ScalingCommand
	{
		eAccept,
		eCancel
	}
}
