/*
 * Accepts every stack profile dimension; the stack profile base uses it when given no filter.
 */
namespace Quantification
{
    public class QuantifyStackProfileDimFilter_All : IQuantifyStackProfileDimFilter
    {
        #region IQuantifyStackProfileDimFilter Member

        public bool CheckDim(EStackProfileDimIdentifier Dim)
        {
            return true;
        }

        #endregion
    }
}
