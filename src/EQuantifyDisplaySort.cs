/*
 * Lists display sort choices: by channels, by ROIs, or all together.
 */
namespace Quantification
{
	public enum EQuantifyDisplaySort 
	{
		eChannnels,
		eROIs,
		eAll
	}
}
