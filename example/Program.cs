/*
 * Runs a search, list and retrieve pass against the archive named in a settings file: the
 * command-line pattern filters a study search, then each study's series are searched by its study
 * UID, and finally the first study is retrieved. One NovelQrScu serves every request, and the same
 * msg string is passed by ref to each, so it holds only the latest call's message.
 */
using NovelDBDefine;
using NovelDBImpl;
using System;
using System.Collections.Generic;

namespace NovelExample
{
    /// <summary>
    /// Searches the studies of the patients whose name fits the pattern, lists each study's series
    /// and retrieves the first study into the settings' store folder.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The settings path and the pattern are both required; with any other count nothing is
            // contacted.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example SETTINGS.xml PATIENT_NAME_PATTERN");
                return;
            }

            NovelQrScu qrScu = new NovelQrScu(args[0]);
            string msg = "";

            SearchStudysRQ studyRQ = new SearchStudysRQ();
            studyRQ.PatientName = args[1];
            List<SearchStudysRSP> listStudy = qrScu.SearchStudys(studyRQ, ref msg);
            Console.WriteLine("SearchStudys msg: " + msg);
            // Null and an empty list both end the run after the message is printed, so from here
            // on listStudy[0] exists.
            if (listStudy == null || listStudy.Count == 0)
            {
                return;
            }

            foreach (SearchStudysRSP study in listStudy)
            {
                Console.WriteLine("Study {0}: {1} ({2}), age {3}, {4}, {5}, accession {6}, ID {7}", study.StudyUID,
                    study.PatientName, study.PatientID, study.Age, study.Modality, study.StudyDateTime,
                    study.AccessionNumber, study.StudyID);

                SearchSeriesRQ seriesRQ = new SearchSeriesRQ();
                seriesRQ.StudyUID = study.StudyUID;
                List<SearchSeriesRSP> listSeries = qrScu.SearchSeries(seriesRQ, ref msg);
                Console.WriteLine("  SearchSeries msg: " + msg);
                foreach (SearchSeriesRSP series in listSeries)
                {
                    Console.WriteLine("  Series {0}: {1}, {2} images", series.SeriesUID, series.Modality, series.ImageCount);
                }
            }

            // SeriesUID stays unset, which retrieves the whole study rather than one series.
            GetImagesInfoRQ imagesRQ = new GetImagesInfoRQ();
            imagesRQ.StudyUID = listStudy[0].StudyUID;
            qrScu.GetImagesInfo(imagesRQ, ref msg);
            Console.WriteLine("GetImagesInfo {0} msg: {1}", imagesRQ.StudyUID, msg);
        }
    }
}
