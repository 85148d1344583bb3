/*
 * Wraps a DICOM query/retrieve client so that callers can make blocking study searches, series
 * searches and retrievals against one configured peer. The constructor reads an XML config, gives
 * the client the local and remote endpoints and the store settings, and registers this object for
 * its events; if a setup step fails, the object stays disabled and each public call only reports
 * an error. Each public call clears its result list, sends a request through a do* helper and, if
 * the client accepted it, waits on a named event. The callback for that request adds any rows and
 * sets the event. The call then returns a copy of the list together with m_strMsg, which the
 * callbacks also write.
 */
using NovelDBDefine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NovelHelper;
using CSharpDicomNetDllBridgeNameSpace;
using CSharpNovelDataItemDllBridgeNameSpace;


namespace NovelDBImpl
{
    public class NovelQrScu : IQueryRetrieveSCUEvent
    {
        /// <summary>
        /// Set only by the constructor; when false, the result lists were never created and stay
        /// null.
        /// </summary>
        bool m_bState; // 初始化是否成功
        /// <summary>
        /// Path of the last loaded config; loadConfig parses the file again only when a different
        /// path is passed in.
        /// </summary>
        string m_strConnection; // 配置文件
        /// <summary>
        /// Text handed back through each public call's msg; it is cleared when a call starts and
        /// overwritten by callbacks with warning, error or progress text, so it holds only the
        /// latest one.
        /// </summary>
        string m_strMsg; // 错误信息

        /// <summary>
        /// Obtained from CQueryRetrieveSCUBuilder.Instance(), with this object registered as its
        /// event handler.
        /// </summary>
        IQueryRetrieveSCU m_qrSCU; // SCU 实例
        IDataItem m_xmlRoot; // 配置文件根节点
        qrSCUConfig m_scuConfig; // SCU 配置

        /// <summary>
        /// The callbacks fill these, and each is cleared at the start of its matching public call.
        /// </summary>
        List<SearchStudysRSP> m_listStudyRsp; // 接收 Study 查询 rsp
        List<SearchSeriesRSP> m_listSeriesRsp; // 接收 Series 查询 rsp
        List<GetImagesInfoRSP> m_listImagesRsp; // 接收 Image 获取 rsp

        public NovelQrScu(string strConnection)
        {
            // The lists are created only on success, so after a failure the public calls return
            // null rather than an empty list.
            if (initQrScu(strConnection))
            {
                m_strMsg = "";
                m_listStudyRsp = new List<SearchStudysRSP>();
                m_listSeriesRsp = new List<SearchSeriesRSP>();
                m_listImagesRsp = new List<GetImagesInfoRSP>();

                m_bState = true;
            }
            else
            {
                m_bState = false;
            }
        }

       
        /// <summary>
        /// Only successful find and move events signal a waiting call; warning and failure events
        /// set m_strMsg but no event, so a call that fails after starting returns only when its
        /// wait ends.
        /// </summary>
        public override void OnQueryRetrieveSCUEvent(EVENT_STATUS eType, EVENT_INFO_QRSCU eInfo, IQueryRetrieveRSP pRsp)
        {
            switch (eType)
            {
                case EVENT_STATUS.SUCCESS:
                    switch (eInfo)
                    {
                        case EVENT_INFO_QRSCU.C_FIND_STUDY_SUCCESSFUL:
                            onStudyRsp(pRsp);
                            break;
                        case EVENT_INFO_QRSCU.C_FIND_SERIES_SUCCESSFUL:
                            onSeriesRsp(pRsp);
                            break;
                        case EVENT_INFO_QRSCU.C_MOVE_SUCCESSFUL:
                            onRetrieveRsp(pRsp);
                            break;
                        default:
                            break;
                    }
                    break;
                case EVENT_STATUS.DOING:
                    switch (eInfo)
                    {
                        case EVENT_INFO_QRSCU.C_MOVE_RESULT:
                            // getRetrieveRspInfo gives an empty string between reports, so
                            // m_strMsg can be blank during a transfer until the next report.
                            m_strMsg = getRetrieveRspInfo(pRsp);
                            break;
                        default:
                            break;
                    }
                    break;
                case EVENT_STATUS.WARNING:
                    m_strMsg = "警告：" + m_qrSCU.getLastWarning();
                    break;
                case EVENT_STATUS.FAILED:
                    m_strMsg = "失败：" + m_qrSCU.getLastError();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns a copy of the member list, so a later call or a late reply leaves the list a
        /// caller holds as it was.
        /// </summary>
        public List<SearchStudysRSP> SearchStudys(SearchStudysRQ request, ref string msg)
        {
            if (m_bState)
            {
                // Clearing before the request keeps rows from an earlier search out of this
                // result.
                m_listStudyRsp.Clear();
                m_strMsg = "";
                // Returns 0 only if the client accepted the query; otherwise there is no wait and
                // the call returns at once with whatever m_strMsg holds.
                int iRet = doQueryStudy(request);

                if (0 == iRet)
                {
                    // 等待 OnQueryRetrieveSCUEvent 回调 仅在 异步 模式下有效
                    EventHandleHelper.Instance().WaitSingleEvents("SearchStudys", 10 * 1000, true);
                }
            }
            else
            {
                // In this branch m_listStudyRsp is null, so the return below gives null.
                m_strMsg = "NovelQrScu 初始化失败";
            }

            msg = m_strMsg;
            return m_listStudyRsp?.ToList();
        }

        /// <summary>
        /// Same flow as SearchStudys with a 3 second wait; the same null and copy rules apply.
        /// </summary>
        public List<SearchSeriesRSP> SearchSeries(SearchSeriesRQ request, ref string msg)
        {
            if (m_bState)
            {
                m_listSeriesRsp.Clear();
                m_strMsg = "";
                int iRet = doQuerySeries(request);

                if (0 == iRet)
                {
                    // 等待 OnQueryRetrieveSCUEvent 回调 仅在 异步 模式下有效
                    EventHandleHelper.Instance().WaitSingleEvents("SearchSeries", 3 * 1000, true);
                }
            }
            else
            {
                m_strMsg = "NovelQrScu 初始化失败";
            }

            msg = m_strMsg;
            return m_listSeriesRsp?.ToList();
        }

        /// <summary>
        /// Starts a retrieve of a whole study or of one series and waits up to 3 * 1000 for the
        /// move-success callback; msg carries the latest progress, warning or error text, and the
        /// same null and copy rules as SearchStudys apply.
        /// </summary>
        public List<GetImagesInfoRSP> GetImagesInfo(GetImagesInfoRQ request, ref string msg)
        {
            if (m_bState)
            {
                m_listImagesRsp.Clear();
                m_strMsg = "";
                int iRet = doRetrieve(request);

                if (0 == iRet)
                {
                    // 等待 OnQueryRetrieveSCUEvent 回调 仅在 异步 模式下有效
                    EventHandleHelper.Instance().WaitSingleEvents("GetImagesInfo", 3 * 1000, true);
                }
            }
            else
            {
                m_strMsg = "NovelQrScu 初始化失败";
            }

            msg = m_strMsg;
            return m_listImagesRsp?.ToList();
        }

        /// <summary>
        /// Each step runs only if the one before it returned 0, in this order: config, handler
        /// registration, SCU, SCP, store SCP config, store directory. The first nonzero result
        /// stops the chain and returns false.
        /// </summary>
        bool initQrScu(string strConnection)
        {
            // 创建 SCU
            bool bRet = false;

            if (loadConfig(strConnection))
            {
                m_qrSCU = CQueryRetrieveSCUBuilder.Instance();
                int iRet = m_qrSCU.registerEventHandle(this);
                if (0 == iRet)
                {
                    iRet = m_qrSCU.setSCU(m_scuConfig.m_stScu);
                    if (0 == iRet)
                    {
                        iRet = m_qrSCU.setSCP(m_scuConfig.m_stScp);
                        if (0 == iRet)
                        {
                            iRet = m_qrSCU.setStoreSCPConfigFile(m_scuConfig.m_strStoreSCPConfig);
                            if (0 == iRet)
                            {
                                iRet = m_qrSCU.setStoreDirectory(m_scuConfig.m_strStoreDir);
                                if (0 == iRet)
                                {
                                    bRet = true;
                                }
                            }
                        }
                    }
                }
            }

            return bRet;
        }

        /// <summary>
        /// Returns false if the file is missing, if any of the four elements is missing or if the
        /// store directory does not exist; after the first failure the later elements are not read.
        /// </summary>
        bool loadConfig(string strConnection)
        {
            bool bRet = true;

            if (File.Exists(strConnection))
            {
                // 加载配置文件
                if (m_strConnection != strConnection)
                {
                    m_strConnection = strConnection;

                    m_xmlRoot = CDataItemBuilder.Instance(strConnection);
                }

                // 读取 SCU 配置参数
                m_scuConfig = new qrSCUConfig();
                if (m_xmlRoot != null && m_scuConfig != null)
                {
                    IDataItem pSCP = m_xmlRoot.GetSubItem("qrSCP");
                    if (pSCP != null)
                    {
                        // For the port parsed below, non-numeric text throws FormatException and a
                        // value above 65535 throws OverflowException; neither is caught here, so
                        // both escape through the constructor.
                        m_scuConfig.m_stScp.wstrAET = pSCP.GetAttribute("AE_Title");
                        m_scuConfig.m_stScp.wstrIP = pSCP.GetAttribute("IP");
                        // Parses as unsigned, accepting the full 0 to 65535 range.
                        m_scuConfig.m_stScp.usPort = Convert.ToUInt16(pSCP.GetAttribute("port"));
                    }
                    else
                    {
                        bRet = false;
                    }

                    // Each later block runs only while bRet is still true, so the first missing
                    // element ends the reading.
                    if (bRet)
                    {
                        IDataItem pSCU = m_xmlRoot.GetSubItem("qrSCU");
                        if (pSCU != null)
                        {
                            m_scuConfig.m_stScu.wstrAET = pSCU.GetAttribute("AE_Title");
                            m_scuConfig.m_stScu.wstrIP = pSCU.GetAttribute("IP");
                            // Parses as unsigned, like the SCP port.
                            m_scuConfig.m_stScu.usPort = Convert.ToUInt16(pSCU.GetAttribute("port"));
                        }
                        else
                        {
                            bRet = false;
                        }
                    }

                    if (bRet)
                    {
                        IDataItem pStoreSCPCfg = m_xmlRoot.GetSubItem("StoreSCPCfgPath");

                        if (pStoreSCPCfg != null)
                        {
                            m_scuConfig.m_strStoreSCPConfig = pStoreSCPCfg.GetAttribute("Path");
                        }
                        else
                        {
                            bRet = false;
                        }
                    }

                    if (bRet)
                    {
                        IDataItem pStoreDir = m_xmlRoot.GetSubItem("StoreDirectory");

                        if (pStoreDir != null)
                        {
                            string strStoreDir = pStoreDir.GetAttribute("Path");
                            // The directory must already exist; nothing here creates it.
                            DirectoryInfo dirInfo = new DirectoryInfo(strStoreDir);
                            if (dirInfo.Exists)
                            {
                                m_scuConfig.m_strStoreDir = strStoreDir;
                            }
                            else
                            {
                                bRet = false;
                            }
                        }
                        else
                        {
                            bRet = false;
                        }
                    }
                }
                else
                {
                    bRet = false;
                }
            }
            else
            {
                bRet = false;
            }

            return bRet;
        }

        int doQueryStudy(SearchStudysRQ request)
        {
            // Only non-empty request fields are copied; the rest keep the model's defaults.
            IStudyLevelStudyRootInfoModel pStudy = new IStudyLevelStudyRootInfoModel();

            if (!string.IsNullOrEmpty(request.PatientName))
            {
                pStudy.wstrPatientName = request.PatientName;
            }
            if (!string.IsNullOrEmpty(request.PatientID))
            {
                pStudy.wstrPatientID = request.PatientID;
            }
            if (!string.IsNullOrEmpty(request.StudyID))
            {
                pStudy.wstrStudyID = request.StudyID;
            }
            if (!string.IsNullOrEmpty(request.AccessNumber))
            {
                pStudy.wstrAccessionNumber = request.AccessNumber;
            }
            if (!string.IsNullOrEmpty(request.Modality))
            {
                pStudy.wstrModalitiesInStudy = request.Modality;
            }
            if (!string.IsNullOrEmpty(request.DoctorName))
            {
                pStudy.wstrReferringPhysicianName = request.DoctorName;
            }
            // Dashes are removed and an end date is joined as a range, so "YYYY-MM-DD" and
            // "YYYY-MM-DD" become "YYYYMMDD-YYYYMMDD"; an end date without a start date is
            // ignored.
            if (!string.IsNullOrEmpty(request.StudyDateStart))
            {
                pStudy.wstrStudyDate = request.StudyDateStart.Replace("-", "");
                if (!string.IsNullOrEmpty(request.StudyDateEnd))
                {
                    pStudy.wstrStudyDate = pStudy.wstrStudyDate + "-" + request.StudyDateEnd.Replace("-", "");
                }
            }

            // Any other value, including null or lowercase, leaves the sex unset.
            if (request.Sex == "M" || request.Sex == "F" || request.Sex == "O")
            {
                pStudy.wstrPatientSex = request.Sex;
            }

            pStudy.eRootLevel = ENUM_QR_ROOTLEVEL.STUDY_ROOT_STUDY;

            int iRet = m_qrSCU.queryStudy(pStudy);
            // Any status other than STATUS_SUCCESS becomes -1, so the caller can only tell an
            // accepted request from a refused one.
            if (iRet != (int)ENUM_SCU_STATUS.STATUS_SUCCESS)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Same pattern as doQueryStudy at series level, with the study and series UIDs as the only
        /// keys; it returns 0 or -1 in the same way.
        /// </summary>
        int doQuerySeries(SearchSeriesRQ request)
        {
            ISeriesLevelInfoModel pSeries = new ISeriesLevelInfoModel();
            if (!string.IsNullOrEmpty(request.StudyUID))
            {
                pSeries.wstrStudyInstanceUID = request.StudyUID;
            }
            if (!string.IsNullOrEmpty(request.SeriesUID))
            {
                pSeries.wstrSeriesInstanceUID = request.SeriesUID;
            }

            pSeries.eRootLevel = ENUM_QR_ROOTLEVEL.STUDY_ROOT_SERIES;

            int iRet = m_qrSCU.querySeries(pSeries);
            if (iRet != (int)ENUM_SCU_STATUS.STATUS_SUCCESS)
            {
                return -1;
            }

            return 0;
        }

        int doRetrieve(GetImagesInfoRQ request)
        {
            // Stays -1 when StudyUID is empty: no request is sent and GetImagesInfo does not wait.
            int iRet = -1;

            IRetrieveRQ retrieve = new IRetrieveRQ();
            if (!string.IsNullOrEmpty(request.StudyUID))
            {
                retrieve.wstrStudyInstanceUID = request.StudyUID;
                // With a SeriesUID only that series is moved, otherwise the whole study at STUDY
                // level; both paths call retrieveSeries and differ only in the level fields.
                if (!string.IsNullOrEmpty(request.SeriesUID))
                {
                    retrieve.wstrSeriesInstanceUID = request.SeriesUID;
                    retrieve.eRootLevel = ENUM_QR_ROOTLEVEL.STUDY_ROOT_IMAGEBYSERIES;
                    retrieve.wstrQueryRetrieveLevel = "SERIES";

                    iRet = m_qrSCU.retrieveSeries(retrieve);
                }
                else
                {
                    retrieve.eRootLevel = ENUM_QR_ROOTLEVEL.STUDY_ROOT_IMAGEBYSTUDY;
                    retrieve.wstrQueryRetrieveLevel = "STUDY";
                    iRet = m_qrSCU.retrieveSeries(retrieve);
                }
            }

            // Unlike the query helpers, the client's code is returned unchanged; GetImagesInfo
            // waits only when it is 0.
            return iRet;
        }

        void onStudyRsp(IQueryRetrieveRSP pRsp)
        {
            // Only study-root study-level replies add rows; PATIENT_ROOT and any other level add
            // none, but the event below is still set.
            if (pRsp.eRootLevel == ENUM_QR_ROOTLEVEL.STUDY_ROOT_STUDY)
            {
                int iCount = pRsp.vecQueryStudyStudyRoot_RSP.Count();
                for (int i = 0; i < iCount; i++)
                {
                    SearchStudysRSP study = new SearchStudysRSP();

                    study.PatientName = pRsp.vecQueryStudyStudyRoot_RSP[i].wstrPatientName;
                    study.PatientID = pRsp.vecQueryStudyStudyRoot_RSP[i].wstrPatientID;
                    study.AccessionNumber = pRsp.vecQueryStudyStudyRoot_RSP[i].wstrAccessionNumber;
                    study.Age = pRsp.vecQueryStudyStudyRoot_RSP[i].wstrPatientAge;
                    study.Modality = pRsp.vecQueryStudyStudyRoot_RSP[i].wstrModalitiesInStudy;
                    // The study date goes into StudyDateTime; no time is added to it.
                    study.StudyDateTime = pRsp.vecQueryStudyStudyRoot_RSP[i].wstrStudyDate;
                    study.StudyUID = pRsp.vecQueryStudyStudyRoot_RSP[i].wstrStudyInstanceUID;
                    study.StudyID = pRsp.vecQueryStudyStudyRoot_RSP[i].wstrStudyID;

                    m_listStudyRsp.Add(study);
                }
            }
            else if (pRsp.eRootLevel == ENUM_QR_ROOTLEVEL.PATIENT_ROOT)
            {
            }

            // 信号 异步 函数回调的补充处理
            EventHandleHelper.Instance().SetEvent("SearchStudys");
        }

        void onSeriesRsp(IQueryRetrieveRSP pRsp)
        {
            int iCount = pRsp.vecQuerySeries_RSP.Count();
            for (int i = 0; i < iCount; i++)
            {
                SearchSeriesRSP series = new SearchSeriesRSP();

                series.SeriesUID = pRsp.vecQuerySeries_RSP[i].wstrSeriesInstanceUID;
                series.Modality = pRsp.vecQuerySeries_RSP[i].wstrModality;
                // Always blank, since nothing from the reply is read into it.
                series.SeriesDescription = "";
                // The count is optional in a reply: an empty, missing or non-numeric one gives 0.
                int.TryParse(pRsp.vecQuerySeries_RSP[i].wstrNumberOfSeriesRelatedInstances, out int iImageCount);
                series.ImageCount = iImageCount;

                m_listSeriesRsp.Add(series);
            }

            // 信号 异步 函数回调的补充处理
            EventHandleHelper.Instance().SetEvent("SearchSeries");
        }

        /// <summary>
        /// Only wakes the waiting GetImagesInfo call.
        /// </summary>
        void onRetrieveRsp(IQueryRetrieveRSP pRsp)
        {
            // 信号 异步 函数回调的补充处理
            EventHandleHelper.Instance().SetEvent("GetImagesInfo");
        }

        /// <summary>
        /// For example 7 completed, 2 warnings, 1 failed and 5 remaining gives 10 handled of 15.
        /// </summary>
        string getRetrieveRspInfo(IQueryRetrieveRSP pRsp)
        {
            string strMsg = "";

            // Total is what has been handled plus what remains, so it is rebuilt from each
            // progress reply.
            uint uHandled = pRsp.pRetrieveRsp.uCompleted + pRsp.pRetrieveRsp.uWarning + pRsp.pRetrieveRsp.uFailed;
            uint uTotal = pRsp.pRetrieveRsp.uRemaining + uHandled;

            // A report is made on every tenth handled item and at the end: 10 of 15 reports, 11
            // through 14 give "", and 15 reports again; 0 handled also reports, because 0 % 10 is
            // 0.
            if((0 == uHandled % 10) || (uHandled == uTotal))
            {
                strMsg = string.Format("成功：{0}； 剩余：{1}；警告：{2}；失败：{3}。", pRsp.pRetrieveRsp.uCompleted,
                     pRsp.pRetrieveRsp.uRemaining, pRsp.pRetrieveRsp.uWarning, pRsp.pRetrieveRsp.uFailed);
            }

            return strMsg;
        }
    }
}
