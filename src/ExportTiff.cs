/*
 * Declares an empty exporter type with just a parameterless constructor.
 */
using System.Drawing.Imaging;

namespace Quantification
{
    public class ExportTiff
    {
        #region Init & Fini
        public ExportTiff()
        {
        }
        #endregion // Init & Fini


    }
}
