using System.Xml.Serialization;

namespace Quantification
{
/// <summary>
/// One fit parameter: its name, value, and whether it is held fixed during the fit.
/// </summary>
public class ParamInfo : System.ICloneable
{
	public object Clone()
	{
		ParamInfo info = new ParamInfo();
		info.Value = this.Value;
		info.Hold = this.Hold;
		// The name has no public setter, so a clone keeps it; a fresh instance always has an empty
		// name.
		info.name = this.name;
		return info;
	}
	# region public read only properties
	/// <summary>
	/// Parameter name.
	/// </summary>
	public string Name
	{
		get { return name; }
	}
	#endregion //public read only properties

	# region public read/write properties
	/// <summary>
	/// Parameter value.
	/// </summary>
	public double Value;
	/// <summary>
	/// True if parameter is fixed, false if free.
	/// </summary>
	public bool Hold;
	#endregion // public read/write properties

	#region private properties
	/// <summary>
	/// contains the parameter name.
	/// </summary>
	private string name = "";
	#endregion // private properties
}
}
