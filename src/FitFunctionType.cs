namespace Quantification
{
	/// <summary>
	/// This enum represents the different Types of fit functions:
	/// - SingleExponential Fit
	/// - DoubleExponential Fit
	/// - SinSquare Fit
	/// - Test function
	/// </summary>
	public enum FitFunctionType
	{
		/// <summary>
		/// Order sets the numeric values; a new model added at the end keeps stored values valid.
		/// </summary>
		eSingleExponential,
		eDoubleExponential,
		eSinSquare,
        eTestFunction, 
	}
}
