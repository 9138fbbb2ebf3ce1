namespace Quantification
{
	/// <summary>
	/// This enum represents the possible dimension identifiers
	/// The ones with constant values match the ones of ImageDescription and MetaData Dimension identifiers and are set here
	/// explictitly so as not to cause problems with the switch statements
	/// </summary>
	public enum EStackProfileDimIdentifier 
	{
		/// <summary>
		/// Values up to 11 are fixed to match other dimension identifiers; renumbering them breaks
		/// that match.
		/// </summary>
		eDim_void=0,
		eDim_x=1,
		eDim_y=2,
		eDim_z=3,
		eDim_t=4,
		eDim_lambda=5,
		/// <summary>
		/// Lambda excitation is 9, out of order on purpose; gaps at 8 and 10 are left unused.
		/// </summary>
		eDim_lambda_excitation=9,
		eDim_rotation=6,
		eDim_xt_slices=7,
		eDim_loop = 11,
		/// <summary>
		/// Logical and line dimensions use high values so they cannot clash with the matching
		/// range.
		/// </summary>
		eDim_LogicalChannel = 10000,
		eDim_LogicalT = 10001,
		eDim_lines = 20000
	}
}
