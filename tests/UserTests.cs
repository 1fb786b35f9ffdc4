/*
 * Integration tests that drive the hospital-user pages through signed-in HTTP clients against the
 * shared program host. Each test signs in as a seeded hospital account, sometimes after storing or
 * uploading a study through the program's own services. It then checks page content, form fields,
 * served images, or the resulting database and PACS state. Upload sends a study from 10001 to
 * 10002, and its returned folder name is what the Receive, ImagePeview and ImportDicom URLs are
 * built from.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using SmartReferPACS.Models;
using SmartReferPACS.Services;
using Xunit;
using static SmartReferPACS.Tests.ProgramHost;

namespace SmartReferPACS.Tests
{
    /// <summary>Hospital users from stubs/services/data.json: hosp1 (10001) refers John Doe (HN001, refer-out SR0001 of 2026-12-01) to hosp2 (10002), where he is B-777.</summary>
    [Collection("program")]
    public class UserTests
    {
        readonly ProgramHost _host;

        public UserTests(ProgramHost host) { _host = host; }

        /// <summary>
        /// Fails the test unless sign-in lands on /User, then returns that same client so later
        /// requests are made as this user.
        /// </summary>
        static HttpClient Hospital(string username, string password)
        {
            var browser = Browser();
            Assert.Equal("/User", SignIn(browser, username, password));
            return browser;
        }

        /// <summary>A study uploaded from 10001 to 10002 through the program's own sender code; answers the center's folder.</summary>
        (string Folder, string ReferNo, string StudyUid) Upload()
        {
            var studyUid = NewUid();
            // The refer number takes characters 5 to 14 of the new uid, so each upload gets its
            // own number.
            var referNo = "SR-" + studyUid.Substring(5, 10);
            // DICOM files for HN001 are written under DICOM_SENDBOX/<uid> before the send call
            // runs.
            MakeDicom(Directory.CreateDirectory(Path.Combine(_host.TestDir, "DICOM_SENDBOX", studyUid)).FullName, "HN001", studyUid);
            new WebServices().SendDicomToServer(new ReferDicom { StudyInstanceUID = studyUid, SmartReferNo = referNo, PcuForm = "10001", PcuTo = "10002", Cid = "1100100100001" });
            // Takes the first row the center finds for the refer number and throws if there is
            // none.
            return (new PACSCenterServer().Find(referNo, "tester")[0]["FolderName"].ToString(), referNo, studyUid);
        }

        [Fact]
        public void Hospital_user_signs_in_through_the_refer_system()
        {
            var browser = Hospital("hosp1", "pass1");
            Assert.Contains("Somchai Jaidee", browser.GetStringAsync("/User/Index").Result);
            Assert.Contains("/Account/AccessDenied", browser.GetAsync("/Home/Index").Result.Headers.Location.ToString());
            Assert.Equal("/Account/Login", SignIn(Browser(), "hosp1", "wrong"));
        }

        [Fact]
        public void AddNewJob_lists_the_refer_outs_with_their_studies_and_registers_a_job()
        {
            var studyUid = StoreStudy("HN001", 2);
            var browser = Hospital("hosp1", "pass1");
            // A November range must not list SR0001, whose refer-out date is 2026-12-01.
            Assert.DoesNotContain("SR0001", browser.GetStringAsync("/User/AddNewJob?dateStart=2026-11-01&dateEnd=2026-11-30").Result);

            var page = browser.GetStringAsync("/User/AddNewJob?dateStart=2026-12-01&dateEnd=2026-12-01").Result;

            // Single makes the test fail unless exactly one form carries the stored study.
            var form = Regex.Matches(page, "<form.*?</form>", RegexOptions.Singleline).Select(m => m.Value).Single(f => f.Contains(studyUid));
            // ToDictionary throws if one field name appears twice in the form.
            var fields = Regex.Matches(form, "name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            Assert.Equal("SR0001", fields["SmartReferNo"]);
            // Matches the two series passed to StoreStudy above.
            Assert.Equal("2", fields["NubmerOfStudySeriesInstance"]);
            // Posts the form fields with the token read from the page's script.
            Post(Url + "/api/ReferDicom", Regex.Match(page, "token: '([^']*)'").Groups[1].Value, fields);
            // Polls until the job for this study is stored with Send set.
            Eventually(() => _host.InProgramDb(db => db.ReferJob.Any(j => j.StudyInstanceUID == studyUid && j.Send)), "the job to be sent");
        }

        [Fact]
        public void Send_and_Receive_list_the_uploads_from_and_to_the_users_hospital()
        {
            var upload = Upload();
            Assert.Contains(upload.ReferNo, Hospital("hosp1", "pass1").GetStringAsync("/User/Send").Result);
            // hosp1 is the sender, so its Receive page must not list its own upload.
            Assert.DoesNotContain(upload.ReferNo, Hospital("hosp1", "pass1").GetStringAsync("/User/Receive").Result);
            Assert.Contains("/User/ImportDicom?folderName=" + upload.Folder, Hospital("hosp2", "pass2").GetStringAsync("/User/Receive").Result);
        }

        [Fact]
        public void ImagePeview_shows_the_received_images()
        {
            var upload = Upload();
            var browser = Hospital("hosp2", "pass2");
            var page = browser.GetStringAsync("/User/ImagePeview?cid=1100100100001&folderName=" + upload.Folder).Result;

            var image = browser.GetAsync(Regex.Match(page, "src=\"([^\"]*)\"").Groups[1].Value).Result;
            Assert.Equal("image/jpeg", image.Content.Headers.ContentType.MediaType);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, image.Content.ReadAsByteArrayAsync().Result.Take(2));
            // An unknown folder name still answers 200 rather than an error status.
            Assert.Equal(HttpStatusCode.OK, browser.GetAsync("/User/ImagePeview?cid=1100100100001&folderName=" + NewUid()).Result.StatusCode);
        }

        [Fact]
        public void ImportDicom_stores_the_folder_under_the_receiving_hospitals_HN()
        {
            var upload = Upload();
            Hospital("hosp2", "pass2").GetAsync("/User/ImportDicom?cid=1100100100001&folderName=" + upload.Folder).Result.EnsureSuccessStatusCode();
            // ?. skips null results; B-777 is John Doe's HN at hosp2.
            Assert.Contains(new ConPACS().Search("B-777").Result, d => d?.GetString(Dicom.DicomTag.StudyInstanceUID) == upload.StudyUid);
        }
    }
}
