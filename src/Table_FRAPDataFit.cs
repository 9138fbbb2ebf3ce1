/*
 * Holds the result entries of a FRAP data fit: two amplitude and tau pairs, the final value, the
 * half-life, the immobile amplitude and fraction, and the pre-bleach, first post and last post
 * values. All eleven entries are created in the constructor, each with false as second argument.
 */
using CommonDataStructures;
using System.Resources;

namespace Quantification
{
class Table_FRAPDataFit : Table
{ 
	public TableEntry_Common Tau1;
	public TableEntry_Common Tau2;
	public TableEntry_Common Amplitude1;
	public TableEntry_Common Amplitude2;
	public TableEntry_Common InfinityValue;
	public TableEntry_Common ImobileAmplitude;
	public TableEntry_Common ImobileFraction;
	public TableEntry_Common PreBleach;
	public TableEntry_Common FirstPost;
	public TableEntry_Common LastPost;
	public TableEntry_Common HalfLifeValue;
	public Table_FRAPDataFit() : base(1)
	{
		Amplitude1 = CreateCommonEntry("Amplitude1", false);
		Tau1 = CreateCommonEntry("Tau1", false);
		Amplitude2 = CreateCommonEntry("Amplitude2", false);
		Tau2 = CreateCommonEntry("Tau2", false);
		// For four entries the key strings differ from the field names: Final Value, Half-Life,
		// Ampl. immobile and Fraction immobile.
		InfinityValue = CreateCommonEntry("Final Value", false);
		HalfLifeValue = CreateCommonEntry("Half-Life", false);
		ImobileAmplitude = CreateCommonEntry("Ampl. immobile", false);
		ImobileFraction = CreateCommonEntry("Fraction immobile", false);
		PreBleach = CreateCommonEntry("PreBleach", false);
		FirstPost = CreateCommonEntry("FirstPost", false);
		LastPost = CreateCommonEntry("LastPost", false);
	}
}
}
