/*
 * Lists the four intensity tool types, valued zero to three in order.
 */
namespace Quantification
{
	public enum EQuantifyIntensityToolType
	{
		eLineProfile,
		eStackProfile,
		eHistogram,
		ePSF
	}
}
