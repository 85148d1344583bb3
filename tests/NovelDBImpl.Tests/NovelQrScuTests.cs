/*
 * Tests NovelQrScu end to end: construction from settings, study and series searches with their
 * field mapping and filters, and retrieval into the store folder, together with the message left
 * in the by-ref string on each path. Expected UIDs and counts come from the archive's loaded data,
 * where study 2.25.100 has two series holding two images and one image.
 */
using CSharpDicomNetDllBridgeNameSpace;
using NovelDBDefine;
using NovelDBImpl;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace NovelDBImpl.Tests
{
    /// <summary>
    /// Runs against the archive that stubs/archive/start loads. The tests of one class run one at a
    /// time, as they must: the named events and the move port are shared.
    /// </summary>
    public class NovelQrScuTests
    {
        /// <summary>
        /// Five levels up from the build output leads to the repository's Config folder, so the
        /// path holds wherever the tests run from.
        /// </summary>
        static readonly string m_strConfig = Path.GetFullPath(
            Path.Combine(AppContext.BaseDirectory, "../../../../../Config/Dicom/qrscu.xml"));

        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with an empty message.
        /// </summary>
        string m_strMsg = "";

        // Each test runs in a new folder holding the settings' empty store folder, TestData.
        public NovelQrScuTests()
        {
            // Relative paths, the store folder among them, resolve inside this fresh folder, so
            // files from another test never show up.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Directory.CreateDirectory("TestData");
        }

        [Fact]
        public void RequestsFailWithoutSettingsOrStoreFolder()
        {
            NovelQrScu noFile = new NovelQrScu("missing.xml");
            // The folder is deleted after the first object is built and before the second, so the
            // second fails on the missing store folder alone while its settings file exists.
            Directory.Delete("TestData");
            NovelQrScu noStoreFolder = new NovelQrScu(m_strConfig);

            foreach (NovelQrScu qrScu in new[] { noFile, noStoreFolder })
            {
                // Construction does not throw; the failure shows on every request as a null result
                // with the same message.
                Assert.Null(qrScu.SearchStudys(new SearchStudysRQ(), ref m_strMsg));
                Assert.Equal("NovelQrScu 初始化失败", m_strMsg);
                Assert.Null(qrScu.SearchSeries(new SearchSeriesRQ(), ref m_strMsg));
                Assert.Equal("NovelQrScu 初始化失败", m_strMsg);
                Assert.Null(qrScu.GetImagesInfo(new GetImagesInfoRQ { StudyUID = "2.25.100" }, ref m_strMsg));
                Assert.Equal("NovelQrScu 初始化失败", m_strMsg);
            }
        }

        [Fact]
        public void SearchStudysMapsFieldsAndFilters()
        {
            NovelQrScu qrScu = new NovelQrScu(m_strConfig);

            var listStudy = qrScu.SearchStudys(new SearchStudysRQ { PatientName = "ZHANG*" }, ref m_strMsg);
            Assert.Equal("", m_strMsg);
            // The wildcard matches two studies, and they are sorted because the archive's reply
            // order is not fixed.
            Assert.Equal(new[] { "2.25.100", "2.25.200" }, listStudy.Select(s => s.StudyUID).OrderBy(s => s));
            SearchStudysRSP study = listStudy.Single(s => s.StudyUID == "2.25.100");
            // StudyDateTime keeps the DICOM date form 20240105, not the request's yyyy-MM-dd.
            Assert.Equal(("ZHANG^SAN", "P001", "ACC100", "045Y", "CT", "20240105", "S100"), (study.PatientName,
                study.PatientID, study.AccessionNumber, study.Age, study.Modality, study.StudyDateTime, study.StudyID));

            listStudy = qrScu.SearchStudys(new SearchStudysRQ { PatientName = "ZHANG*", StudyDateStart = "2024-01-01",
                StudyDateEnd = "2024-01-31" }, ref m_strMsg);
            Assert.Equal("2.25.100", listStudy.Single().StudyUID);
            Assert.Equal("P002", qrScu.SearchStudys(new SearchStudysRQ { Sex = "F" }, ref m_strMsg).Single().PatientID);
            // A sex outside M, F and O is expected to filter nothing, so all three studies come
            // back.
            Assert.Equal(3, qrScu.SearchStudys(new SearchStudysRQ { Sex = "X" }, ref m_strMsg).Count);
        }

        [Fact]
        public void SearchSeriesGivesImageCounts()
        {
            NovelQrScu qrScu = new NovelQrScu(m_strConfig);

            var listSeries = qrScu.SearchSeries(new SearchSeriesRQ { StudyUID = "2.25.100" }, ref m_strMsg);

            Assert.Equal(new[] { "2.25.1001 CT 2", "2.25.1002 CT 1" }, listSeries.Select(s =>
                s.SeriesUID + " " + s.Modality + " " + s.ImageCount).OrderBy(s => s));

            // A reply without its optional image count, as the bridge hands it on, still signals.
            IQueryRetrieveRSP pRsp = new IQueryRetrieveRSP();
            // Only the series UID is set, and no image count.
            pRsp.vecQuerySeries_RSP.Add(new ISeriesLevelInfoModel { wstrSeriesInstanceUID = "2.25.9001" });
            qrScu.OnQueryRetrieveSCUEvent(EVENT_STATUS.SUCCESS, EVENT_INFO_QRSCU.C_FIND_SERIES_SUCCESSFUL, pRsp);
            // A zero timeout succeeds only if the handler had already set the event, and the reset
            // keeps a later wait from returning on this signal.
            Assert.True(NovelHelper.EventHandleHelper.Instance().WaitSingleEvents("SearchSeries", 0, true));
        }

        [Fact]
        public void GetImagesInfoMovesSeriesOrStudyIntoStoreFolder()
        {
            NovelQrScu qrScu = new NovelQrScu(m_strConfig);

            // With an empty study UID the call is expected to move nothing and to report no
            // message.
            qrScu.GetImagesInfo(new GetImagesInfoRQ { StudyUID = "", SeriesUID = "2.25.1002" }, ref m_strMsg);
            Assert.Equal("", m_strMsg);
            Assert.Empty(Directory.GetFiles("TestData"));

            qrScu.GetImagesInfo(new GetImagesInfoRQ { StudyUID = "9.9.9" }, ref m_strMsg);
            Assert.StartsWith("失败：", m_strMsg);
            Assert.Empty(Directory.GetFiles("TestData"));

            // Only series 2.25.1002 and its one image arrive.
            qrScu.GetImagesInfo(new GetImagesInfoRQ { StudyUID = "2.25.100", SeriesUID = "2.25.1002" }, ref m_strMsg);
            Assert.Equal("成功：1； 剩余：0；警告：0；失败：0。", m_strMsg);
            Assert.Equal(new[] { "SC.2.25.10021" }, Directory.GetFiles("TestData").Select(Path.GetFileName));

            // The whole study moves 2 + 1 = 3 images; the file from the series move is written
            // again under the same name, so the folder holds three files.
            qrScu.GetImagesInfo(new GetImagesInfoRQ { StudyUID = "2.25.100" }, ref m_strMsg);
            Assert.Equal("成功：3； 剩余：0；警告：0；失败：0。", m_strMsg);
            Assert.Equal(new[] { "SC.2.25.10011", "SC.2.25.10012", "SC.2.25.10021" },
                Directory.GetFiles("TestData").Select(Path.GetFileName).OrderBy(s => s));
        }

        [Fact]
        public void SearchStudysReportsUnreachableArchive()
        {
            // A port above 32767, where nothing listens.
            File.WriteAllText("qrscu.xml", File.ReadAllText(m_strConfig).Replace("11112", "40000"));
            NovelQrScu qrScu = new NovelQrScu("qrscu.xml");

            var listStudy = qrScu.SearchStudys(new SearchStudysRQ(), ref m_strMsg);

            Assert.StartsWith("失败：", m_strMsg);
            // An archive that cannot be reached gives an empty list, not the null returned when
            // initialisation fails.
            Assert.Empty(listStudy);
        }
    }
}
