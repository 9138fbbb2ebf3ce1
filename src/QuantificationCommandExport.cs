/*
 * Commands that export quantification output as images, CSV files or clipboard content. The
 * abstract base runs DoInnerCommand inside DoCommand, traces any exception, and shows a localized
 * error when the inner step fails; subclasses override only the message texts. Image commands set
 * up a file name, codec and encoder parameters in Init and then save the Bitmap. The CSV commands
 * ask for a path in a save dialog, hand graphs to ExportExcel2 or tables to ExportExcel, and store
 * the chosen folder as the next starting directory. Clipboard variants skip the dialog and call
 * the exporters' clipboard methods.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Quantification.Export;
using CommonDataStructures;

using ResLibrary.ViewModel;
using SoftwarePatterns;


namespace Quantification
{
    /// <summary>
    /// Command base class for quantification export
    /// </summary>
    public abstract class QuantificationCommandExport : Command
    {
        
        /// <summary>
        /// Abstract execution method, stub for overriden method.
        /// </summary>
        /// <returns>Execution status.</returns>
        protected abstract bool DoInnerCommand();

      

        /// <summary>
        /// Localized header shown when an export fails; the clipboard commands override this and
        /// the title with copy-specific texts.
        /// </summary>
        virtual protected string ExportErrorHeader
        {
            get { return LanguageService.Instance.GetLocalizedString("ID_Export_File_Open_Error"); }
        }

        virtual protected string ExportErrorTitle
        {
            get { return LanguageService.Instance.GetLocalizedString("ID_Export_File_Error_Title"); }
        }  

        /// <summary>
        /// Implements the template patter command execution.
        /// </summary>
        /// <returns>If the executable command was execped correctly.</returns>
        protected override bool DoCommand()
        {
            // if the export failed this flag stays true
            bool commandFailed = true;
            string detailMessage = "";
            try
            {
                // The flag holds true when the inner command returned false or
                // threw. It then drives the error message and the negated return value.
                commandFailed = !DoInnerCommand();
            }
            catch(Exception e)
            {
                // The exception is traced through DebugTracer, and its message is appended under a
                // localized details label to the error text shown below.
                var dbg = new DebugTracer();
                dbg.Write(e);
                dbg.Trace();
                detailMessage = "\r\n\r\n" + LanguageService.Instance.GetLocalizedString("DetailsColon") + "\r\n" + e.Message;
            }

            // Without a MessageNotificator, the failure is visible only through the returned
            // false.
            if (commandFailed && QuanificationLogic.Instance.MessageNotificator != null)
            {
                QuanificationLogic.Instance.MessageNotificator.ShowMessage(ExportErrorHeader + detailMessage, ExportErrorTitle, LAS.UI.Messaging.Enums.MessageConfirmationAction.Ok,
                                LAS.UI.Messaging.Enums.MessageIcon.Error);
            }
            return !commandFailed;
        }

    }

    /// <summary>
    /// Command for quantification export.
    /// </summary>
    public class QuantificationCommandExportImage : QuantificationCommandExport, IQuantificationCommandExportImage
    {
        /// <summary>
        /// m_filename, m_imageCodecInfo and m_encoderParameters are filled by a subclass Init and
        /// then passed to Image.Save; the other two encoder fields are only used while building
        /// them.
        /// </summary>
        protected string m_filename = "";

        protected ImageCodecInfo m_imageCodecInfo;
        protected System.Drawing.Imaging.Encoder m_encoder;
        protected EncoderParameter m_encoderParameter;
        protected EncoderParameters m_encoderParameters;

        /// <summary>
        /// Explicit interface implementation, so callers holding IQuantificationCommandExportImage
        /// run the inherited Do of this command.
        /// </summary>
        bool IQuantificationCommandExportImage.Do()
        {
            return base.Do();
        }

        /// <summary>
        /// Exportable image.
        /// </summary>
        public Bitmap Image
        {
            // The caller sets the bitmap before running the command; only this class and its
            // subclasses can read it.
            protected get;
            set;
        }


        /// <summary>
        /// Handles the export as of the provided image.
        /// </summary>
        /// <returns>If the execution was done properly.</returns>
        protected override bool DoInnerCommand()
        {
            // Saving happens only when Init succeeds. A cancelled dialog makes Init return false,
            // yet true is still returned, so no error message appears. The base Init returns
            // false, so this class on its own saves nothing.
            if (Init())
            {
                this.Image.Save(this.m_filename, m_imageCodecInfo, m_encoderParameters);
            }
            return true;
        }
      
        virtual protected bool Init()
        {
            return false;
        }

        /// <summary>
        /// Gets the provided Encoder information.
        /// </summary>
        /// <param name="mimeType">The provided MimeType.</param>
        /// <returns>The coder information as ImageCodecInfo.</returns>
        protected static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            // Linear scan of the installed GDI+ encoders by exact MIME string; returns the first
            // match, or null when none matches.
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Exporting image types.
        /// </summary>
        protected enum ExportTypes
        {
            /// <summary>
            /// The image should be exported as JPEG.
            /// </summary>
            JPEG,
            /// <summary>
            /// The image should be exported as TIFF.
            /// </summary>
            TIFF,
        }
        
        /// <summary>
        /// Gets the filename from the SaveFileDialog
        /// </summary>
        /// <param name="exportAs">Image type.</param>
        /// <param name="fname">The resulting filename.</param>
        /// <returns></returns>
        protected static bool GetFileName(ExportTypes exportAs, out string fname)
        {
            // The out parameter must be assigned on every path, including the cancel path.
            fname = "";

            using(SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.OverwritePrompt = true;
                dlg.AddExtension = true;
                dlg.CheckPathExists = true;
                dlg.CreatePrompt = false;
                // Suggests the last saved name without its extension and starts in that location.
                // When LastSaveFile holds a folder path, as the CSV commands store it, the
                // suggested name is that folder's last segment.
                dlg.FileName = Path.GetFileNameWithoutExtension(ParameterSafe_QuantificationExport.Instance.LastSaveFile);
                dlg.InitialDirectory = ParameterSafe_QuantificationExport.Instance.LastSaveFile;

                if (exportAs == ExportTypes.JPEG)
                {
                    dlg.DefaultExt = "jpg";
                    dlg.Filter = "Jpeg image|*.jpg";
                }
                else
                {
                    dlg.DefaultExt = "tif";
                    dlg.Filter = "TIFF image|*.tif";
                }             
                
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    fname = dlg.FileName;
                    // Creates the target folder if it does not exist yet; the method returns false
                    // only when the dialog is cancelled.
                    DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(fname));

                    if (!di.Exists)
                    {
                        di.Create();

                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

    }

    /// <summary>
    /// Command for quantification export as TIFF.
    /// </summary>
    public class QuantificationCommandExportTiff : QuantificationCommandExportImage
    {
       
        protected override bool Init()
        {
            if (!GetFileName(ExportTypes.TIFF, out m_filename))
            {
                return false;
            }

            // LZW compression is passed as the single encoder parameter; the cast to long selects
            // the EncoderParameter overload that takes an Int64 value.
            m_imageCodecInfo = GetEncoderInfo("image/tiff");
            m_encoder = System.Drawing.Imaging.Encoder.Compression;

            m_encoderParameters = new EncoderParameters(1);
            m_encoderParameter = new EncoderParameter(m_encoder, (long)EncoderValue.CompressionLZW);
            m_encoderParameters.Param[0] = m_encoderParameter;

            return true;

        }
      
      
    }

    /// <summary>
    /// Command for quantification export as JPEG.
    /// </summary>
    public class QuantificationCommandExportJpeg : QuantificationCommandExportImage
    {
        private const long m_quality = 90; //Trying 90% quality

        protected override bool Init()
        {
            if (!GetFileName(ExportTypes.JPEG, out m_filename))
            {
                return false;
            }

            m_imageCodecInfo = GetEncoderInfo("image/jpeg");
            m_encoder = System.Drawing.Imaging.Encoder.Quality;

            m_encoderParameters = new EncoderParameters(1);  
            // m_quality is a long, so the Int64 overload carries the value on the JPEG encoder's 0
            // to 100 quality scale.
            m_encoderParameter = new EncoderParameter(m_encoder, m_quality);
            m_encoderParameters.Param[0] = m_encoderParameter;

            return true;

        }

    }

    /// <summary>
    /// Command for quantification export as BITMAP to clipboard.
    /// </summary>
    public class QuantificationCommandExportBitmapToClipboard : QuantificationCommandExportImage
    {
        /// <summary>
        /// Clipboard texts replace the file-open error header and title.
        /// </summary>
        override protected string ExportErrorHeader
        {
            get { return LanguageService.Instance.GetLocalizedString("ID_Export_Copy_Clipboard"); }
        }

        override protected string ExportErrorTitle
        {
            get { return LanguageService.Instance.GetLocalizedString("ID_Error_Title"); } 
        }  


        protected override bool Init()
        {
            return true;
        }

        /// <summary>
        /// Init returns true here, so the image goes to the clipboard helper with no data stream
        /// and an empty separator.
        /// </summary>
        protected override bool DoInnerCommand()
        {
            //Export picture to clipboard
            if (Init())
            {
                ExportClipboard.PasteDataToClipboard(null, "", this.Image);
            }
            return true;
        }
    }

    /// <summary>
    /// Command for quantification export as Excel data.
    /// </summary>
    public class QuantificationCommandExportExcel : QuantificationCommandExport
    {
        /// <summary>
        /// Graph results to export; the caller sets them, and only this class and its subclasses
        /// read them.
        /// </summary>
        public System.Collections.ArrayList Graphs
        {
            protected get;
            set;
        }

        /// <summary>
        /// Both strings are passed unchanged to ExportExcel2 by the file variant and the clipboard
        /// variant.
        /// </summary>
        public string Name = "";  
        public string DoNotShowSelector = "";


        private bool m_NormalizeData = false;
        public bool NormalizeData
        {
            protected get { return m_NormalizeData; }
            set { m_NormalizeData = value; }
        }
      
        /// <summary>
        /// Cancelling the dialog returns true without exporting, so it is not reported as an error;
        /// exceptions from the exporter reach DoCommand, which shows them.
        /// </summary>
        protected override bool DoInnerCommand()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.OverwritePrompt = true;
                dlg.AddExtension = true;
                dlg.CheckPathExists = true;
                dlg.CreatePrompt = false;
                dlg.DefaultExt = "csv";
                dlg.Filter = "Excel file|*.csv";
                dlg.InitialDirectory = ParameterSafe_QuantificationExport.Instance.LastSaveFile;

                dlg.FileName = "test.csv";


                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string fname = dlg.FileName;
                    DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(fname));

                    if (!di.Exists)
                    {
                        di.Create();
                    }

                    // The exporter writes to the chosen path, and the folder is remembered only
                    // after Export returns without throwing.
                    ExportExcel2 excelExporter = new ExportExcel2(ParameterSafe_QuantificationExport.Instance.CVSExportInENEncoding);
                    excelExporter.Export(Graphs, Name, DoNotShowSelector, dlg.FileName, NormalizeData);
                    // Stores the directory, not the file, as the last save location.
                    ParameterSafe_QuantificationExport.Instance.LastSaveFile = di.FullName;
                }

            }

            return true;

        }

      
    }


    /// <summary>
    /// Command for quantification copy to clipboard as Excel data.
    /// </summary>
    public class QuantificationCommandExportExcelToClipboard : QuantificationCommandExportExcel, IQuantificationCommandExportImage
    {

        /// <summary>
        /// Gives this CSV command the same Do entry point as the image commands; the Image set on
        /// it is passed to the clipboard export together with the data.
        /// </summary>
        bool IQuantificationCommandExportImage.Do()
        {
            return base.Do();
        }

        public Bitmap Image
        {
            protected get;
            set;
        }

        override protected string ExportErrorHeader
        {
            get { return LanguageService.Instance.GetLocalizedString("ID_Export_Copy_Clipboard"); }
        }

        override protected string ExportErrorTitle
        {
            get { return LanguageService.Instance.GetLocalizedString("ID_Error_Title"); }
        } 

        /// <summary>
        /// No dialog: graphs, settings and Image go straight to the exporter's clipboard method.
        /// </summary>
        protected override bool DoInnerCommand()
        {
            //Export data and picture to clipboard
            ExportExcel2 excelExporter = new ExportExcel2(ParameterSafe_QuantificationExport.Instance.CVSExportInENEncoding);
            excelExporter.ExportToClipboard(Graphs, Name, DoNotShowSelector, NormalizeData, Image);

            return true;
        }
    }

    /// <summary>
    /// Command for quantification table export as Excel data.
    /// </summary>
    public class QuantificationCommandTableExportExcel : QuantificationCommandExport
    {
        public System.Collections.ArrayList Tables
        {
            get;
            set;
        }

    

        /// <summary>
        /// Same dialog flow as the graph CSV export, but the tables go to ExportExcel.ExportTables,
        /// which groups them by selector and writes base units with one Unit column.
        /// </summary>
        protected override bool DoInnerCommand()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.OverwritePrompt = true;
                dlg.AddExtension = true;
                dlg.CheckPathExists = true;
                dlg.CreatePrompt = false;
                dlg.DefaultExt = "csv";
                dlg.Filter = "Excel file|*.csv";
                dlg.InitialDirectory = ParameterSafe_QuantificationExport.Instance.LastSaveFile;

                dlg.FileName = "test.csv";


                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    string fname = dlg.FileName;
                    DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(fname));

                    if (!di.Exists)
                    {
                        di.Create();
                    }

                    ExportExcel excelExporter = new ExportExcel(ParameterSafe_QuantificationExport.Instance.CVSExportInENEncoding);
                    excelExporter.ExportTables(Tables, dlg.FileName);

                    ParameterSafe_QuantificationExport.Instance.LastSaveFile = di.FullName;
                }

            }

            return true;

        }

    }

    /// <summary>
    /// Command for quantification copy to clipboard as Excel data. 
    /// </summary>
    public class QuantificationCommandTableExportExcelToClipboard : QuantificationCommandTableExportExcel
    {

        override protected string ExportErrorHeader
        {
            get { return LanguageService.Instance.GetLocalizedString("ID_Export_Copy_Clipboard"); }
        }

        override protected string ExportErrorTitle
        {
            get { return LanguageService.Instance.GetLocalizedString("ID_Error_Title"); } 
        } 

        /// <summary>
        /// The tables are written into memory and onto the clipboard; no file is created and the
        /// last-save folder is left unchanged.
        /// </summary>
        protected override bool DoInnerCommand()
        {
            //Export tables to clipboard
            ExportExcel excelExporter = new ExportExcel(ParameterSafe_QuantificationExport.Instance.CVSExportInENEncoding);
            excelExporter.ExportTablesToClipboard(Tables);

            return true;
        }   
    }
}
