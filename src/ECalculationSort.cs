/*
 * Lists ways to sort calculations: by channels, by ROIs, or freely.
 */
namespace Quantification
{
	public enum ECalculationSort
	{
		eChannels,
		eROIs,
		eFree
	}
}
