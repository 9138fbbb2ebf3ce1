/*
 * Lists quantification kinds; eNone is zero, so it is the default value.
 */
namespace Quantification
{
	public enum EQuantification
	{
		eNone,
		eIntensity,
		eMotion,
		eColocalization
	}
}
