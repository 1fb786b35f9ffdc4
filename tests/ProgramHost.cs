/*
 * Provides a fixture for every test class in the "program" collection: it starts the built
 * Program.dll under dotnet in its own temp folder, waits for the web port, and kills the process
 * tree on Dispose. ProgramDir and TestDir each get copies of the two settings files. The process
 * stays in TestDir, and InProgramDir and InProgramDb switch to ProgramDir for a moment, so the
 * program's classes read the program's settings and database. Static helpers make DICOM files with
 * dcmtk, store studies in the PACS, post forms or JSON with a token header, sign in, and poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartReferPACS.Tests
{
    /// <summary>
    /// Runs the built program from the README's settings in a folder of its own, with the PACS and
    /// stubs/services already started by tests/run.sh. The tests' own process works in another
    /// folder holding the same settings, so that what it writes doesn't reach the program's sender.
    /// </summary>
    public class ProgramHost : IDisposable
    {
        public const string Token = "local-api-token";
        public const string Url = "http://127.0.0.1:5000";
        public const string CenterUrl = "http://127.0.0.1:5100";
        /// <summary>
        /// This static field is set before the instance fields, and Workspace needs it to find the
        /// settings files it copies.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Each call makes a separate temp folder.
        /// </summary>
        public readonly string ProgramDir = Workspace();
        public readonly string TestDir = Workspace();
        readonly Process _process;

        public ProgramHost()
        {
            // The directory is set before the program starts, so code run by the tests reads
            // TestDir's settings.
            Directory.SetCurrentDirectory(TestDir);
            // The test output path ends in bin/<configuration>/<framework>/, so the parent folder
            // name is, say, "Release", and the program is taken from the same configuration under
            // src/bin.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            // The program runs in ProgramDir, where it reads its settings and writes its database
            // and sendbox.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = ProgramDir };
            foreach (var arg in new[] { Path.Combine(Root, "src", "bin", configuration, "net10.0", "Program.dll"), "--urls", Url })
            {
                info.ArgumentList.Add(arg);
            }
            _process = Process.Start(info);
            using var http = new HttpClient();
            // There are up to 121 tries, 500 ms apart: the filter catches failures while i < 120,
            // and the failure at i = 120 is thrown to the test run.
            for (int i = 0; ; i++)
            {
                try
                {
                    http.GetAsync(Url + "/api/Search").Result.EnsureSuccessStatusCode();
                    break;
                }
                catch (Exception) when (i < 120)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Kill(true) ends the program and every process it started.
        /// </summary>
        public void Dispose() => _process.Kill(true);

        /// <summary>Works on the program's own database, through its own model.</summary>
        public T InProgramDb<T>(Func<Services.SQLiteDbContext, T> work) => InProgramDir(() =>
        {
            // The context is disposed when work returns, so work must finish its query (Single,
            // Any, SaveChanges) rather than return it.
            using var db = new Services.SQLiteDbContext();
            return work(db);
        });

        /// <summary>Runs the program's own code in the program's folder, where it reads its settings.</summary>
        public T InProgramDir<T>(Func<T> work)
        {
            Directory.SetCurrentDirectory(ProgramDir);
            try
            {
                return work();
            }
            finally
            {
                // TestDir is restored even when work throws; this relies on tests running one at a
                // time.
                Directory.SetCurrentDirectory(TestDir);
            }
        }

        /// <summary>Makes the program's object while one setting in the tests' folder points elsewhere.</summary>
        public T WithSetting<T>(string file, string key, string value, Func<T> make)
        {
            // The edit goes into TestDir's file because objects built by the tests read their
            // settings from there.
            var path = Path.Combine(TestDir, file);
            var saved = File.ReadAllText(path);
            var json = Newtonsoft.Json.Linq.JObject.Parse(saved);
            json[key] = value;
            File.WriteAllText(path, json.ToString());
            try
            {
                return make();
            }
            finally
            {
                // The original text is written back as soon as make returns, so only settings read
                // while make runs, such as in a constructor, see the changed value.
                File.WriteAllText(path, saved);
            }
        }

        /// <summary>What stubs/services printed, LINE notices among it (tests/run.sh sets the file).</summary>
        public static string ServicesLog() => File.ReadAllText(Environment.GetEnvironmentVariable("SERVICES_LOG"));

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder; with no src/Program.csproj above it, dir
            // becomes null at the root and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Program.csproj")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        static string Workspace()
        {
            var dir = Directory.CreateTempSubdirectory("smartrefer").FullName;
            foreach (var file in new[] { "config.cnf", "this_config.cnf" })
            {
                File.Copy(Path.Combine(Root, "src", file), Path.Combine(dir, file));
            }
            return dir;
        }

        /// <summary>
        /// A GUID's 16 bytes are read little-endian, and the added zero byte keeps the BigInteger
        /// non-negative; its decimal form follows the standard "2.25." arc for UUID-derived UIDs.
        /// </summary>
        public static string NewUid() => "2.25." + new BigInteger(Guid.NewGuid().ToByteArray().Append((byte)0).ToArray());

        /// <summary>A small Part 10 file (2x2 pixels) made with dcmtk's dump2dcm.</summary>
        public static string MakeDicom(string dir, string patientId, string studyUid)
        {
            // The SOP instance UID names both the dump and the file, so several files made in one
            // folder never clash.
            var sopUid = NewUid();
            var dump = Path.Combine(dir, sopUid + ".txt");
            // All files of one study share the series UID studyUid + ".1", the study date 20240102
            // and modality CR; the pixel data is 2x2 8-bit monochrome.
            File.WriteAllLines(dump, new[]
            {
                "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]", $"(0008,0018) UI [{sopUid}]", "(0008,0020) DA [20240102]",
                "(0008,0060) CS [CR]", "(0010,0010) PN [Doe^John]", $"(0010,0020) LO [{patientId}]", $"(0020,000d) UI [{studyUid}]",
                $"(0020,000e) UI [{studyUid}.1]", "(0028,0002) US 1", "(0028,0004) CS [MONOCHROME2]", "(0028,0010) US 2",
                "(0028,0011) US 2", "(0028,0100) US 8", "(0028,0101) US 8", "(0028,0102) US 7", "(0028,0103) US 0",
                @"(7fe0,0010) OB 00\40\80\ff",
            });
            var file = Path.Combine(dir, sopUid + ".dcm");
            // dump2dcm must exit 0, and the text dump is removed afterwards.
            Assert.Equal(0, Run("dump2dcm", dump, file).ExitCode);
            File.Delete(dump);
            return file;
        }

        /// <summary>Makes a study of that many instances and stores it in the PACS.</summary>
        public static string StoreStudy(string patientId, int instances = 1)
        {
            var studyUid = NewUid();
            var dir = Directory.CreateTempSubdirectory("study").FullName;
            for (int i = 0; i < instances; i++)
            {
                // Calling and called AE are both "PACS" on port 4242; the made files stay in their
                // temp folder.
                var result = Run("storescu", "-aet", "PACS", "-aec", "PACS", "127.0.0.1", "4242", MakeDicom(dir, patientId, studyUid));
                Assert.True(result.ExitCode == 0, result.Output);
            }
            return studyUid;
        }

        public static (int ExitCode, string Output) Run(string tool, params string[] args)
        {
            var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
            args.ToList().ForEach(info.ArgumentList.Add);
            using var process = Process.Start(info);
            // Standard output is read asynchronously while standard error is read to its end, so a
            // full pipe cannot block the tool; the result gives standard output first, then
            // standard error.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output.Result + error);
        }

        public static string Post(string url, string token, Dictionary<string, string> form) => Post(url, token, new FormUrlEncodedContent(form));

        public static string Post(string url, string token, string json) => Post(url, token, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

        static string Post(string url, string token, HttpContent content)
        {
            using var http = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            request.Headers.Add("token", token);
            // The status code is ignored and only the body is returned, so a refused call shows up
            // as its body, such as "" from Search with a wrong token.
            return http.Send(request).Content.ReadAsStringAsync().Result;
        }

        /// <summary>A browser that keeps its cookies and shows redirects.</summary>
        public static HttpClient Browser() =>
            new HttpClient(new HttpClientHandler { CookieContainer = new System.Net.CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Url) };

        /// <summary>Signs in and answers where the program sends the browser.</summary>
        public static string SignIn(HttpClient browser, string username, string password) => browser.PostAsync("/Account/CheckLogin",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["password"] = password })).Result.Headers.Location?.ToString();

        /// <summary>Waits up to a minute for the condition.</summary>
        public static void Eventually(Func<bool> condition, string what)
        {
            // The condition is checked up to 121 times: a false at i = 120, after 120 sleeps of
            // 500 ms (about 60 s), fails the assert.
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 120, "timed out waiting for " + what);
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Binds ProgramHost to the "program" collection: one instance is built before its first test
    /// and disposed after its last.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramHost>
    {
    }
}
