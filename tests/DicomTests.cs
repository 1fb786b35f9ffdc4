/*
 * Tests the DICOM side against the running program, the PACS and the dcmtk command-line tools. The
 * program must answer echo on 11112, and a StoreSCP run in the test process must file received
 * objects under the study's folder and reject another called AE. Search must report studies with
 * their counts, and ConPACS.SendDicom must store a file under a new patient ID. Files come from
 * MakeDicom and are moved with Run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SmartReferPACS.Services;
using X_Ray_Digital_Transfer.Services;
using Xunit;
using static SmartReferPACS.Tests.ProgramHost;

namespace SmartReferPACS.Tests
{
    [Collection("program")]
    public class DicomTests
    {
        readonly ProgramHost _host;

        public DicomTests(ProgramHost host) { _host = host; }

        [Fact]
        public void Program_answers_on_its_DICOM_port_and_its_web_port()
        {
            var echo = Run("echoscu", "-aec", "SMARTPACS", "127.0.0.1", "11112");
            // The tool's output is the assertion message, so a failure shows what echoscu printed.
            Assert.True(echo.ExitCode == 0, echo.Output);
            // Without a token, /api/Search answers a fixed array; ProgramHost waits on the same
            // call.
            Assert.Equal("[\"value1\",\"value2\"]", new System.Net.Http.HttpClient().GetStringAsync(Url + "/api/Search").Result);
        }

        [Fact]
        public void Listener_stores_under_the_study_and_rejects_another_called_AE()
        {
            new StoreSCP("127.0.0.1", 11114);
            // This listener was made without an AE title, and it must accept the called AE "ANY".
            Assert.Equal(0, Run("echoscu", "-aec", "ANY", "127.0.0.1", "11114").ExitCode);

            // It runs in the test process, whose current directory is TestDir, so files it
            // receives land under TestDir, as the check at 282 expects.
            new StoreSCP("127.0.0.1", 11113, "SMARTPACS");
            var studyUid = NewUid();
            var file = MakeDicom(Directory.CreateTempSubdirectory().FullName, "LISTEN1", studyUid);

            Assert.Equal(0, Run("echoscu", "-aec", "SMARTPACS", "127.0.0.1", "11113").ExitCode);
            var store = Run("storescu", "-xs", "-aec", "SMARTPACS", "127.0.0.1", "11113", file);
            Assert.True(store.ExitCode == 0, store.Output);
            var stored = Path.Combine(_host.TestDir, "DICOM_SENDBOX", studyUid, Path.GetFileName(file));
            // dcmdump prints the patient ID in brackets, so "[LISTEN1]" shows the stored file is
            // the one sent.
            Assert.Contains("[LISTEN1]", Run("dcmdump", stored).Output);

            var rejected = Run("storescu", "-aec", "OTHER", "127.0.0.1", "11113", file);
            Assert.NotEqual(0, rejected.ExitCode);
            Assert.Contains("Called AE Title Not Recognized", rejected.Output);
        }

        [Fact]
        public void Search_lists_the_patients_studies_with_their_counts()
        {
            var patientId = "SEARCH-" + NewUid().Substring(5, 8);
            // Two instances share one series, because MakeDicom always uses studyUid + ".1" as the
            // series UID; hence "2" instances, "1" series and modality CR.
            var studyUid = StoreStudy(patientId, 2);

            var studies = JArray.Parse(Post(Url + "/api/Search", Token, new Dictionary<string, string> { ["hn"] = patientId }));
            var study = Assert.Single(studies);
            Assert.Equal(studyUid, study["StudyInstanceUID"]);
            Assert.Equal("2", study["NubmerOfStudySeriesInstance"]);
            Assert.Equal("1", study["NumberOfStudySeries"]);
            Assert.Equal("CR", study["ModalityInStudy"]);

            // An unknown HN gives a fixed text message rather than an empty array, and a wrong
            // token gives an empty body.
            Assert.Equal("ไม่มีภาพ", Post(Url + "/api/Search", Token, new Dictionary<string, string> { ["hn"] = "NOBODY-" + studyUid }));
            Assert.Equal("", Post(Url + "/api/Search", "wrong", new Dictionary<string, string> { ["hn"] = patientId }));

            var culture = CultureInfo.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar by default, and "20240102" must still come
            // back as the Gregorian 2 January 2024.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            Assert.Equal(new DateTime(2024, 1, 2), "20240102".ToDateFromDicom());
            CultureInfo.CurrentCulture = culture;
        }

        [Fact]
        public void SendDicom_stores_the_file_in_the_PACS_under_the_new_patient_ID()
        {
            var studyUid = NewUid();
            var file = MakeDicom(Directory.CreateTempSubdirectory().FullName, "OLD-HN", studyUid);
            var newHn = "NEW-" + studyUid.Substring(5, 8);

            new ConPACS().SendDicom(file, newHn).Wait();

            // A successful send deletes the source file.
            Assert.False(File.Exists(file));
            // Null entries in the Search result are dropped before counting.
            var found = new ConPACS().Search(newHn).Result.Where(d => d != null).ToList();
            Assert.Equal(studyUid, Assert.Single(found).GetString(Dicom.DicomTag.StudyInstanceUID));

            var unsent = MakeDicom(Path.GetDirectoryName(file), "OLD-HN", studyUid);
            // port is set to 9 in TestDir's config.cnf only while this ConPACS is built; the
            // failed send must keep its source file and leave TestDir/temp empty.
            var offline = _host.WithSetting("config.cnf", "port", "9", () => new ConPACS());
            Assert.ThrowsAny<Exception>(() => offline.SendDicom(unsent, newHn).Wait());
            Assert.True(File.Exists(unsent));
            Assert.Empty(Directory.GetFiles(Path.Combine(_host.TestDir, "temp")));
        }
    }
}
