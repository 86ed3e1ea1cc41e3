/*
 * Holds a model name and a packed version number; version_string shows its top byte, next byte and
 * low 16 bits, so 0x01020003 reads 1.2.3.
 */
using System;

namespace Selnenia.Device.Util
{
    public class VersionInfo
    {
        private String m_model;

        public String model {
            get { return m_model; }
            set { m_model = value; }
        }

        private UInt32 m_number;

        public UInt32 version_number {
            get { return m_number; }
            set { m_number = value; }
        }

        public String version_string {
            get { return String.Format("{0}.{1}.{2}", m_number >> 24, (m_number >> 16) & 0xFF, (m_number & 0xFFFF)); }
        }
    }
}
