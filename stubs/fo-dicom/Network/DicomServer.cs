// Stand-in for fo-dicom 4 (namespace Dicom.Network), listener side: only the members that src/
// calls. No package offers a listener that calls back into the project's provider, so this file
// speaks the DICOM upper layer (PS3.8) and the DIMSE C-ECHO and C-STORE messages (PS3.7) itself.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Dicom.Log;

namespace Dicom.Network
{
    public interface INetworkStream
    {
        Stream AsStream();
    }

    /// <summary>
    /// This interface declares no members, whereas fo-dicom's IDicomServer can be stopped and
    /// disposed. Servers here cannot be stopped and listen until the process ends.
    /// </summary>
    public interface IDicomServer
    {
    }

    public interface IDicomServiceProvider
    {
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);
        Task OnReceiveAssociationReleaseRequestAsync();
        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);
        void OnConnectionClosed(Exception exception);
    }

    public interface IDicomCStoreProvider
    {
        DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request);
    }

    public interface IDicomCEchoProvider
    {
        DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request);
    }

    public enum DicomRejectResult { Permanent = 1 }

    public enum DicomRejectSource { ServiceUser = 1 }

    public enum DicomRejectReason { CalledAENotRecognized = 7 }

    /// <summary>Source and reason of an A-ABORT, numbered as in PS3.8 section 9.3.8.</summary>
    public enum DicomAbortSource { }

    /// <summary>
    /// Neither abort enum declares a member, so OnReceiveAbort gets the A-ABORT's raw source and
    /// reason bytes cast to them. fo-dicom names these values.
    /// </summary>
    public enum DicomAbortReason { }

    public class DicomPresentationContext
    {
        internal DicomPresentationContext(byte id, string abstractSyntax, List<string> proposed)
        {
            ID = id;
            AbstractSyntax = new DicomUID(abstractSyntax);
            Proposed = proposed;
        }

        internal byte ID { get; }

        public DicomUID AbstractSyntax { get; }

        internal List<string> Proposed { get; }

        internal bool Offered { get; private set; }

        internal DicomTransferSyntax AcceptedTransferSyntax { get; private set; }

        /// <summary>Accepts the first syntax of the list that the caller proposed, if any.</summary>
        public void AcceptTransferSyntaxes(params DicomTransferSyntax[] syntaxes)
        {
            Offered = true;
            AcceptedTransferSyntax = syntaxes.FirstOrDefault(ts => Proposed.Contains(ts.UID));
        }
    }

    public class DicomAssociation
    {
        internal DicomAssociation(string calledAe, string callingAe) { CalledAE = calledAe; CallingAE = callingAe; }

        public string CalledAE { get; }

        internal string CallingAE { get; }

        public List<DicomPresentationContext> PresentationContexts { get; } = new List<DicomPresentationContext>();
    }

    public class DicomCEchoRequest : DicomRequest
    {
        internal DicomCEchoRequest(ushort messageId, string sopClassUid) { MessageId = messageId; SopClassUid = sopClassUid; }
    }

    public class DicomCStoreRequest : DicomRequest
    {
        readonly string _fileName;

        /// <summary>
        /// Only the path is kept, so File and SOPInstanceUID stay null and reading Dataset throws
        /// NullReferenceException for a request built this way. fo-dicom opens the file in this
        /// constructor.
        /// </summary>
        public DicomCStoreRequest(string fileName) { _fileName = fileName; }

        internal DicomCStoreRequest(ushort messageId, string sopClassUid, string sopInstanceUid, DicomFile file)
        {
            MessageId = messageId;
            SopClassUid = sopClassUid;
            SOPInstanceUID = new DicomUID(sopInstanceUid);
            File = file;
        }

        public DicomUID SOPInstanceUID { get; }

        public DicomFile File { get; }

        public DicomDataset Dataset => File.Dataset;

        /// <summary>
        /// The returned status is discarded, and only a run whose output has no response line
        /// throws IOException. fo-dicom instead hands the response to the request's
        /// OnResponseReceived callback, which this class lacks.
        /// </summary>
        internal override void Send(string host, int port, string callingAe, string calledAe) =>
            DicomStatus.FromToolOutput(Dcmtk.Run("storescu", Association(host, port, callingAe, calledAe).Append(_fileName).ToArray()));
    }

    public class DicomCEchoResponse : DicomResponse
    {
        public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status) : base(status) { Request = request; }
    }

    public class DicomCStoreResponse : DicomResponse
    {
        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) : base(status) { Request = request; }
    }

    public class DicomServer : IDicomServer
    {
        // Listeners stay referenced for the life of the process, as their callers keep no handle.
        static readonly List<DicomServer> Running = new List<DicomServer>();

        readonly TcpListener _listener;

        DicomServer(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
        }

        /// <summary>Listens on the port; each association gets a new T.</summary>
        public static IDicomServer Create<T>(int port) where T : DicomService, IDicomServiceProvider
        {
            var server = new DicomServer(port);
            lock (Running)
            {
                Running.Add(server);
            }
            _ = server.AcceptAsync<T>();
            return server;
        }

        async Task AcceptAsync<T>() where T : DicomService
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                var service = (T)Activator.CreateInstance(typeof(T), new TcpNetworkStream(client), Encoding.ASCII, null);
                _ = Task.Run(service.RunAsync);
            }
        }

        class TcpNetworkStream : INetworkStream
        {
            readonly TcpClient _client;

            public TcpNetworkStream(TcpClient client) { _client = client; }

            public Stream AsStream() => _client.GetStream();
        }
    }

    public abstract class DicomService
    {
        const string ApplicationContext = "1.2.840.10008.3.1.1.1";
        internal const string ImplementationClassUid = "2.25.294732049712352631086410617515314727406";

        readonly Stream _stream;
        DicomAssociation _association;
        bool _done;

        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Logger log)
        {
            // The fallback encoding and the logger are ignored, unlike fo-dicom, which uses them
            // for character decoding and logging.
            _stream = stream.AsStream();
        }

        protected Task SendAssociationAcceptAsync(DicomAssociation association)
        {
            var items = new MemoryStream();
            WriteItem(items, 0x10, Encoding.ASCII.GetBytes(ApplicationContext));
            foreach (var pc in association.PresentationContexts)
            {
                var ts = pc.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian;
                var item = new MemoryStream();
                // Result: 0 acceptance, 3 abstract syntax not supported, 4 transfer syntaxes not supported.
                item.Write(new byte[] { pc.ID, 0, (byte)(pc.AcceptedTransferSyntax != null ? 0 : pc.Offered ? 4 : 3), 0 });
                WriteItem(item, 0x40, Encoding.ASCII.GetBytes(ts.UID));
                WriteItem(items, 0x21, item.ToArray());
            }
            var userInfo = new MemoryStream();
            var maxLength = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(maxLength, 16384);
            WriteItem(userInfo, 0x51, maxLength);
            WriteItem(userInfo, 0x52, Encoding.ASCII.GetBytes(ImplementationClassUid));
            WriteItem(items, 0x50, userInfo.ToArray());

            var body = new MemoryStream();
            body.Write(new byte[] { 0, 1, 0, 0 });
            body.Write(Encoding.ASCII.GetBytes(association.CalledAE.PadRight(16)));
            body.Write(Encoding.ASCII.GetBytes(association.CallingAE.PadRight(16)));
            body.Write(new byte[32]);
            body.Write(items.ToArray());
            return WritePduAsync(0x02, body.ToArray());
        }

        protected Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            _done = true;
            return WritePduAsync(0x03, new byte[] { 0, (byte)result, (byte)source, (byte)reason });
        }

        protected Task SendAssociationReleaseResponseAsync()
        {
            _done = true;
            return WritePduAsync(0x06, new byte[4]);
        }

        /// <summary>Reads PDUs until the association ends, handing each event to the provider.</summary>
        internal async Task RunAsync()
        {
            var provider = (IDicomServiceProvider)this;
            Exception error = null;
            try
            {
                var command = new MemoryStream();
                var data = new MemoryStream();
                Dictionary<uint, byte[]> pending = null;
                while (!_done)
                {
                    var header = await ReadAsync(6, true);
                    if (header == null)
                    {
                        break;
                    }
                    var body = await ReadAsync((int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2)), false);
                    switch (header[0])
                    {
                        case 0x01:
                            _association = ParseAssociationRequest(body);
                            await provider.OnReceiveAssociationRequestAsync(_association);
                            break;
                        case 0x04:
                            for (int pos = 0; pos < body.Length;)
                            {
                                int length = (int)BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(pos));
                                byte contextId = body[pos + 4], control = body[pos + 5];
                                ((control & 1) != 0 ? command : data).Write(body, pos + 6, length - 2);
                                pos += 4 + length;
                                if ((control & 2) == 0)
                                {
                                    continue;
                                }
                                if ((control & 1) != 0)
                                {
                                    pending = ParseCommand(command.ToArray());
                                    command.SetLength(0);
                                    if (GetUS(pending, 0x0800) == 0x0101)
                                    {
                                        await RespondAsync(contextId, pending, null);
                                    }
                                }
                                else
                                {
                                    await RespondAsync(contextId, pending, data.ToArray());
                                    data.SetLength(0);
                                }
                            }
                            break;
                        case 0x05:
                            await provider.OnReceiveAssociationReleaseRequestAsync();
                            break;
                        case 0x07:
                            provider.OnReceiveAbort((DicomAbortSource)body[2], (DicomAbortReason)body[3]);
                            _done = true;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            _stream.Dispose();
            provider.OnConnectionClosed(error);
        }

        async Task RespondAsync(byte contextId, Dictionary<uint, byte[]> command, byte[] dataset)
        {
            ushort field = GetUS(command, 0x0100), messageId = GetUS(command, 0x0110);
            string sopClass = GetUI(command, 0x0002);
            DicomResponse response;
            if (field == 0x0030)
            {
                response = ((IDicomCEchoProvider)this).OnCEchoRequest(new DicomCEchoRequest(messageId, sopClass));
            }
            else if (field == 0x0001)
            {
                string sopInstance = GetUI(command, 0x1000);
                var syntax = _association.PresentationContexts.First(pc => pc.ID == contextId).AcceptedTransferSyntax;
                var tempFile = Path.GetTempFileName();
                try
                {
                    WritePart10(tempFile, sopClass, sopInstance, syntax.UID, dataset);
                    var request = new DicomCStoreRequest(messageId, sopClass, sopInstance, DicomFile.Open(tempFile));
                    try
                    {
                        response = ((IDicomCStoreProvider)this).OnCStoreRequest(request);
                    }
                    catch (Exception)
                    {
                        response = new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                    }
                }
                finally
                {
                    // The file is deleted as soon as the provider returns. A DicomFile kept from
                    // the request therefore cannot be saved later, because Save copies from this
                    // path. fo-dicom holds the received file in memory.
                    File.Delete(tempFile);
                }
            }
            else
            {
                // Only C-ECHO and C-STORE are served. Any other command, such as C-FIND, throws
                // here, which ends RunAsync and closes the connection. fo-dicom would instead pass
                // the command to the matching provider interface.
                throw new NotSupportedException($"DIMSE command 0x{field:x4} is not served");
            }

            var rsp = new MemoryStream();
            WriteElement(rsp, 0x0002, Uid(sopClass));
            WriteElement(rsp, 0x0100, BitConverter.GetBytes((ushort)(field | 0x8000)));
            WriteElement(rsp, 0x0120, BitConverter.GetBytes(messageId));
            WriteElement(rsp, 0x0800, BitConverter.GetBytes((ushort)0x0101));
            WriteElement(rsp, 0x0900, BitConverter.GetBytes(response.Status.Code));
            if (response.Request is DicomCStoreRequest store)
            {
                WriteElement(rsp, 0x1000, Uid(store.SOPInstanceUID.UID));
            }
            var set = new MemoryStream();
            WriteElement(set, 0x0000, BitConverter.GetBytes((uint)rsp.Length));
            rsp.WriteTo(set);

            var pdv = new byte[6 + set.Length];
            BinaryPrimitives.WriteUInt32BigEndian(pdv, (uint)(set.Length + 2));
            pdv[4] = contextId;
            pdv[5] = 0x03;
            set.ToArray().CopyTo(pdv, 6);
            await WritePduAsync(0x04, pdv);
        }

        static DicomAssociation ParseAssociationRequest(byte[] body)
        {
            var association = new DicomAssociation(Encoding.ASCII.GetString(body, 4, 16).Trim(), Encoding.ASCII.GetString(body, 20, 16).Trim());
            foreach (var (type, value) in Items(body, 68))
            {
                if (type == 0x20)
                {
                    var sub = Items(value, 4).ToList();
                    var abstractSyntax = sub.Where(i => i.Type == 0x30).Select(i => Text(i.Value)).FirstOrDefault();
                    var proposed = sub.Where(i => i.Type == 0x40).Select(i => Text(i.Value)).ToList();
                    association.PresentationContexts.Add(new DicomPresentationContext(value[0], abstractSyntax, proposed));
                }
            }
            return association;
        }

        static IEnumerable<(byte Type, byte[] Value)> Items(byte[] buffer, int pos)
        {
            while (pos + 4 <= buffer.Length)
            {
                int length = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(pos + 2));
                yield return (buffer[pos], buffer.AsSpan(pos + 4, length).ToArray());
                pos += 4 + length;
            }
        }

        /// <summary>A command set is always implicit VR little endian (PS3.7 section 6.3.1).</summary>
        static Dictionary<uint, byte[]> ParseCommand(byte[] buffer)
        {
            var elements = new Dictionary<uint, byte[]>();
            for (int pos = 0; pos + 8 <= buffer.Length;)
            {
                uint element = BitConverter.ToUInt16(buffer, pos + 2);
                int length = (int)BitConverter.ToUInt32(buffer, pos + 4);
                elements[element] = buffer.AsSpan(pos + 8, length).ToArray();
                pos += 8 + length;
            }
            return elements;
        }

        static ushort GetUS(Dictionary<uint, byte[]> command, uint element) => BitConverter.ToUInt16(command[element]);

        static string GetUI(Dictionary<uint, byte[]> command, uint element) => Text(command[element]);

        static string Text(byte[] value) => Encoding.ASCII.GetString(value).TrimEnd('\0', ' ');

        static byte[] Uid(string uid) => Encoding.ASCII.GetBytes(uid.Length % 2 == 0 ? uid : uid + "\0");

        static void WriteElement(Stream stream, ushort element, byte[] value)
        {
            stream.Write(BitConverter.GetBytes((ushort)0));
            stream.Write(BitConverter.GetBytes(element));
            stream.Write(BitConverter.GetBytes((uint)value.Length));
            stream.Write(value);
        }

        static void WriteItem(Stream stream, byte type, byte[] value)
        {
            var header = new byte[4];
            header[0] = type;
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)value.Length);
            stream.Write(header);
            stream.Write(value);
        }

        /// <summary>A Part 10 file (PS3.10 section 7): preamble, "DICM", meta group in explicit VR little endian, then the dataset as received.</summary>
        static void WritePart10(string path, string sopClass, string sopInstance, string transferSyntax, byte[] dataset)
        {
            var meta = new MemoryStream();
            void Meta(ushort element, string vr, byte[] value)
            {
                meta.Write(BitConverter.GetBytes((ushort)2));
                meta.Write(BitConverter.GetBytes(element));
                meta.Write(Encoding.ASCII.GetBytes(vr));
                if (vr == "OB")
                {
                    meta.Write(new byte[2]);
                    meta.Write(BitConverter.GetBytes((uint)value.Length));
                }
                else
                {
                    meta.Write(BitConverter.GetBytes((ushort)value.Length));
                }
                meta.Write(value);
            }
            Meta(0x0001, "OB", new byte[] { 0, 1 });
            Meta(0x0002, "UI", Uid(sopClass));
            Meta(0x0003, "UI", Uid(sopInstance));
            Meta(0x0010, "UI", Uid(transferSyntax));
            Meta(0x0012, "UI", Uid(ImplementationClassUid));
            var metaBody = meta.ToArray();
            meta.SetLength(0);
            Meta(0x0000, "UL", BitConverter.GetBytes((uint)metaBody.Length));

            using var file = File.Create(path);
            file.Write(new byte[128]);
            file.Write(Encoding.ASCII.GetBytes("DICM"));
            meta.WriteTo(file);
            file.Write(metaBody);
            file.Write(dataset);
        }

        async Task<byte[]> ReadAsync(int count, bool endAllowed)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = await _stream.ReadAsync(buffer, read, count - read);
                if (n == 0)
                {
                    if (read == 0 && endAllowed)
                    {
                        return null;
                    }
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }

        async Task WritePduAsync(byte type, byte[] body)
        {
            var header = new byte[6];
            header[0] = type;
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(2), (uint)body.Length);
            await _stream.WriteAsync(header);
            await _stream.WriteAsync(body);
            await _stream.FlushAsync();
        }
    }
}
