/*
 * Holds the quantification export settings in a singleton stored under "Quantification"/"Export":
 * the last save directory and the English CSV encoding flag. A missing directory falls back to the
 * default save path both on load and on every read.
 */
using System;

using SoftwarePatterns;


namespace Quantification
{
    public class ParameterSafe_QuantificationExport : ParameterSafe
    {
	    /// <summary>
	    /// The constructor is private, so the static instance is the only one.
	    /// </summary>
	    ParameterSafe_QuantificationExport()
            :base(ESystem.All,"Quantification","Export")
	    {
	    }

		static ParameterSafe_QuantificationExport m_Instance = new ParameterSafe_QuantificationExport();
	    public static ParameterSafe_QuantificationExport Instance 
	    {
		    get
		    {
			    return m_Instance;
		    }
	    }


	    public override void OnSerialize(ParameterSafeArchive ar)
	    {
		    // A version mismatch is only traced; loading still continues.
		    if (ar.SerializeAndCheckVersion(1) != 1)
		    {
			    DebugSystem.Trace("Wrong Version in "+this.GetType().ToString()+"::OnSerialize\r\n");
		    }

		    ar.SerializeParam("LastSaveDirectory",ref m_LastSaveDirectory );
			// The encoding flag lives in the shared subject node entry (the UI switch), so it is
			// stored from and loaded into that entry.
			bool bCVSExportInENEncoding = CVSExportInENEncoding;
			ar.SerializeParam("CVSExportInENEncoding", ref bCVSExportInENEncoding);
			CVSExportInENEncoding = bCVSExportInENEncoding;
			// On load, a directory that no longer exists is replaced with the default save path.
			if (!ar.IsStoring && !System.IO.Directory.Exists(m_LastSaveDirectory)) m_LastSaveDirectory = CommonDataStructures.AppEnvironment.GetDefaultSavePath();
	    }

	    public override void Reset()
	    {
		    m_LastSaveDirectory = CommonDataStructures.AppEnvironment.GetDefaultSavePath();
			CVSExportInENEncoding = false;
	    }

		string m_LastSaveDirectory;
		/// <summary>
		/// Gets or sets the last save directory.
		/// </summary>
		public string LastSaveFile {
			get
			{
				// Each read checks the directory again, so a folder deleted after loading also
				// falls back to the default.
				if (!System.IO.Directory.Exists(m_LastSaveDirectory)) m_LastSaveDirectory = CommonDataStructures.AppEnvironment.GetDefaultSavePath();
				return m_LastSaveDirectory;
			}
			set
			{
				m_LastSaveDirectory = value;
			}
		}

		public bool CVSExportInENEncoding
		{
			get { return QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value; }
			set { QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value = value; }
		}
    }
}
