/*
 * Lists ROI and channel calculator types; eNone is zero, so it is the default.
 */
namespace Quantification
{
	public enum EROIChannelCalculatorType
	{
		eNone,
		eChannelRoiCalculator,
		eImageRatioCalculator,
		eImageRatioEPhysCalculator
	}
}
