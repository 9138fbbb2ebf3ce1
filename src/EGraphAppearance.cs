/*
 * Lists graph appearances; eNone is zero, so it is the default value.
 */
namespace Quantification
{
	public enum EGraphAppearance
	{
		eNone,
		eLine,
		eBar,
		ePoint
	}
}
