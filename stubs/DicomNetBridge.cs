// Stand-in for the native DICOM network bridge (CSharpDicomNetDllBridge), which can't be had here.
// The network work is handed on to Debian's dcmtk tools: findscu for C-FIND and movescu for
// C-MOVE, which also receives the moved images itself. movescu's store SCP takes no profile file, so
// setStoreSCPConfigFile only keeps the path. Each request runs to its end and calls the event
// handler before it returns.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CSharpDicomNetDllBridgeNameSpace
{
    public enum EVENT_STATUS { SUCCESS, DOING, WARNING, FAILED }

    public enum EVENT_INFO_QRSCU { C_FIND_STUDY_SUCCESSFUL, C_FIND_SERIES_SUCCESSFUL, C_MOVE_RESULT, C_MOVE_SUCCESSFUL }

    public enum ENUM_QR_ROOTLEVEL { PATIENT_ROOT, STUDY_ROOT_STUDY, STUDY_ROOT_SERIES, STUDY_ROOT_IMAGEBYSTUDY, STUDY_ROOT_IMAGEBYSERIES }

    public enum ENUM_SCU_STATUS { STATUS_SUCCESS = 0 }

    public class stServiceClass
    {
        public string wstrAET;
        public string wstrIP;
        public ushort usPort;
    }

    /// <summary>
    /// Each wstr field is named after its DICOM attribute: as a request, a set field is a matching
    /// key and an unset one a return key.
    /// </summary>
    public class IStudyLevelStudyRootInfoModel
    {
        public ENUM_QR_ROOTLEVEL eRootLevel;
        public string wstrPatientName;
        public string wstrPatientID;
        public string wstrPatientSex;
        public string wstrPatientAge;
        public string wstrStudyID;
        public string wstrStudyDate;
        public string wstrAccessionNumber;
        public string wstrModalitiesInStudy;
        public string wstrReferringPhysicianName;
        public string wstrStudyInstanceUID;
    }

    public class ISeriesLevelInfoModel
    {
        public ENUM_QR_ROOTLEVEL eRootLevel;
        public string wstrStudyInstanceUID;
        public string wstrSeriesInstanceUID;
        public string wstrModality;
        public string wstrNumberOfSeriesRelatedInstances;
    }

    /// <summary>
    /// Only the set fields are sent.
    /// </summary>
    public class IRetrieveRQ
    {
        public ENUM_QR_ROOTLEVEL eRootLevel;
        public string wstrQueryRetrieveLevel;
        public string wstrStudyInstanceUID;
        public string wstrSeriesInstanceUID;
    }

    /// <summary>
    /// The sub-operation counts of one C-MOVE response.
    /// </summary>
    public class IRetrieveRSP
    {
        public uint uCompleted;
        public uint uWarning;
        public uint uFailed;
        public uint uRemaining;
    }

    public class IQueryRetrieveRSP
    {
        public ENUM_QR_ROOTLEVEL eRootLevel;
        public List<IStudyLevelStudyRootInfoModel> vecQueryStudyStudyRoot_RSP = new List<IStudyLevelStudyRootInfoModel>();
        public List<ISeriesLevelInfoModel> vecQuerySeries_RSP = new List<ISeriesLevelInfoModel>();
        public IRetrieveRSP pRetrieveRsp = new IRetrieveRSP();
    }

    public abstract class IQueryRetrieveSCUEvent
    {
        public abstract void OnQueryRetrieveSCUEvent(EVENT_STATUS eType, EVENT_INFO_QRSCU eInfo, IQueryRetrieveRSP pRsp);
    }

    public static class CQueryRetrieveSCUBuilder
    {
        public static IQueryRetrieveSCU Instance()
        {
            return new IQueryRetrieveSCU();
        }
    }

    /// <summary>
    /// Requests return 0 (STATUS_SUCCESS) when the archive answered with success, otherwise -1 with
    /// the reason kept for getLastError or getLastWarning.
    /// </summary>
    public class IQueryRetrieveSCU
    {
        IQueryRetrieveSCUEvent m_pEvent;
        stServiceClass m_stScu;
        stServiceClass m_stScp;
        string m_strStoreSCPConfigFile;
        string m_strStoreDirectory;
        string m_strLastWarning = "";
        string m_strLastError = "";

        public int registerEventHandle(IQueryRetrieveSCUEvent pEvent)
        {
            m_pEvent = pEvent;
            return 0;
        }

        public int setSCU(stServiceClass stScu)
        {
            m_stScu = stScu;
            return 0;
        }

        public int setSCP(stServiceClass stScp)
        {
            m_stScp = stScp;
            return 0;
        }

        public int setStoreSCPConfigFile(string strPath)
        {
            m_strStoreSCPConfigFile = strPath;
            return 0;
        }

        public int setStoreDirectory(string strPath)
        {
            m_strStoreDirectory = strPath;
            return 0;
        }

        public string getLastWarning()
        {
            return m_strLastWarning;
        }

        public string getLastError()
        {
            return m_strLastError;
        }

        public int queryStudy(IStudyLevelStudyRootInfoModel pStudy)
        {
            IQueryRetrieveRSP pRsp = new IQueryRetrieveRSP();
            pRsp.eRootLevel = pStudy.eRootLevel;
            pRsp.vecQueryStudyStudyRoot_RSP = find("STUDY", pStudy);

            return report(pRsp.vecQueryStudyStudyRoot_RSP != null, EVENT_INFO_QRSCU.C_FIND_STUDY_SUCCESSFUL, pRsp);
        }

        public int querySeries(ISeriesLevelInfoModel pSeries)
        {
            IQueryRetrieveRSP pRsp = new IQueryRetrieveRSP();
            pRsp.eRootLevel = pSeries.eRootLevel;
            pRsp.vecQuerySeries_RSP = find("SERIES", pSeries);

            return report(pRsp.vecQuerySeries_RSP != null, EVENT_INFO_QRSCU.C_FIND_SERIES_SUCCESSFUL, pRsp);
        }

        /// <summary>
        /// Each C-MOVE response that movescu prints goes to the handler as C_MOVE_RESULT; the final
        /// status then gives SUCCESS, WARNING or FAILED.
        /// </summary>
        public int retrieveSeries(IRetrieveRQ pRetrieve)
        {
            IQueryRetrieveRSP pRsp = new IQueryRetrieveRSP();
            pRsp.eRootLevel = pRetrieve.eRootLevel;
            string strFinal = null;

            string strLog = run("movescu", new List<string> { "-d", "-aem", m_stScu.wstrAET,
                "+P", m_stScu.usPort.ToString(), "-od", m_strStoreDirectory }, pRetrieve, false);
            foreach (string strLine in strLog.Split('\n'))
            {
                // "D: Completed Suboperations       : 3", "D: DIMSE Status  : 0x0000: Success: ..."
                string[] astrPart = strLine.Split(':', 3);
                if (astrPart.Length < 3)
                {
                    continue;
                }
                string strValue = astrPart[2].Trim();
                uint.TryParse(strValue, out uint uCount);
                switch (astrPart[1].Trim())
                {
                    case "Remaining Suboperations":
                        pRsp.pRetrieveRsp.uRemaining = uCount;
                        break;
                    case "Completed Suboperations":
                        pRsp.pRetrieveRsp.uCompleted = uCount;
                        break;
                    case "Failed Suboperations":
                        pRsp.pRetrieveRsp.uFailed = uCount;
                        break;
                    case "Warning Suboperations":
                        pRsp.pRetrieveRsp.uWarning = uCount;
                        break;
                    case "DIMSE Status":
                        m_pEvent.OnQueryRetrieveSCUEvent(EVENT_STATUS.DOING, EVENT_INFO_QRSCU.C_MOVE_RESULT, pRsp);
                        if (!strValue.StartsWith("0xff"))
                        {
                            strFinal = strValue;
                        }
                        break;
                }
            }

            if (strFinal != null && strFinal.StartsWith("0xb"))
            {
                m_strLastWarning = strFinal;
                m_pEvent.OnQueryRetrieveSCUEvent(EVENT_STATUS.WARNING, EVENT_INFO_QRSCU.C_MOVE_RESULT, pRsp);
                return -1;
            }
            bool bSuccess = strFinal != null && strFinal.StartsWith("0x0000");
            if (!bSuccess)
            {
                m_strLastError = errorText(strLog, strFinal);
            }

            return report(bSuccess, EVENT_INFO_QRSCU.C_MOVE_SUCCESSFUL, pRsp);
        }

        /// <summary>
        /// A findscu C-FIND at that level; the answers, or null when it failed.
        /// </summary>
        List<T> find<T>(string strLevel, T pModel) where T : new()
        {
            string strFile = Path.GetTempFileName();
            try
            {
                string strLog = run("findscu", new List<string> { "-v", "-k", "QueryRetrieveLevel=" + strLevel,
                    "-Xs", strFile }, pModel, true);
                string strFinal = strLog.Split('\n').FirstOrDefault(s => s.StartsWith("I: Received Final Find Response"));
                if (strFinal == null || !strFinal.Contains("(Success)"))
                {
                    m_strLastError = errorText(strLog, strFinal);
                    return null;
                }

                List<T> listRsp = new List<T>();
                foreach (XElement dataSet in XDocument.Load(strFile).Root.Elements("data-set"))
                {
                    T pItem = new T();
                    foreach (XElement element in dataSet.Elements("element"))
                    {
                        typeof(T).GetField("wstr" + (string)element.Attribute("name"))?.SetValue(pItem, element.Value);
                    }
                    listRsp.Add(pItem);
                }

                return listRsp;
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        /// <summary>
        /// Runs a dcmtk tool with study root, this SCU's and the SCP's AE titles and the SCP's
        /// address, and a key for each wstr field of pModel (unset ones too when bReturnKeys);
        /// gives what the tool logged.
        /// </summary>
        string run(string strTool, List<string> listArgs, object pModel, bool bReturnKeys)
        {
            ProcessStartInfo info = new ProcessStartInfo(strTool);
            listArgs.AddRange(new[] { "-S", "-aet", m_stScu.wstrAET, "-aec", m_stScp.wstrAET, m_stScp.wstrIP, m_stScp.usPort.ToString() });
            foreach (var field in pModel.GetType().GetFields().Where(f => f.Name.StartsWith("wstr")))
            {
                string strValue = (string)field.GetValue(pModel);
                if (bReturnKeys || strValue != null)
                {
                    listArgs.Add("-k");
                    listArgs.Add(field.Name.Substring(4) + "=" + strValue);
                }
            }
            listArgs.ForEach(info.ArgumentList.Add);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            using (Process process = Process.Start(info))
            {
                process.OutputDataReceived += (sender, e) => { };
                process.BeginOutputReadLine();
                string strLog = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return strLog;
            }
        }

        /// <summary>
        /// The tool's error lines, else the final status.
        /// </summary>
        static string errorText(string strLog, string strFinal)
        {
            string[] astrError = strLog.Split('\n').Where(s => s.StartsWith("E: ") || s.StartsWith("F: "))
                .Select(s => s.Substring(3).Trim()).ToArray();
            return astrError.Length > 0 ? string.Join(" ", astrError) : strFinal;
        }

        int report(bool bSuccess, EVENT_INFO_QRSCU eInfo, IQueryRetrieveRSP pRsp)
        {
            m_pEvent.OnQueryRetrieveSCUEvent(bSuccess ? EVENT_STATUS.SUCCESS : EVENT_STATUS.FAILED, eInfo, pRsp);
            return bSuccess ? (int)ENUM_SCU_STATUS.STATUS_SUCCESS : -1;
        }
    }
}
