using System.Drawing;

namespace Quantification
{
	/// <summary>
	/// Tags the command as having an image exported
	/// </summary>
	public interface IQuantificationCommandExportImage
	{
		/// <summary>
		///   Executes the command.
		/// </summary>
		/// <returns>Returns true if successful, else false.</returns>
		bool Do();

		/// <summary>
		/// Image to be exported when command executed
		/// </summary>
		Bitmap Image
		{
			// Write only: the image is handed in before Do runs, and implementers must not expect
			// callers to read it back.
			set;
		}

	}
}
