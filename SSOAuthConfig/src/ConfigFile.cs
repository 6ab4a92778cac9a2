/*
 * Holds the service's five settings. The constructor sets them to the service's defaults,
 * vParseConfiguration overlays whatever a file sets, and vWriteConfiguration saves all five back
 * in the same key=value form. Parsing never resets a field, so a key that is absent from the file,
 * or whose value fails to parse, keeps its earlier value; call vDefault first for a clean read.
 * Each setting is read and written through an overloaded pair of methods rather than a property.
 */
using System;
using System.IO;

namespace SSOAuthConfig
{
    /// <summary>
    /// The service's configuration file: "key=value" lines, '#' comments. Read by the service's
    /// rules: keys match case-insensitively, the value is everything after the first '=', nothing
    /// is trimmed, and an unknown key or a value that does not parse is skipped.
    /// </summary>
    public class ConfigFile
    {
        private bool m_bModeServer;
        private UInt16 m_uValidDuration;
        private UInt16 m_uPort;
        private string m_sRemoteAddress;
        private string m_sCertSubject;

        public ConfigFile()
        {
            vDefault();
        }

        /// <summary>
        /// The service's own defaults.
        /// </summary>
        public void vDefault()
        {
            m_bModeServer = true;
            // These numbers must match the service's own defaults. The missing-file test checks
            // 28800 and 8443.
            m_uValidDuration = 28800;
            m_uPort = 8443;
            m_sRemoteAddress = null;
            m_sCertSubject = null;
        }

        /// <summary>
        /// A missing file leaves the current values and creates nothing.
        /// </summary>
        public void vParseConfiguration(string file)
        {
            if (!File.Exists(file))
            {
                return;
            }

            foreach (string line in File.ReadAllLines(file))
            {
                UInt16 uValue;
                int nPos = line.IndexOf("=");
                // IsNullOrEmpty is tested before line[0], so an empty line never indexes past its
                // end. A line starting with '#' is skipped even when it contains '='.
                if (String.IsNullOrEmpty(line) || line[0] == '#' || nPos < 0)
                {
                    continue;
                }
                // Splitting at the first '=' means "Cert=a=b" gives the key "Cert" and the value
                // "a=b". "PORT =2" gives the key "PORT ", which matches no key because nothing is
                // trimmed.
                string sKey = line.Substring(0, nPos);
                string sValue = line.Substring(nPos + 1);

                // The comparison ignores case. A mode value other than server or client leaves the
                // mode as it was.
                if (String.Compare(sKey, "mode", true) == 0)
                {
                    if (String.Compare(sValue, "server", true) == 0)
                    {
                        m_bModeServer = true;
                    }
                    else if (String.Compare(sValue, "client", true) == 0)
                    {
                        m_bModeServer = false;
                    }
                }
                else if (String.Compare(sKey, "validDuration", true) == 0)
                {
                    // A value above 65535, such as "70000", fails TryParse and leaves the field
                    // unchanged. TryParse's default style still accepts white space around the
                    // digits.
                    if (UInt16.TryParse(sValue, out uValue))
                    {
                        m_uValidDuration = uValue;
                    }
                }
                else if (String.Compare(sKey, "port", true) == 0)
                {
                    if (UInt16.TryParse(sValue, out uValue))
                    {
                        m_uPort = uValue;
                    }
                }
                else if (String.Compare(sKey, "remoteAddress", true) == 0)
                {
                    // String values are taken exactly as written, and an empty value is accepted.
                    m_sRemoteAddress = sValue;
                }
                else if (String.Compare(sKey, "cert", true) == 0)
                {
                    m_sCertSubject = sValue;
                }
            }
        }

        public void vWriteConfiguration(string file)
        {
            // The StreamWriter overwrites any existing file at this path.
            using (StreamWriter writer = new StreamWriter(file))
            {
                writer.WriteLine("# GTA SSOAuth configuration");
                writer.WriteLine("mode=" + (m_bModeServer ? "server" : "client"));
                writer.WriteLine("validDuration=" + m_uValidDuration);
                writer.WriteLine("port=" + m_uPort);
                // A null address or subject is written as an empty value, which reads back as ""
                // rather than null.
                writer.WriteLine("remoteAddress=" + m_sRemoteAddress);
                writer.WriteLine("cert=" + m_sCertSubject);
            }
        }

        public bool ModeServer()
        { return m_bModeServer; }

        public void ModeServer(bool bModeServer)
        { m_bModeServer = bModeServer; }

        public UInt16 ValidDuration()
        { return m_uValidDuration; }

        public void ValidDuration(UInt16 uValidDuration)
        { m_uValidDuration = uValidDuration; }

        public UInt16 Port()
        { return m_uPort; }

        public void Port(UInt16 uPort)
        { m_uPort = uPort; }

        public string RemoteAddress()
        { return m_sRemoteAddress; }

        public void RemoteAddress(string sRemoteAddress)
        { m_sRemoteAddress = sRemoteAddress; }

        public string CertSubject()
        { return m_sCertSubject; }

        public void CertSubject(string sCertSubject)
        { m_sCertSubject = sCertSubject; }
    }
}
