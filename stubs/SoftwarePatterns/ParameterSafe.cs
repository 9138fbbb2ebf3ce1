// Working replacement of the host's SoftwarePatterns library (persisted parameters): a ParameterSafe
// block is reset when it is created, loaded from a small key=value settings file by the host's Load,
// and stored again when the process exits (or when Store is called). The folder is
// %QUANTIFICATION_SETTINGS_DIR% if set, else <ApplicationData>/Quantification.
using System;
using System.Collections.Generic;
using System.IO;

namespace SoftwarePatterns
{
    public enum ESystem
    {
        All
    }

    public abstract class ParameterSafe
    {
        private readonly string m_FileName;

        protected ParameterSafe(ESystem system, string group, string name)
        {
            string folder = Environment.GetEnvironmentVariable("QUANTIFICATION_SETTINGS_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quantification");
            }
            m_FileName = Path.Combine(folder, group + "." + name + ".txt");

            Reset();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Store();
        }

        public abstract void OnSerialize(ParameterSafeArchive ar);

        /// <summary>
        /// Sets the default values.
        /// </summary>
        public abstract void Reset();

        /// <summary>
        /// Reads the settings file (if there is one) into the parameters.
        /// </summary>
        public void Load()
        {
            Dictionary<string, string> values = KeyValueFile.Read(m_FileName);
            OnSerialize(new ParameterSafeArchive(false, values));
        }

        /// <summary>
        /// Writes the parameters to the settings file.
        /// </summary>
        public void Store()
        {
            try
            {
                Dictionary<string, string> values = new Dictionary<string, string>();
                OnSerialize(new ParameterSafeArchive(true, values));
                Directory.CreateDirectory(Path.GetDirectoryName(m_FileName));
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> pair in values)
                {
                    lines.Add(pair.Key + "=" + pair.Value);
                }
                File.WriteAllLines(m_FileName, lines);
            }
            catch (Exception e)
            {
                LMSTrace.Exception(e);
            }
        }
    }

    public class ParameterSafeArchive
    {
        private const string VersionKey = "Version";
        private readonly Dictionary<string, string> m_Values;

        public ParameterSafeArchive(bool storing, Dictionary<string, string> values)
        {
            IsStoring = storing;
            m_Values = values;
        }

        public bool IsStoring { get; private set; }

        /// <summary>
        /// Storing: writes the version. Loading: returns the stored version (the given one when
        /// nothing is stored yet).
        /// </summary>
        public int SerializeAndCheckVersion(int version)
        {
            if (IsStoring)
            {
                m_Values[VersionKey] = version.ToString();
                return version;
            }
            string text;
            int stored;
            return m_Values.TryGetValue(VersionKey, out text) && int.TryParse(text, out stored) ? stored : version;
        }

        public void SerializeParam(string key, ref string value)
        {
            if (IsStoring)
            {
                m_Values[key] = value;
            }
            else if (m_Values.ContainsKey(key))
            {
                value = m_Values[key];
            }
        }

        public void SerializeParam(string key, ref bool value)
        {
            bool stored;
            if (IsStoring)
            {
                m_Values[key] = value.ToString();
            }
            else if (m_Values.ContainsKey(key) && bool.TryParse(m_Values[key], out stored))
            {
                value = stored;
            }
        }
    }

    /// <summary>
    /// Reads a file of "key=value" lines (empty when there is no file).
    /// </summary>
    internal static class KeyValueFile
    {
        public static Dictionary<string, string> Read(string fileName)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (File.Exists(fileName))
            {
                foreach (string line in File.ReadAllLines(fileName))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        values[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
            }
            return values;
        }
    }
}
