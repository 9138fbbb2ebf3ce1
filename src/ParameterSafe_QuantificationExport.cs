using System;

using SoftwarePatterns;


namespace Quantification
{
    public class ParameterSafe_QuantificationExport : ParameterSafe
    {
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
		    // A version mismatch is only traced; the parameters are still read.
		    if (ar.SerializeAndCheckVersion(1) != 1)
		    {
			    DebugSystem.Trace("Wrong Version in "+this.GetType().ToString()+"::OnSerialize\r\n");
		    }

		    ar.SerializeParam("LastSaveDirectory",ref m_LastSaveFile );
			// The encoding flag lives in the shared subject node entry (the UI switch), so it is
			// stored from and loaded into that entry.
			bool bCVSExportInENEncoding = CVSExportInENEncoding;
			ar.SerializeParam("CVSExportInENEncoding", ref bCVSExportInENEncoding);
			CVSExportInENEncoding = bCVSExportInENEncoding;
			// A stored directory that no longer exists falls back to the default save path when
			// loading.
			if (!ar.IsStoring && !System.IO.Directory.Exists(m_LastSaveFile)) m_LastSaveFile = CommonDataStructures.AppEnvironment.GetDefaultSavePath();
	    }

	    public override void Reset()
	    {
		    m_LastSaveFile = CommonDataStructures.AppEnvironment.GetDefaultSavePath();
			CVSExportInENEncoding = false;
	    }

		string m_LastSaveFile;
		/// <summary>
		/// Gets or set the last save file path.
		/// </summary>
		public string LastSaveFile {
			get
			{
				// The getter also falls back to the default path if the directory was removed
				// after it was set.
				if (!System.IO.Directory.Exists(m_LastSaveFile)) m_LastSaveFile = CommonDataStructures.AppEnvironment.GetDefaultSavePath();
				return m_LastSaveFile;
			}
			set
			{
				m_LastSaveFile = value;
			}
		}

		public bool CVSExportInENEncoding
		{
			get { return QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value; }
			set { QuantificationSubjectNode.Instance.CVSExportInENEncoding.Value = value; }
		}
    }
}
