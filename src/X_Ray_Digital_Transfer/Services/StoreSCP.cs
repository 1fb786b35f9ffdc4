/*
 * Runs a DICOM storage listener: the constructor starts a fo-dicom server on the given port and
 * makes sure the DICOM_SENDBOX folder exists. Each connection is served by a new CStoreSCP. That
 * object accepts the association only for the configured called AE title, answers C-ECHO, and
 * writes each received instance to DICOM_SENDBOX/<Study Instance UID>/<SOP Instance UID>.dcm. The
 * AE title and the storage path are static, so every connection and every StoreSCP object shares
 * them.
 */
using Dicom;
using Dicom.Log;
using Dicom.Network;
using System;
using System.Text;
using System.Threading.Tasks;

namespace X_Ray_Digital_Transfer.Services
{
    public class StoreSCP
    {
        /// <summary>
        /// Static and set by each constructor call, so the latest StoreSCP decides the AE title
        /// that every server checks; null turns the check off.
        /// </summary>
        static String AEtitle;
        public StoreSCP(String ip, int port, String AEt = null)
        {
            // fo-dicom starts listening inside Create and builds one CStoreSCP for each incoming
            // connection.
            IDicomServer dicomServer = DicomServer.Create<CStoreSCP>(port);                
            AEtitle = AEt;
            if (!System.IO.Directory.Exists(System.IO.Directory.GetCurrentDirectory() + System.IO.Path.DirectorySeparatorChar + "DICOM_SENDBOX"))
            {
                System.IO.Directory.CreateDirectory(System.IO.Directory.GetCurrentDirectory() + System.IO.Path.DirectorySeparatorChar + "DICOM_SENDBOX");
            }
        }

        /// <summary>
        /// Fixed when the class is first used, from the working directory at that moment.
        /// </summary>
        static string StoragePath = System.IO.Directory.GetCurrentDirectory() 
            + System.IO.Path.DirectorySeparatorChar + "DICOM_SENDBOX";

        class CStoreSCP : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider
        {
            /// <summary>
            /// Syntaxes for Verification (C-ECHO), which carries no pixel data.
            /// </summary>
            static readonly DicomTransferSyntax[] AcceptedTransferSyntaxes = new DicomTransferSyntax[]
            {
                DicomTransferSyntax.ExplicitVRLittleEndian,
                DicomTransferSyntax.ExplicitVRBigEndian,
                DicomTransferSyntax.ImplicitVRLittleEndian
            };

            /// <summary>
            /// Order sets preference: AcceptTransferSyntaxes picks the first entry here that the
            /// caller also proposed. A caller offering both JPEG-LS lossless and explicit little
            /// endian therefore gets JPEG-LS.
            /// </summary>
            static readonly DicomTransferSyntax[] AcceptedImageTransferSyntaxes = new DicomTransferSyntax[]
            {
                // Lossless
                DicomTransferSyntax.JPEGLSLossless,
                DicomTransferSyntax.JPEG2000Lossless,
                DicomTransferSyntax.JPEGProcess14SV1,
                DicomTransferSyntax.JPEGProcess14,
                DicomTransferSyntax.RLELossless,

                // Lossy
                DicomTransferSyntax.JPEGLSNearLossless,
                DicomTransferSyntax.JPEG2000Lossy,
                DicomTransferSyntax.JPEGProcess1,
                DicomTransferSyntax.JPEGProcess2_4,

                // Uncompressed
                DicomTransferSyntax.ExplicitVRLittleEndian,
                DicomTransferSyntax.ExplicitVRBigEndian,
                DicomTransferSyntax.ImplicitVRLittleEndian
            };

            public CStoreSCP(INetworkStream stream, Encoding fallbackEncoding, Logger log)
                : base(stream, fallbackEncoding, log)
            {
            }

            /// <summary>
            /// Rejects the whole association unless the called AE title exactly matches the
            /// configured one, if one is configured. The comparison is case-sensitive.
            /// </summary>
            public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
            {
                if (AEtitle != null && association.CalledAE != AEtitle)
                {
                    return SendAssociationRejectAsync(
                        DicomRejectResult.Permanent,
                        DicomRejectSource.ServiceUser,
                        DicomRejectReason.CalledAENotRecognized);
                }

                // Contexts that are neither Verification nor a storage class get no accepted
                // syntax, so the caller cannot use them on this association.
                foreach (var pc in association.PresentationContexts)
                {
                    if (pc.AbstractSyntax == DicomUID.Verification)
                    {
                        pc.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
                    }
                    else if (pc.AbstractSyntax.StorageCategory != DicomStorageCategory.None)
                    {
                        pc.AcceptTransferSyntaxes(AcceptedImageTransferSyntaxes);
                    }
                }

                return SendAssociationAcceptAsync(association);
            }

            public Task OnReceiveAssociationReleaseRequestAsync()
            {
                return SendAssociationReleaseResponseAsync();
            }

            public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
            {
            }

            public void OnConnectionClosed(Exception exception)
            {
            }

            public DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request)
            {

                // The folder name is taken from the dataset's Study Instance UID and the file name
                // from the command's SOP Instance UID.
                string seriesDir = request.Dataset.GetSingleValue<string>(DicomTag.StudyInstanceUID);
                string fileName = request.SOPInstanceUID.UID;
                string root = System.IO.Path.GetFullPath(StoragePath);
                string output = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, seriesDir));

                // A failed path check answers with ProcessingFailure instead of throwing, so the
                // sender gets a failure status for that one instance.
                if (!IsWithin(root, output))
                {
                    return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }

                string filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(output, fileName) + ".dcm");

                // The length test rejects a path that resolves to the study folder itself.
                if (!IsWithin(output, filePath) || filePath.Length == output.Length)
                {
                    return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }

                if (!System.IO.Directory.Exists(output))
                {
                    System.IO.Directory.CreateDirectory(output);
                }

                output = filePath;

                request.File.Save(output);
                return new DicomCStoreResponse(request, DicomStatus.Success);
            }

            /// <summary>
            /// Same ordinal, case-sensitive containment test as ConPACS.IsWithin: the paths are
            /// equal once separators are trimmed, or the path starts with root plus one separator.
            /// </summary>
            private static bool IsWithin(string root, string path)
            {
                string trimmed = root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                if (string.Equals(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), trimmed, StringComparison.Ordinal))
                {
                    return true;
                }
                return path.StartsWith(trimmed + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal);
            }

            public void OnCStoreRequestException(String tempFileName, Exception e)
            {

            }

            public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request)
            {
                // Every echo succeeds once the association has passed the AE title check.
                return new DicomCEchoResponse(request, DicomStatus.Success);
            }
        }
    }
}
