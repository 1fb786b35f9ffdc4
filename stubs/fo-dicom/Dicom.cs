// Stand-in for fo-dicom 4 (namespace Dicom): only the members that src/ calls. Files are read
// through dcmtk's dcmdump and written through dcmodify and dump2dcm.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Dicom
{
    public sealed record DicomTag(ushort Group, ushort Element)
    {
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018);
        public static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020);
        public static readonly DicomTag StudyTime = new DicomTag(0x0008, 0x0030);
        public static readonly DicomTag AccessionNumber = new DicomTag(0x0008, 0x0050);
        public static readonly DicomTag ModalitiesInStudy = new DicomTag(0x0008, 0x0061);
        public static readonly DicomTag StudyDescription = new DicomTag(0x0008, 0x1030);
        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010);
        public static readonly DicomTag PatientID = new DicomTag(0x0010, 0x0020);
        public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030);
        public static readonly DicomTag PatientSex = new DicomTag(0x0010, 0x0040);
        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D);
        public static readonly DicomTag StudyID = new DicomTag(0x0020, 0x0010);
        public static readonly DicomTag NumberOfStudyRelatedSeries = new DicomTag(0x0020, 0x1206);
        public static readonly DicomTag NumberOfStudyRelatedInstances = new DicomTag(0x0020, 0x1208);

        public override string ToString() => $"({Group:x4},{Element:x4})";
    }

    /// <summary>
    /// fo-dicom also has Image, StructuredReport and further categories, but here every storage SOP
    /// class reports Other.
    /// </summary>
    public enum DicomStorageCategory { None, Other }

    public class DicomUID
    {
        public static readonly DicomUID Verification = new DicomUID("1.2.840.10008.1.1");

        public DicomUID(string uid) { UID = uid; }

        public string UID { get; }

        /// <summary>Storage SOP classes are those of the Storage Service Class (PS3.4 Annex B).</summary>
        public DicomStorageCategory StorageCategory =>
            UID.StartsWith("1.2.840.10008.5.1.4.1.1.") ? DicomStorageCategory.Other : DicomStorageCategory.None;

        public static bool operator ==(DicomUID a, DicomUID b) => a?.UID == b?.UID;
        public static bool operator !=(DicomUID a, DicomUID b) => !(a == b);
        public override bool Equals(object obj) => obj is DicomUID u && u.UID == UID;
        public override int GetHashCode() => UID.GetHashCode();
        public override string ToString() => UID;
    }

    public class DicomTransferSyntax
    {
        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2");
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1");
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = new DicomTransferSyntax("1.2.840.10008.1.2.2");
        public static readonly DicomTransferSyntax JPEGProcess1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.50");
        public static readonly DicomTransferSyntax JPEGProcess2_4 = new DicomTransferSyntax("1.2.840.10008.1.2.4.51");
        public static readonly DicomTransferSyntax JPEGProcess14 = new DicomTransferSyntax("1.2.840.10008.1.2.4.57");
        public static readonly DicomTransferSyntax JPEGProcess14SV1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.70");
        public static readonly DicomTransferSyntax JPEGLSLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.80");
        public static readonly DicomTransferSyntax JPEGLSNearLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.81");
        public static readonly DicomTransferSyntax JPEG2000Lossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.90");
        public static readonly DicomTransferSyntax JPEG2000Lossy = new DicomTransferSyntax("1.2.840.10008.1.2.4.91");
        public static readonly DicomTransferSyntax RLELossless = new DicomTransferSyntax("1.2.840.10008.1.2.5");

        internal DicomTransferSyntax(string uid) { UID = uid; }

        internal string UID { get; }
    }

    public class DicomDataset
    {
        internal readonly Dictionary<DicomTag, (string Vr, string Value)> Items = new Dictionary<DicomTag, (string, string)>();
        internal readonly HashSet<DicomTag> Changed = new HashSet<DicomTag>();

        /// <summary>Throws when the tag is absent; an empty element gives "".</summary>
        public string GetString(DicomTag tag) =>
            Items.TryGetValue(tag, out var item) ? item.Value : throw new KeyNotFoundException($"Tag {tag} not found in dataset");

        /// <summary>
        /// A missing tag throws KeyNotFoundException here, where fo-dicom throws
        /// DicomDataException. Only the text before the first backslash is converted, with
        /// Convert.ChangeType.
        /// </summary>
        public T GetSingleValue<T>(DicomTag tag) => (T)Convert.ChangeType(GetString(tag).Split('\\')[0], typeof(T));

        /// <summary>
        /// A tag that is not yet present always gets VR LO, where fo-dicom looks the VR up in its
        /// tag dictionary. The tag is also recorded in Changed so that Save writes it back.
        /// </summary>
        public DicomDataset AddOrUpdate(DicomTag tag, string value)
        {
            Items[tag] = (Items.TryGetValue(tag, out var old) ? old.Vr : "LO", value);
            Changed.Add(tag);
            return this;
        }

        static readonly Regex DumpLine = new Regex(@"^\(([0-9a-f]{4}),([0-9a-f]{4})\) (\w\w) (?:\[(.*)\]|\(no value available\)|(\S+))\s+#");

        /// <summary>Reads the top-level elements of a dataset from dcmdump's listing.</summary>
        internal static DicomDataset FromDump(string dump)
        {
            var dataset = new DicomDataset();
            var lines = dump.Split('\n').SkipWhile(l => !l.StartsWith("# Dicom-Data-Set"));
            foreach (var line in lines)
            {
                var m = DumpLine.Match(line);
                // Sequences and every element nested in them are skipped, unlike fo-dicom, which
                // keeps them. Nested lines are indented by dcmdump, so the pattern, anchored at
                // the line start, never matches them.
                if (m.Success && m.Groups[3].Value != "SQ")
                {
                    var tag = new DicomTag(Convert.ToUInt16(m.Groups[1].Value, 16), Convert.ToUInt16(m.Groups[2].Value, 16));
                    dataset.Items[tag] = (m.Groups[3].Value, m.Groups[4].Success ? m.Groups[4].Value : m.Groups[5].Value);
                }
            }
            return dataset;
        }
    }

    public class DicomFile
    {
        readonly string _source;

        public DicomFile(DicomDataset dataset) { Dataset = dataset; }

        DicomFile(DicomDataset dataset, string source) : this(dataset) { _source = source; }

        public DicomDataset Dataset { get; }

        public static DicomFile Open(string fileName)
        {
            var dump = Dcmtk.Run("dcmdump", "-q", "-M", "+L", "-Un", fileName);
            if (dump.ExitCode != 0)
            {
                throw new IOException($"Not a DICOM file: {fileName}: {dump.Output}");
            }
            return new DicomFile(DicomDataset.FromDump(dump.Output), Path.GetFullPath(fileName));
        }

        /// <summary>
        /// A file that was opened is copied with its changed elements written into it; a dataset
        /// of its own is written from its elements.
        /// </summary>
        public void Save(string fileName)
        {
            if (_source != null)
            {
                File.Copy(_source, fileName, true);
                foreach (var tag in Dataset.Changed)
                {
                    Dcmtk.Check(Dcmtk.Run("dcmodify", "-q", "-nb", "-i", $"{tag}={Dataset.GetString(tag)}", fileName));
                }
            }
            else
            {
                var dumpFile = Path.GetTempFileName();
                File.WriteAllLines(dumpFile, Dataset.Items.Select(i => $"{i.Key} {i.Value.Vr} [{i.Value.Value}]"));
                Dcmtk.Check(Dcmtk.Run("dump2dcm", "-q", dumpFile, fileName));
                File.Delete(dumpFile);
            }
        }

        public Task SaveAsync(string fileName) => Task.Run(() => Save(fileName));
    }

    /// <summary>Runs a dcmtk command line tool and collects what it prints.</summary>
    internal static class Dcmtk
    {
        internal static (int ExitCode, string Output) Run(string tool, params string[] args)
        {
            var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using var process = Process.Start(info);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        internal static void Check((int ExitCode, string Output) result)
        {
            if (result.ExitCode != 0)
            {
                throw new IOException(result.Output);
            }
        }
    }
}

namespace Dicom.Log
{
    public class Logger
    {
    }
}
