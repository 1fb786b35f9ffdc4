// Stand-in for fo-dicom 4 (namespace Dicom.Network), client side: only the members that src/
// calls. C-FIND, C-MOVE and C-STORE are carried out by dcmtk's findscu, movescu and storescu.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Dicom.Network
{
    public class DicomStatus
    {
        public static readonly DicomStatus Success = new DicomStatus(0x0000, "Success");
        public static readonly DicomStatus Pending = new DicomStatus(0xFF00, "Pending");
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110, "Processing Failure");

        DicomStatus(ushort code, string description) { Code = code; Description = description; }

        internal ushort Code { get; }

        internal string Description { get; }

        public override string ToString() => Description;

        static readonly Regex ResponseLine = new Regex(@"Received (?:Final )?\w+ Response(?: \d+)? \(([^)]*)\)");

        /// <summary>The status of the last response that a dcmtk tool reports, or its failure.</summary>
        internal static DicomStatus FromToolOutput((int ExitCode, string Output) result)
        {
            var last = ResponseLine.Matches(result.Output).LastOrDefault();
            if (last == null)
            {
                throw new IOException(result.Output);
            }
            var text = last.Groups[1].Value;
            // Any status other than Success gets the fixed code 0xB000 for a warning or 0xC000
            // otherwise, with the tool's text as its description. fo-dicom keeps the code that the
            // peer sent.
            return text == "Success" ? Success : new DicomStatus(text.StartsWith("Warning") ? (ushort)0xB000 : (ushort)0xC000, text);
        }
    }

    public abstract class DicomRequest
    {
        internal ushort MessageId;
        internal string SopClassUid;

        internal virtual void Send(string host, int port, string callingAe, string calledAe) => throw new System.NotSupportedException();

        internal static string[] Association(string host, int port, string callingAe, string calledAe, params string[] args) =>
            new[] { "-v", "-aet", callingAe, "-aec", calledAe }.Concat(args).Concat(new[] { host, port.ToString() }).ToArray();
    }

    public class DicomResponse
    {
        internal DicomResponse(DicomStatus status, DicomDataset dataset = null) { Status = status; Dataset = dataset; }

        public DicomStatus Status { get; }

        public DicomDataset Dataset { get; }

        internal DicomRequest Request { get; set; }
    }

    public class DicomCFindResponse : DicomResponse
    {
        internal DicomCFindResponse(DicomStatus status, DicomDataset dataset) : base(status, dataset) { }
    }

    public class DicomCMoveResponse : DicomResponse
    {
        internal DicomCMoveResponse(DicomStatus status) : base(status) { }
    }

    public class DicomCFindRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCFindRequest request, DicomCFindResponse response);

        readonly string[] _keys;

        DicomCFindRequest(params string[] keys) { _keys = keys; }

        public ResponseDelegate OnResponseReceived { get; set; }

        public static DicomCFindRequest CreateStudyQuery(string patientId) =>
            new DicomCFindRequest("QueryRetrieveLevel=STUDY", "PatientID=" + patientId, "PatientName", "PatientBirthDate", "PatientSex",
                "StudyInstanceUID", "StudyID", "StudyDate", "StudyTime", "AccessionNumber", "StudyDescription", "ModalitiesInStudy",
                "NumberOfStudyRelatedSeries", "NumberOfStudyRelatedInstances");

        public static DicomCFindRequest CreateSeriesQuery(string studyInstanceUid) =>
            new DicomCFindRequest("QueryRetrieveLevel=SERIES", "StudyInstanceUID=" + studyInstanceUid, "SeriesInstanceUID",
                "Modality", "SeriesNumber", "SeriesDescription", "NumberOfSeriesRelatedInstances");

        public static DicomCFindRequest CreateImageQuery(string studyInstanceUid, string seriesInstanceUid) =>
            new DicomCFindRequest("QueryRetrieveLevel=IMAGE", "StudyInstanceUID=" + studyInstanceUid,
                "SeriesInstanceUID=" + seriesInstanceUid, "SOPInstanceUID", "SOPClassUID", "InstanceNumber");

        /// <summary>Each matching identifier comes as a pending response, then one final response without a dataset.</summary>
        internal override void Send(string host, int port, string callingAe, string calledAe)
        {
            var dir = Directory.CreateTempSubdirectory("cfind").FullName;
            try
            {
                var args = new List<string> { "-S", "-X", "-od", dir };
                foreach (var key in _keys)
                {
                    args.Add("-k");
                    args.Add(key);
                }
                var status = DicomStatus.FromToolOutput(Dcmtk.Run("findscu", Association(host, port, callingAe, calledAe, args.ToArray())));
                // Pending responses are raised only after findscu has finished, all in a row,
                // rather than as each one arrives, as fo-dicom does.
                foreach (var file in Directory.GetFiles(dir, "rsp*.dcm").OrderBy(f => f))
                {
                    OnResponseReceived?.Invoke(this, new DicomCFindResponse(DicomStatus.Pending, DicomFile.Open(file).Dataset));
                }
                OnResponseReceived?.Invoke(this, new DicomCFindResponse(status, null));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }

    public class DicomCMoveRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCMoveRequest request, DicomCMoveResponse response);

        readonly string _destinationAe;
        readonly string _studyInstanceUid;

        public DicomCMoveRequest(string destinationAe, string studyInstanceUid)
        {
            _destinationAe = destinationAe;
            _studyInstanceUid = studyInstanceUid;
        }

        public ResponseDelegate OnResponseReceived { get; set; }

        internal override void Send(string host, int port, string callingAe, string calledAe)
        {
            var status = DicomStatus.FromToolOutput(Dcmtk.Run("movescu", Association(host, port, callingAe, calledAe,
                "-S", "-aem", _destinationAe, "-k", "QueryRetrieveLevel=STUDY", "-k", "StudyInstanceUID=" + _studyInstanceUid)));
            // Only the final response is raised here, whereas fo-dicom also raises the pending
            // responses that come in along the way.
            OnResponseReceived?.Invoke(this, new DicomCMoveResponse(status));
        }
    }

    public class DicomClient
    {
        readonly List<DicomRequest> _requests = new List<DicomRequest>();

        public void AddRequest(DicomRequest request) => _requests.Add(request);

        /// <summary>Sends the queued requests in order; each one opens its own association.</summary>
        public Task SendAsync(string host, int port, bool useTls, string callingAe, string calledAe) => Task.Run(() =>
        {
            // useTls is ignored, and the tools always run without TLS options.
            foreach (var request in _requests.ToList())
            {
                _requests.Remove(request);
                request.Send(host, port, callingAe, calledAe);
            }
        });
    }
}
