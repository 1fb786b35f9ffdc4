/*
 * Tests the refer flows end to end against the running program and the stub center. GetDicomFile
 * must move a study from the PACS towards the sender, and ReferDicom must register a job that the
 * sender uploads to the center and announces through LINE. ImportToPACS must fetch the center's
 * files into the PACS under a new HN. Results are read through the program's database
 * (InProgramDb), the stub's api calls and the services log, and Eventually polls for work done in
 * the background.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using SmartReferPACS.Models;
using SmartReferPACS.Services;
using Xunit;
using static SmartReferPACS.Tests.ProgramHost;

namespace SmartReferPACS.Tests
{
    [Collection("program")]
    public class FlowTests
    {
        readonly ProgramHost _host;

        public FlowTests(ProgramHost host) { _host = host; }

        /// <summary>
        /// Builds the ReferDicom form with the keys spelled as the API takes them; it declares 2
        /// instances, which matches StoreStudy(..., 2) in the ReferDicom test.
        /// </summary>
        static Dictionary<string, string> Job(string studyUid, string referNo, string from, string to) => new Dictionary<string, string>
        {
            ["PcuForm"] = from, ["PcuTo"] = to, ["Cid"] = "1100100100001", ["HN"] = "HN001", ["Fullname"] = "John Doe",
            ["ReferNo"] = "R" + referNo, ["SmartReferNo"] = referNo, ["UserName"] = "Somchai Jaidee",
            ["StudyInstanceUID"] = studyUid, ["NubmerOfStudySeriesInstance"] = "2",
        };

        static string Center(string call, string pcucode)
        {
            // The date range spans 2000 to 2099, so only pcucode selects among the stub's uploads.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{CenterUrl}/api/{call}?pcucode={pcucode}&dateStart=01/01/2000&dateEnd=12/31/2099");
            // The stub only checks that a token header is present and non-empty.
            request.Headers.Add("token", "any");
            return new HttpClient().Send(request).Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void GetDicomFile_moves_the_study_into_the_listener_for_its_job()
        {
            var studyUid = StoreStudy("MOVE-1");
            var referNo = "SR-" + studyUid.Substring(5, 10);
            // Adds a job row for the study, so the refer number is known when the study arrives in
            // the sendbox.
            _host.InProgramDb(db => db.Add(new ReferDicom { StudyInstanceUID = studyUid, SmartReferNo = referNo, NubmerOfStudySeriesInstance = "1", StatusMessage = "" }).Context.SaveChanges());

            Post(Url + "/api/GetDicomFile", Token, new Dictionary<string, string> { ["StudyInstanceUID"] = studyUid });

            // Either the study folder is already in the program's sendbox or the upload has
            // already happened.
            Assert.True(Directory.Exists(Path.Combine(_host.ProgramDir, "DICOM_SENDBOX", studyUid)) || new PACSCenterServer().Find(referNo, "tester").Count == 1);
            Eventually(() => new PACSCenterServer().Find(referNo, "tester").Count == 1, "the moved study to be uploaded");
        }

        [Fact]
        public void ReferDicom_registers_the_job_and_the_sender_uploads_the_study()
        {
            var studyUid = StoreStudy("REFER-1", 2);
            var referNo = "SR-" + studyUid.Substring(5, 10);
            // Digits cut from this run's UID give from and to codes unlikely to be shared with
            // earlier uploads kept in the stub's uploads folder.
            var from = studyUid.Substring(6, 5);
            var to = studyUid.Substring(12, 5);
            var ignored = NewUid();
            Post(Url + "/api/ReferDicom", "wrong", Job(ignored, referNo, from, to));
            var waiting = NewUid();
            // Puts two other studies straight into the program's sendbox, and only waiting gets a
            // job row, which declares 3 instances for a folder of one; the referred job must still
            // be sent alongside them.
            foreach (var uid in new[] { waiting, NewUid() })
            {
                MakeDicom(Directory.CreateDirectory(Path.Combine(_host.ProgramDir, "DICOM_SENDBOX", uid)).FullName, "WAITING", uid);
            }
            _host.InProgramDb(db => db.Add(new ReferDicom { StudyInstanceUID = waiting, SmartReferNo = "SR-WAIT", NubmerOfStudySeriesInstance = "3", StatusMessage = "" }).Context.SaveChanges());

            Post(Url + "/api/ReferDicom", Token, Job(studyUid, referNo, from, to));

            // Polls the job's Send flag until the sender marks it.
            Eventually(() => _host.InProgramDb(db => db.ReferJob.Single(j => j.StudyInstanceUID == studyUid).Send), "the job to be sent");
            Assert.Equal("ส่งเรียบร้อย", _host.InProgramDb(db => db.ReferJob.Single(j => j.StudyInstanceUID == studyUid).StatusMessage));
            Assert.False(_host.InProgramDb(db => db.ReferJob.Any(j => j.StudyInstanceUID == ignored)));
            // The upload must be filed under from as Pcufrom and under to as PcuTo, and never the
            // reverse.
            Assert.Contains(referNo, Center("getdata", from));
            Assert.Contains(referNo, Center("getdatain", to));
            Assert.DoesNotContain(referNo, Center("getdata", to));
            Eventually(() => ServicesLog().Contains("ReferNo=" + referNo), "the LINE notice");

            // The folder name is a new UID, and it is also the study UID of the file made inside
            // it.
            var kept = Directory.CreateDirectory(Path.Combine(_host.TestDir, "DICOM_SENDBOX", NewUid())).FullName;
            MakeDicom(kept, "KEPT", Path.GetFileName(kept));
            // centerapi points at port 9 only while this WebServices is built; its send must
            // return false and leave the file in place.
            var offline = _host.WithSetting("this_config.cnf", "centerapi", "http://127.0.0.1:9", () => new WebServices());
            Assert.False(offline.SendDicomToServer(new ReferDicom { StudyInstanceUID = Path.GetFileName(kept) }));
            Assert.Single(Directory.GetFiles(kept));
        }

        [Fact]
        public void ImportToPACS_stores_the_centers_files_under_the_target_HN()
        {
            var studyUid = NewUid();
            var referNo = "SR-" + studyUid.Substring(5, 10);
            var file = MakeDicom(Directory.CreateDirectory(Path.Combine(_host.TestDir, "DICOM_SENDBOX", studyUid)).FullName, "HN001", studyUid);
            // Uploads one file to the stub center from the test process, which reads TestDir's
            // settings, so ImportToPACS has a file to fetch under referNo.
            new WebServices().SendDicomToServer(new ReferDicom { StudyInstanceUID = studyUid, SmartReferNo = referNo, PcuForm = "1", PcuTo = "2", Fullname = "John Doe" });
            string Import(string token, string hn) => Post(Url + "/api/ImportToPACS", token, JsonConvert.SerializeObject(new
            {
                ReferNo = referNo, TargetHN = hn, filename = new[] { Path.GetFileName(file) }, UserImport = "Somsri Meesuk",
            }));

            Import("wrong", "IGNORED-" + referNo);
            Import(Token, "IMPORT-" + referNo);

            // Compares raw Search lists, unfiltered unlike in DicomTests, for the HN of the real
            // import and the HN of the wrong-token import.
            Assert.Equal(2, new ConPACS().Search("IMPORT-" + referNo).Result.Count);
            Assert.Single(new ConPACS().Search("IGNORED-" + referNo).Result);
            // The stub prints the notice, where a newline comes before "ReferNo=".
            Eventually(() => ServicesLog().Contains("รับภาพเข้า Pacs แล้ว\nReferNo=" + referNo), "the LINE notice");
        }
    }
}
