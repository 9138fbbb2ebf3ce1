/*
 * Holds six result entries for a range marker: the X and Y values at its left and right ends and
 * the X and Y differences, all created in the constructor, each with false as second argument.
 */
using SoftwarePatterns;
using CommonDataStructures;
using LMSDataContainerWrapper;
using System.Windows.Forms;
using System.Resources;

namespace Quantification
{
class Table_RangeMarkerData : Table
{
	public TableEntry_Common Delta_Y;
	public TableEntry_Common Delta_X;
	public TableEntry_Common X_Left;
	public TableEntry_Common X_Right;
	public TableEntry_Common Y_Left;
	public TableEntry_Common Y_Right;

	public Table_RangeMarkerData() : base(1)
	{
		X_Left = CreateCommonEntry("X_Left", false);
		Y_Left = CreateCommonEntry("Y_Left", false);
		X_Right = CreateCommonEntry("X_Right", false);
		Y_Right = CreateCommonEntry("Y_Right", false);
		Delta_Y = CreateCommonEntry("Delta_Y", false);
		Delta_X = CreateCommonEntry("Delta_X", false);
	}
}
}
