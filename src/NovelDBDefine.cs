namespace NovelDBDefine
{
    /// <summary>
    /// Study search filters; empty ones do not narrow the search.
    /// </summary>
    public class SearchStudysRQ
    {
        public string PatientName { get; set; }
        public string PatientID { get; set; }
        public string StudyID { get; set; }
        public string AccessNumber { get; set; }
        public string Modality { get; set; }
        public string DoctorName { get; set; }
        public string StudyDateStart { get; set; } // yyyy-MM-dd
        public string StudyDateEnd { get; set; } // yyyy-MM-dd
        public string Sex { get; set; } // M, F or O
    }

    public class SearchStudysRSP
    {
        public string PatientName { get; set; }
        public string PatientID { get; set; }
        public string AccessionNumber { get; set; }
        public string Age { get; set; }
        public string Modality { get; set; }
        public string StudyDateTime { get; set; }
        public string StudyUID { get; set; }
        public string StudyID { get; set; }
    }

    public class SearchSeriesRQ
    {
        public string StudyUID { get; set; }
        public string SeriesUID { get; set; }
    }

    public class SearchSeriesRSP
    {
        public string SeriesUID { get; set; }
        public string Modality { get; set; }
        public string SeriesDescription { get; set; }
        public int ImageCount { get; set; }
    }

    /// <summary>
    /// A whole study when SeriesUID is empty, otherwise that one series.
    /// </summary>
    public class GetImagesInfoRQ
    {
        public string StudyUID { get; set; }
        public string SeriesUID { get; set; }
    }

    public class GetImagesInfoRSP
    {
    }
}
