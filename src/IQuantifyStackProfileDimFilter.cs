/*
 * Declares one test, CheckDim, which returns true or false for a stack profile dimension
 * identifier.
 */
using LMSDataContainerWrapper;
using SoftwarePatterns;
using CommonDataStructures;

namespace Quantification
{
	public interface IQuantifyStackProfileDimFilter
	{
		bool CheckDim(EStackProfileDimIdentifier Dim);
	}
}
