/*
 * Acts as a DICOM client to one archive whose IP, port and AE title come from a JSON file read
 * once, when the object is built. Three C-FIND methods collect study-, series- and image-level
 * results into lists. DownloadImage asks the archive to C-MOVE a study to this server's own AE
 * title. SendDicom sets a new patient ID on a temporary copy of a file and C-STOREs that copy.
 * SaveImage writes a dataset under Save/<study UID>/<SOP UID>.dcm and uses IsWithin to keep both
 * parts inside that folder.
 */
using Dicom;
using Dicom.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartReferPACS.Controllers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace SmartReferPACS.Services
{
    public class ConPACS
    {

        /// <summary>
        /// Archive settings read from FILE_CONFIG. If that file is absent this stays null, and
        /// every network method then throws a NullReferenceException at its first key lookup.
        /// </summary>
        JObject pacsConfig;
        /// <summary>
        /// Settings for this server, read from FILE_CONFIG_THIS_SERVER; DownloadImage reads its ae
        /// key.
        /// </summary>
        JObject storeScpConfig;

        public ConPACS()
        {
            // Only the two path properties of these HomeController instances, built with null
            // arguments, are used.
            var configFile = new HomeController(null, null).FILE_CONFIG;
            var configThisFile = new HomeController(null, null).FILE_CONFIG_THIS_SERVER;

            if (File.Exists(configFile))
            {
                string file = File.ReadAllText(configFile);
                pacsConfig = JsonConvert.DeserializeObject<JObject>(file);
            }

            if (File.Exists(configThisFile))
            {
                string file = File.ReadAllText(configThisFile);
                storeScpConfig = JsonConvert.DeserializeObject<JObject>(file);
            }
        }

        [Obsolete]
        public async Task<List<DicomDataset>> Search(string hn)
        {
            List<DicomDataset> dsList = new List<DicomDataset>();
            // hn is passed as the first argument of CreateStudyQuery, which fo-dicom matches
            // against Patient ID at study level.
            var cfindrequest = DicomCFindRequest
                .CreateStudyQuery(
                hn
                );

            // The callback runs once for each response on the association, so the list is only
            // complete after SendAsync has returned.
            cfindrequest.OnResponseReceived = (request, response) =>
            {
                dsList.Add(response.Dataset);
            };

            var client = new DicomClient();
            client.AddRequest(cfindrequest);

            // The archive's AE title is used as both calling and called AE.
            await client.SendAsync(pacsConfig["ip"].ToString(), Convert.ToInt32(pacsConfig["port"]), false, pacsConfig["ae"].ToString(), pacsConfig["ae"].ToString());


            return dsList;
        }
        public async Task<List<DicomDataset>> SearchSeriesInstance(string _studyId)
        {
            List<DicomDataset> dsList = new List<DicomDataset>();

            // _studyId is used as the Study Instance UID, so the results are the series of that
            // one study.
            var cfindrequest = DicomCFindRequest.CreateSeriesQuery(_studyId);
            cfindrequest.OnResponseReceived = (request, response) =>
            {
                dsList.Add(response.Dataset);
            };


            var client = new DicomClient();
            client.AddRequest(cfindrequest);

            await client.SendAsync(pacsConfig["ip"].ToString(),
                Convert.ToInt32(pacsConfig["port"]), false,
                pacsConfig["ae"].ToString(),
                pacsConfig["ae"].ToString());


            return dsList;
        }

        public async Task<List<DicomDataset>> SearchImages(string _studyId, string _seriesUid)
        {
            List<DicomDataset> dsList = new List<DicomDataset>();

            var cfindrequest = DicomCFindRequest.CreateImageQuery(_studyId, _seriesUid);
            cfindrequest.OnResponseReceived = (request, response) =>
            {
                dsList.Add(response.Dataset);
            };
       
            DicomClient client = new DicomClient();
            client.AddRequest(cfindrequest);

            await client.SendAsync(pacsConfig["ip"].ToString(),
                Convert.ToInt32(pacsConfig["port"]), false,
                pacsConfig["ae"].ToString(),
                pacsConfig["ae"].ToString());



            return dsList;
        }

        public async Task<string> DownloadImage(string _studyUID, string _serieUids)
        {
            // Example: with working directory /app and _serieUids 1.2.3, this is
            // /app/Send/1.2.3.dcm.
            string dicom_file = System.IO.Directory.GetCurrentDirectory() + System.IO.Path.DirectorySeparatorChar+"Send"+ System.IO.Path.DirectorySeparatorChar+ _serieUids + ".dcm";
            DicomClient client = new DicomClient();
            // The second argument is sent as the Study Instance UID of a study-level move, and the
            // archive pushes the images to the AE named by the ae key in storeScpConfig.
            var cmoverequest = new DicomCMoveRequest(storeScpConfig["ae"].ToString(), _serieUids);
            cmoverequest.OnResponseReceived = (request, response) =>
            {
                // A failure status in a response is only written to the console here.
                Console.WriteLine("C-Move Status : " + response.Status);
            };
            client.AddRequest(cmoverequest);

            // Returns once the move has finished. The returned path is only computed, not checked.
            await client.SendAsync(pacsConfig["ip"].ToString(),
                Convert.ToInt32(pacsConfig["port"]), false,
                pacsConfig["ae"].ToString(),
                pacsConfig["ae"].ToString());



            return dicom_file;
        }

        public void SaveImage(DicomDataset dataset)
        {
            // The folder name comes from the dataset's Study Instance UID and the file name from
            // its SOP Instance UID; GetSingleValue throws if either tag is missing.
            string seriesDir = dataset.GetSingleValue<string>(DicomTag.StudyInstanceUID);
            string fileName = dataset.GetSingleValue<string>(DicomTag.SOPInstanceUID) ;
            string root = Path.GetFullPath(System.IO.Directory.GetCurrentDirectory() + System.IO.Path.DirectorySeparatorChar+ "Save");
            string output = Path.GetFullPath(Path.Combine(root, seriesDir));

            // Example: a Study Instance UID of ../x resolves to a sibling of Save and is rejected.
            // A rooted value makes Path.Combine drop root, and it is rejected as well.
            if (!IsWithin(root, output))
            {
                throw new ArgumentException("Study Instance UID does not form a valid folder name.");
            }

            string filePath = Path.GetFullPath(Path.Combine(output, fileName) + ".dcm");

            // The length test rejects a file path that resolves to the study folder itself, which
            // IsWithin alone would accept.
            if (!IsWithin(output, filePath) || filePath.Length == output.Length)
            {
                throw new ArgumentException("SOP Instance UID does not form a valid file name.");
            }

            if (!Directory.Exists(output))
            {
                Directory.CreateDirectory(output);
            }

            output = filePath;

            var dicomFile = new DicomFile(dataset);
            dicomFile.Save(output);
        }


        /// <summary>
        /// Compares separator-trimmed paths ordinally, so case matters. Example on Unix: root
        /// /app/Save accepts /app/Save and /app/Save/a but not /app/SaveX, because the prefix
        /// checked is /app/Save/.
        /// </summary>
        private static bool IsWithin(string root, string path)
        {
            string trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), trimmed, StringComparison.Ordinal))
            {
                return true;
            }
            return path.StartsWith(trimmed + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        /// <summary>
        /// Completes when the archive has answered; a failure to reach it reaches the caller.
        /// </summary>
        public async Task SendDicom(string dicomFilePath, string NewHN)
        {
            var tempPath = System.IO.Directory.GetCurrentDirectory() + System.IO.Path.DirectorySeparatorChar+"temp";
            // A fresh 32-hex-digit GUID name gives each send its own temporary copy, so concurrent
            // calls do not overwrite one another.
            var fileName = Guid.NewGuid().ToString("N");

            if (!Directory.Exists(tempPath)) {
                Directory.CreateDirectory(tempPath);
            }

            var myFile = DicomFile.Open(dicomFilePath);
            // Only the in-memory dataset changes; the file at dicomFilePath stays as it was read
            // until it is deleted at the end.
            myFile.Dataset.AddOrUpdate(DicomTag.PatientID, NewHN);
            await myFile.SaveAsync(tempPath +System.IO.Path.DirectorySeparatorChar+ fileName);

            var cStoreRQ = new DicomCStoreRequest(tempPath + System.IO.Path.DirectorySeparatorChar + fileName);
            var dicomClient = new DicomClient();
            dicomClient.AddRequest(cStoreRQ);            

            try
            {
                await dicomClient.SendAsync(pacsConfig["ip"].ToString(), Convert.ToInt32(pacsConfig["port"]), false, pacsConfig["ae"].ToString(), pacsConfig["ae"].ToString());
            }
            finally
            {
                File.Delete(tempPath + System.IO.Path.DirectorySeparatorChar + fileName);
            }

            // The source file is deleted only after SendAsync completes. If sending throws, it
            // remains.
            File.Delete(dicomFilePath);
        }
    }
}
