/*
 * Accepts only the lambda, lambda excitation and logical channel dimensions, the set
 * QuantifyLambdaChannelProfile.CheckDim allows while no dimension is pinned.
 */
namespace Quantification
{
    public class QuantifyStackProfileDimFilter_LambdaChannel : IQuantifyStackProfileDimFilter
    {
        #region IQuantifyStackProfileDimFilter Member

        public bool CheckDim(EStackProfileDimIdentifier Dim)
        {
            if (Dim == EStackProfileDimIdentifier.eDim_lambda)
                return true;
            if (Dim == EStackProfileDimIdentifier.eDim_lambda_excitation)
                return true;
            if (Dim == EStackProfileDimIdentifier.eDim_LogicalChannel)
                return true;

            return false;
        }

        #endregion
    }
}
