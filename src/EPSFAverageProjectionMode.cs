namespace Quantification
{
	/// <summary>
	/// This enum represents the possible average projection modes for calculating a PSF.
	/// </summary>
	public enum EPSFAverageProjectionMode
	{
		/// <summary>
		/// eHorizontal is the default value, zero, for an unset field.
		/// </summary>
		eHorizontal,
		eVertical
	}
}
