using System.Collections;
using CommonDataStructures;
using CommonDataStructures.ClonableGenericCollections;
using CommonDataStructures.SISystem;
using SoftwarePatterns;

namespace Quantification
{
	/// <summary>
	/// This interface is implemented by all the Quantification result wrappers.
	/// </summary>
	public interface IQuantificationResults
	{
		/// <summary>
		/// Read only, so implementers fix the ID; callers cannot reassign it.
		/// </summary>
		uint ID { get;}

		/// <summary>
		/// The name of a result.
		/// </summary>
		string Name { get; set; }

		/// <summary>
		/// The currently used selectors.  
		/// </summary>
		ArrayList Selectors { get;}

		/// <summary>
		/// This method returns all possible selections for a given selector name.
		/// </summary>
		ArrayList GetSelectorPossibilities(string SelectorName);

		/// <summary>
		/// This property returns the subjectEntry that is associated with the result.
		/// Needed for new UI.
		/// </summary>
		ISubjectEntry SubjectEntry { get; }

		/// <summary>
		/// This method returns all ResultObjects that fit the selection set in WantedSelection.
		/// WantedSelection is a Hashtabel with the Selection names as keyes and the Selection objects as values.
		/// </summary>
		ArrayList Select(Hashtable WantedSelection, string CalculatorType);

		/// <summary>
		/// This method returns all ResultObjects irrespective of selection.
		/// </summary>
		ArrayList GetAllResultObjects();

		/// <summary>
		/// This method overwrites the maximal possible value for results of the given CalculatorType.
		/// </summary>
		void SetMaximalPossibleValue(string CalculatorType, double MaxPosValue);

		/// <summary>
		/// This method returns the maximal possible value for results of the given CalculatorType.
		/// </summary>
		double GetMaximalPossibleValue(string CalculatorType);

		/// <summary>
		/// This method returns the maximal possible value for this result file.
		/// </summary>
		double GetMaximalPossibleValue();

		/// <summary>
		/// This method overwrites the minimal possible value for results of the given CalculatorType.
		/// </summary>
		void SetMinimalPossibleValue(string CalculatorType, double MinPosValue);

		/// <summary>
		/// This method returns the minimal possible value for results of the given CalculatorType.
		/// </summary>
		double GetMinimalPossibleValue(string CalculatorType);

		/// <summary>
		/// This method returns the minimal possible value for this result file.
		/// </summary>
		double GetMinimalPossibleValue(); 

		/// <summary>
		/// PositionMarkers of the result container
		/// </summary>
		ITSubjectEntry<ClonableList<PositionMarker>> PositionMarkers { get;}
		
		/// <summary>
		/// Entry with system of units
		/// </summary>
		ITSubjectEntryReadOnly<LMSQuantityConfiguration> SystemOfUnits { get;}
	}
}
