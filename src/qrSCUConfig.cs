/*
 * Holds the endpoints and store paths that NovelQrScu gives its client; the relative defaults
 * resolve against the working directory, and loadConfig replaces them with the config's Path
 * attributes.
 */
using CSharpDicomNetDllBridgeNameSpace;

namespace NovelDBImpl
{
    public class qrSCUConfig
    {
        public stServiceClass m_stScu;
        public stServiceClass m_stScp;
        public string m_strStoreSCPConfig;
        public string m_strStoreDir;

        public qrSCUConfig()
        {
            m_stScu = new stServiceClass();
            m_stScp = new stServiceClass();
            m_strStoreSCPConfig = "..\\Config\\Dicom\\storageSCP\\storescp.cfg";
            m_strStoreDir = ".\\TestData";
        }
    }
}
