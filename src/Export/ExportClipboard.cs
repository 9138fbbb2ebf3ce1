/*
 * Copies exported text, and optionally a bitmap, to the clipboard: the stream's content goes on
 * both as tab-separated text and as CSV data, and nothing happens when both inputs are null.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace Quantification.Export
{
    public class ExportClipboard
    {
        public static void PasteDataToClipboard(System.IO.Stream stream, string fieldSeparator, Bitmap bitmap=null)
        {
            if (stream == null && bitmap == null)
                return;

            DataObject dataObj = new DataObject();

            System.IO.StreamReader streamReader = null;
            if (stream != null)
            {
                string text = "";
                // Rewinds so the whole stream is read even if it was just written.
                stream.Seek(0, SeekOrigin.Begin);
                streamReader = new System.IO.StreamReader(stream);
                text = streamReader.ReadToEnd();

                text = text.Replace(fieldSeparator, "\t");

                dataObj.SetText(text);
                dataObj.SetData(System.Windows.Forms.DataFormats.CommaSeparatedValue, stream);

            }
            
            if (bitmap != null)
            {   
                dataObj.SetImage(bitmap);
            }
            // true keeps the data on the clipboard after the application exits; the reader is
            // closed only after this call.
            Clipboard.SetDataObject(dataObj, true);

            if (streamReader != null)
                streamReader.Close();
        }
    }
}
