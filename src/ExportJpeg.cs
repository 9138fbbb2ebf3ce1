/*
 * Declares an empty exporter with only a parameterless constructor; it holds no state and writes
 * nothing.
 */
#region Using Directives

using System.Drawing.Printing;

using CommonDataStructures;

using LMSDataContainerWrapper;


#endregion // Using Directives

namespace Quantification
{
    public class ExportJpeg
    {
        #region Init and Dispose

        public ExportJpeg()
        {
        }
        #endregion // Init & Dispose


    }
}
