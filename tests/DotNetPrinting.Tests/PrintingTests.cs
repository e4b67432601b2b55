/*
 * Integration tests that call DotNetPrinting's Printing against a live CUPS queue, PenseePrinter.
 * They check the results through the shared DotNetPrinting.log, the cups-pdf output folder and the
 * lp, lpstat, cancel, cupsdisable and cupsenable commands. The static constructor repeats the
 * program's setup once per run, so all tests share one working directory, image folder and log.
 * Helpers create black PNGs with page-style names and queue plain jobs under chosen titles.
 * Another helper stops the queue for the span of a using block; disposing it cancels all jobs on
 * the queue and enables it again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Some tests stop the PenseePrinter queue: none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DotNetPrinting.Tests
{
    public class PrintingTests
    {
        const string Printer = "PenseePrinter";
        const string Client = "127.0.0.1";
        static readonly string imageFolder;

        static PrintingTests()
        {
            // As the web API does: log4net and the image folder sit in the working directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Printing.initDLL("");
            imageFolder = Path.GetFullPath(@"C:\NetPrinting\images\");
            Directory.CreateDirectory(imageFolder);
        }

        [Fact]
        public void InitDllSendsEveryLevelToTheLogFile()
        {
            // Calling initDLL again after the static constructor must still return success, so
            // repeated initialisation is expected to work.
            Assert.Equal("success", Printing.initDLL(""));
            // The log keeps growing across tests and runs, so a fresh tag ties each match to the
            // lines written here.
            string tag = Guid.NewGuid().ToString("N");
            Printing.getDebugLog("debug " + tag);
            Printing.getInfoLog("info " + tag);
            Printing.getWarnLog("warn " + tag);
            Printing.getErrorLog("error " + tag);
            Printing.getFatalLog("fatal " + tag);
            string log = ReadLog();
            foreach (string level in new[] { "DEBUG", "INFO", "WARN", "ERROR", "FATAL" })
                Assert.Matches(level + @"\s.* - " + level.ToLower() + " " + tag, log);
        }

        [Fact]
        public void FirstPageIsPrintedAtOnceAndReturnsItsJobIdentifier()
        {
            string[] pdfs = Pdfs();
            string name = StoreImage(Client, 1, 300, 200);
            string result = Printing.external_printAttachment(Printer, Client, name, 1, true, true, Base64(name));
            // A first page (last flag true) answers with its job number rather than success.
            Assert.Matches(@"^JobIdentifier=\d+$", result);
            // The job must also really print: cups-pdf has to produce a new PDF.
            WaitForNewPdf(pdfs);
        }

        [Fact]
        public void LaterPageIsPrintedOnAThread()
        {
            string[] pdfs = Pdfs();
            string name = StoreImage(Client, 2, 200, 300);
            // A later page (last flag false) answers success at once and prints on a thread, so
            // the PDF is awaited.
            Assert.Equal("success", Printing.external_printAttachment(Printer, Client, name, 1, false, false, Base64(name)));
            WaitForNewPdf(pdfs);
            // First pages asked for while later pages' threads start each print their own image.
            string[] firstPages = Enumerable.Range(10, 6).Select(page => StoreImage(Client, page, 10, 10)).ToArray();
            Parallel.ForEach(firstPages, first =>
            {
                // Each iteration starts a later-page thread for the earlier image, then a
                // first-page call for its own image, so threads and first pages overlap.
                Printing.external_printAttachment(Printer, Client, name, 1, false, false, "x");
                Printing.external_printAttachment(Printer, Client, first, 1, false, true, "x");
            });
            string log = ReadLog();
            // For each first page, the bracketed number on the INFO line naming the image must
            // equal the one on the Current Info line naming it, so those two lines come from the
            // same source.
            foreach (string first in firstPages)
                Assert.Equal(Regex.Match(log, @"\[(\d+)\] INFO .* imageName: " + Regex.Escape(first) + " ").Groups[1].Value,
                    Regex.Match(log, @"\[(\d+)\] INFO .*Current Info imageName: .*" + Regex.Escape(first)).Groups[1].Value);
        }

        [Fact]
        public void PageOutsideTheImageFolderOrMissingIsRefused()
        {
            // The file exists, but the ../ prefix points outside the image folder, so the refusal
            // is about location, not existence.
            string outside = "../" + StoreImage(Client, 3, 10, 10);
            // printAttachment is called directly because it lets the exception through, and its
            // FATAL log line is checked next.
            Assert.Throws<UnauthorizedAccessException>(() => Printing.printAttachment(Printer, Client, outside, 1, true, true, "x"));
            Assert.Matches(@"FATAL\s.*outside of image folder : " + Regex.Escape(outside), ReadLog());
            // Has the page-name pattern, but no such image is ever stored.
            string missing = "Pensee_" + Client + "_1_9_1_404.png";
            Assert.Throws<FileNotFoundException>(() => Printing.printAttachment(Printer, Client, missing, 1, true, true, "x"));
            Assert.Matches(@"FATAL\s.*doesn't exist at location : .*" + Regex.Escape(missing), ReadLog());
        }

        [Fact]
        public void GetJobIdFindsTheJobNamedExactlyLikeTheImage()
        {
            // With the queue stopped, queued jobs stay pending and can be found.
            using (StoppedQueue())
            {
                string name = "Pensee_" + Client + "_1_100_1_1.png";
                int id = Queue(name);
                Assert.Equal(id, Printing.getJobId(new PrintImage { printerName = Printer, imageName = name }));
                // This name is a prefix of the queued title, and 0 means no job, so only an exact
                // title match counts.
                Assert.Equal(0, Printing.getJobId(new PrintImage { printerName = Printer, imageName = "Pensee_" + Client }));
            }
        }

        [Fact]
        public void JobStatusIsTheQueuedJobsWordOrCompleted()
        {
            using (StoppedQueue())
            {
                int id = Queue("Pensee_" + Client + "_1_100_1_1.png");
                // A pending CUPS job on a stopped queue reports the word Spooling.
                Assert.Equal("Spooling", Printing.external_getJobStatus(Printer, id));
                // Job 0 and an id that is not queued both give Completed: a job absent from the
                // active list counts as done.
                Assert.Equal("Completed", Printing.external_getJobStatus(Printer, 0));
                Assert.Equal("Completed", Printing.external_getJobStatus(Printer, id + 1000));
                // An unknown printer gives the word Exception instead of throwing.
                Assert.Equal("Exception", Printing.external_getJobStatus("NoSuchPrinter", id));
            }
        }

        [Fact]
        public void CancelTakesEveryQueuedJobOfTheClient()
        {
            using (StoppedQueue())
            {
                // A job of another client is queued first and must survive both cancel calls.
                int other = Queue("Pensee_127.0.0.2_1_100_1_1.png");
                // With only the other client's job queued, the answer is fail, so that job is not
                // counted.
                Assert.Equal("fail", Printing.external_cancelPrintJob(Printer, Client, Client));
                int first = Queue("Pensee_" + Client + "_1_100_1_1.png");
                int last = Queue("Pensee_" + Client + "_1_100_1_2.png");
                Assert.Equal("success", Printing.external_cancelPrintJob(Printer, Client, Client));
                // Both of the client's jobs are gone and the other one remains, so cancelling is
                // filtered by the client in the job title.
                int[] queued = QueuedJobIds();
                Assert.DoesNotContain(last, queued);
                Assert.DoesNotContain(first, queued);
                Assert.Contains(other, queued);
            }
        }

        [Fact]
        public void VerifyPrinterStatusTellsAReadyPrinterFromAStoppedOrUnknownOne()
        {
            // The queue must be enabled and ready before this test starts, as each stopped-queue
            // test leaves it on disposal.
            Assert.Equal("success", Printing.external_verifyPrinterStatus(Printer, Client));
            using (StoppedQueue())
                Assert.Equal("fail", Printing.external_verifyPrinterStatus(Printer, Client));
            Assert.Equal("Exception", Printing.external_verifyPrinterStatus("NoSuchPrinter", Client));
        }

        [Fact]
        public void DeleteOlderImagesTakesOnlyThatClientsImagesOlderThanTwoHours()
        {
            string old = Path.Combine(imageFolder, StoreImage("127.0.0.3", 1, 10, 10));
            string recent = Path.Combine(imageFolder, StoreImage("127.0.0.3", 2, 10, 10));
            string othersOld = Path.Combine(imageFolder, StoreImage("127.0.0.4", 1, 10, 10));
            Run("touch", "-d", "3 hours ago", old, othersOld);
            Printing.deleteOlderImages("127.0.0.3");
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(othersOld));
        }

        [Theory]
        [InlineData(200, 100, 100, 200, 0, 75, 100, 50)]   // wide image: full width, centred vertically
        [InlineData(100, 400, 200, 100, 87, 0, 25, 100)]   // tall image: full height, centred horizontally
        public void PrintPageFitsTheImageToThePrintableArea(int imageWidth, int imageHeight, int areaWidth, int areaHeight, int x, int y, int width, int height)
        {
            string name = StoreImage(Client, 4, imageWidth, imageHeight);
            var docData = new NetPrintingDocumentSettings { mPDoc = new PrintDocument() };
            // The image path is handed to pdoc_PrintPage through PrinterSettings.PrintFileName.
            docData.mPDoc.PrinterSettings.PrintFileName = Path.Combine(imageFolder, name);
            docData.mPgSet = new PageSettings(new PrinterSettings { PrinterName = Printer });
            // Mono keeps the printable area in a private field and leaves the property empty.
            typeof(PageSettings).GetField("printableArea", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(docData.mPgSet, new RectangleF(0, 0, areaWidth, areaHeight));
            using (var page = new Bitmap(areaWidth, areaHeight))
            {
                using (Graphics graphics = Graphics.FromImage(page))
                {
                    graphics.Clear(Color.White);
                    // Empty bounds and margins leave only the page settings' printable area to
                    // size the image.
                    var args = new PrintPageEventArgs(graphics, Rectangle.Empty, Rectangle.Empty, docData.mPgSet);
                    // pdoc_PrintPage is private and static, so it is found by name and invoked
                    // with no target.
                    typeof(Printing).GetMethod("pdoc_PrintPage", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { docData, args });
                }
                // Pixels one and two in from the expected corners, so that rounding at the edges
                // cannot fail the check.
                Assert.Equal(Color.Black.ToArgb(), page.GetPixel(x + 1, y + 1).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), page.GetPixel(x + width - 2, y + height - 2).ToArgb());
                // Both page corners lie outside the expected rectangle in each row, so they must
                // stay white.
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(areaWidth - 1, areaHeight - 1).ToArgb());
            }
        }

        // A black PNG stored in the image folder under a page name of that client; returns the name.
        static string StoreImage(string client, int page, int width, int height)
        {
            string name = "Pensee_" + client + "_1_" + DateTime.Now.Ticks % 100000000 + "_1_" + page + ".png";
            using (var image = new Bitmap(width, height))
            {
                using (Graphics graphics = Graphics.FromImage(image))
                    graphics.Clear(Color.Black);
                image.Save(Path.Combine(imageFolder, name));
            }
            return name;
        }

        static string Base64(string name)
        {
            return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(imageFolder, name)));
        }

        static string ReadLog()
        {
            // FileShare.ReadWrite lets the log be read while the logger still holds it open for
            // writing.
            using (var stream = new FileStream("DotNetPrinting.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        static string Run(string file, params string[] args)
        {
            // Each argument is quoted, so one with spaces, such as 3 hours ago, reaches the
            // command whole.
            var start = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard output is drained before waiting, so a full pipe cannot block the child
                // process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Any failing command fails the test, with its error output as the message.
                Assert.True(process.ExitCode == 0, file + ": " + process.StandardError.ReadToEnd());
                return output;
            }
        }

        static int[] QueuedJobIds()
        {
            // lpstat -o lists each job as PenseePrinter-<id>, so the ids are taken from those
            // matches.
            return Regex.Matches(Run("lpstat", "-o", Printer), Printer + @"-(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        // cups-pdf writes each page that PenseePrinter prints into the folder PDF of the user's home.
        static string[] Pdfs()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pdf") : new string[0];
        }

        static void WaitForNewPdf(string[] before)
        {
            // At most 300 waits of 100 ms, about 30 seconds, ending early once the PDF count
            // changes.
            for (int i = 0; i < 300 && Pdfs().Length == before.Length; i++)
                Thread.Sleep(100);
            // A file must exist that was not there before, not just a change in the count.
            Assert.NotEmpty(Pdfs().Except(before));
        }

        // Queues a one-line job under that name, as another client of the printer would.
        static int Queue(string name)
        {
            string page = Path.Combine(imageFolder, "page.txt");
            // The job's content is its own name; only the -t title matters to the code under test.
            File.WriteAllText(page, name);
            // The id comes from lp's answer, which names the job as PenseePrinter-<id>.
            return int.Parse(Regex.Match(Run("lp", "-d", Printer, "-t", name, page), Printer + @"-(\d+)").Groups[1].Value);
        }

        // Stops the queue until disposed; then its jobs are cancelled and it is enabled again.
        static IDisposable StoppedQueue()
        {
            // cupsdisable stops printing while the queue still takes jobs, so jobs queued
            // meanwhile stay pending.
            Run("cupsdisable", Printer);
            return new Restart();
        }

        class Restart : IDisposable
        {
            public void Dispose()
            {
                // Jobs are cancelled before enabling, so nothing queued by a test prints
                // afterwards.
                Run("cancel", "-a", Printer);
                Run("cupsenable", Printer);
            }
        }
    }
}
