/*
 * Lists the two motion tool types, object and vector, valued zero and one.
 */
namespace Quantification
{
	public enum EQuantifyMotionToolType
	{
		eObject,
		eVector
	} ;
}
