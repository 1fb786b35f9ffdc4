/*
 * Polls the DICOM_SENDBOX folder every five seconds from a timer started in StartAsync. Each
 * subfolder is matched by name to an unsent refer job with the same StudyInstanceUID. Once the
 * folder holds the job's expected number of files, it is uploaded through
 * WebServices.SendDicomToServer, the job is marked sent, and a notification goes out when a token
 * is configured. The working flag stops rounds from overlapping, because timer callbacks can run
 * on several thread pool threads at once.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using SmartReferPACS.Models;
using System.Linq.Expressions;

namespace SmartReferPACS.Services
{
    public class TimedHostedService : IHostedService, IDisposable
    {
        /// <summary>
        /// Counts only rounds that actually ran; skipped overlapping ticks add nothing.
        /// </summary>
        private int executionCount = 0;
        /// <summary>
        /// Holds 1 while a round runs and 0 otherwise; it is only changed through Interlocked, so
        /// two timer threads can't both claim it.
        /// </summary>
        private int working = 0;
        private readonly ILogger<TimedHostedService> _logger;
        private Timer _timer;
        private MyConfig config;
        private WebServices myWebService;
        private LineNotify lineNotify = new LineNotify();
        public TimedHostedService(ILogger<TimedHostedService> logger)
        {
            _logger = logger;
            config = new MyConfig();
            myWebService = new WebServices();
        }

        public Task StartAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Timed Hosted Service running.");

            // TimeSpan.Zero runs the first round at once; later ticks fire every 5 s whether or
            // not the previous round has finished.
            _timer = new Timer(DoWork, null, TimeSpan.Zero,
                TimeSpan.FromSeconds(5));

            return Task.CompletedTask;
        }

        private void DoWork(object state)
        {
            // A round that starts while the last one still works leaves the send box to it.
            if (Interlocked.Exchange(ref working, 1) == 1)
            {
                return;
            }
            var count = Interlocked.Increment(ref executionCount);

            // The relative path is looked up in the current directory, and each subfolder's name
            // is a StudyInstanceUID.
            var dirs = Directory.GetDirectories("DICOM_SENDBOX");
            foreach (var dir in dirs)
            {
                // The last path segment is the folder's own name; for example, DICOM_SENDBOX/1.2.3
                // gives 1.2.3.
                var arrayDir = dir.Split(Path.DirectorySeparatorChar);

                using (var db = new SQLiteDbContext())
                {
                    var data = (from j in db.ReferJob
                                where j.StudyInstanceUID == arrayDir[arrayDir.Length - 1] && j.Send == false
                                select j).ToList();
                    // A study that came in without a pending job waits for one.
                    if (data.Count == 0)
                    {
                        continue;
                    }
                    // When several unsent jobs share one UID, only the first is handled in this
                    // round.
                    var item = data[0];
                    _logger.LogInformation("Monitor Loop Is Runing." + data[0].SmartReferNo);
                    // The status is saved before the file count check, so the job shows it even
                    // while its files are still arriving.
                    data[0].StatusMessage = "กำลังส่ง...";
                    db.SaveChanges();
                    var files = Directory.GetFiles(dir);
                    // Waits for the whole study: with a count of 20, a folder of 19 files is left
                    // for a later round. A null count converts to 0, so any folder passes.
                    if (files.Length >= Convert.ToInt32(item.NubmerOfStudySeriesInstance))
                    {

                        // A failed upload keeps the study and its job for the next round.
                        if (!myWebService.SendDicomToServer(data[0]))
                        {
                            continue;
                        }
                        _logger.LogInformation("SendDicom Success.");
                        data[0].StatusMessage = "ส่งเรียบร้อย";
                        data[0].Send = true;
                        string msg = "ระบบ Smart Refer ได้ส่งภาพ Xray\n" + "ชื่อ " + data[0].Fullname + "\n" + "Cid = " + data[0].Cid + "\nReferNo=" + data[0].SmartReferNo + "\n" + "จาก = " + data[0].PcuForm + "\nถึง = " + data[0].PcuTo + "\nผู้ส่ง = " + data[0].UserName;
                        // An empty token skips the notification, but the job is still saved as
                        // sent.
                        if (config.StoreScp.LineNotifyToken != "")
                        {
                            lineNotify.SendMessage(config.StoreScp.LineNotifyToken, msg);
                        }

                        // Saves Send and StatusMessage after the upload has deleted the folder, so
                        // later rounds find neither the folder nor a pending job.
                        db.SaveChanges();
                    }

                }

            }
            _logger.LogInformation(
                "Timed Hosted Service is working. Count: {Count}", count);
            // Releases the flag so the next tick can start a round.
            Interlocked.Exchange(ref working, 0);


        }

        public Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Timed Hosted Service is stopping.");

            // An infinite due time stops further ticks; a round that is already running still
            // finishes.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
