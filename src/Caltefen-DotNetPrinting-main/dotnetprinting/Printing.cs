/*
 * Exposes static entry points that print one image file from a fixed image folder on a named
 * Windows printer, report job and printer state, cancel queued jobs and remove old images, and it
 * logs every step through a log4net assembly loaded by reflection. initDLL must run first because
 * every log call uses the reflected types it stores. printAttachment builds a PrintDocument per
 * request and passes it to print through a shared queue guarded by a one-slot semaphore. print
 * then sends it to the spooler, where pdoc_PrintPage scales the image into the printable area.
 * Jobs are later found by name, either exactly (getJobId) or by a "Pensee_" plus address prefix
 * (cancel paths).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Drawing.Printing;
using System.Printing;

namespace DotNetPrinting
{
    /// <summary>
    /// Holds a single image string; nothing in this file reads or writes it.
    /// </summary>
    public class ImageAsString
    {
        public string image { get; set; }
    }

    /// <summary>
    /// Carries the parameters of one print request from printAttachment to print, including onto
    /// the worker thread started for pages that are not the first.
    /// </summary>
    public class PrintImage
    {
        public string printerName { get; set; }
        public string ipAddress { get; set; }
        public string imageName { get; set; }
        public short numberOfCopies { get; set; }
        public bool color { get; set; }
        public bool isFirstPage { get; set; }

        public string image { get; set; }
    }

    /// <summary>
    /// Pairs the PrintDocument with the PageSettings bound to the same printer; pdoc_PrintPage
    /// reads the paper and printable area from mPgSet and the image path from mPDoc.
    /// </summary>
    public class NetPrintingDocumentSettings {
        public PrintDocument mPDoc;
        public PageSettings mPgSet;
        private int jobState;
        private int jobNumber;
    }
    static class NetPrintingQueueManager {
        /// <summary>
        /// Shared by every request; because printAttachment takes the semaphore before enqueueing
        /// and print releases it only after dequeueing, it holds at most one item at a time.
        /// </summary>
        public static Queue<NetPrintingDocumentSettings> DocumentSettingsQueue = new Queue<NetPrintingDocumentSettings>();

        public static int getCount() {
            return DocumentSettingsQueue.Count;
        }
        /// <summary>
        /// Throws InvalidOperationException on an empty queue, so it must only follow a matching
        /// setDocumentSettings.
        /// </summary>
        public static NetPrintingDocumentSettings getDocumentSettings() {
            return DocumentSettingsQueue.Dequeue();
        }
        public static void setDocumentSettings(NetPrintingDocumentSettings item) {
            DocumentSettingsQueue.Enqueue(item);
        }
    }

    public class Printing
    {
        /// <summary>
        /// Filled by initDLL; all five log methods call through these reflected types, so any log
        /// call made before initDLL throws a NullReferenceException.
        /// </summary>
        public static Assembly asm_log = null;
        public static Type[] types_log = null;
        public static Type Type_log4net_LogManager = null;
        public static Type Type_log4net_ILog = null;
        public static Type Type_log4net_Config_XmlConfigurator = null;

        /// <summary>
        /// Binary semaphore taken in printAttachment and released in print, which can run on a
        /// different thread; a Semaphore is not owned by a thread, so the release is allowed from
        /// there.
        /// </summary>
        static Semaphore mtx = new Semaphore(1, 1);

        /// <summary>
        /// givenPath must end with a separator because file names are appended directly, e.g.
        /// "C:/NetPrinting/" becomes "C:\NetPrinting\log4net.dll" and
        /// "C:\NetPrinting\log4net_config.xml". Returns "success" whenever no exception escapes.
        /// </summary>
        public static string initDLL(string givenPath)
        {
            string newPath = givenPath.Replace('/', '\\');
            string logPath = newPath + "log4net.dll";
            string configPath = newPath + "log4net_config.xml";


            // Loads the logging library from the given folder at run time; GetType returns null
            // for a name not found, and later calls on that null type would then throw.
            asm_log = Assembly.LoadFrom(logPath);
            types_log = asm_log.GetTypes();
            Type_log4net_LogManager = asm_log.GetType("log4net.LogManager");
            Type_log4net_ILog = asm_log.GetType("log4net.ILog");
            Type_log4net_Config_XmlConfigurator = asm_log.GetType("log4net.Config.XmlConfigurator");

            // Configures log4net from the XML file next to the DLL before any message is logged.
            SetLogger(configPath);

            return "success";
        }

        /// <summary>
        /// Calls log4net.Config.XmlConfigurator.Configure(FileInfo) by reflection, so the logging
        /// setup comes from the file at path.
        /// </summary>
        public static void SetLogger(string path)
        {
            MethodInfo _method2 = Type_log4net_Config_XmlConfigurator.GetMethod("Configure", new Type[] { typeof(FileInfo) });

            FileInfo xfi = new FileInfo(path);
            object[] comObjectXfi = { xfi };

            // Configure is static, so the first Invoke argument is ignored as the target; only the
            // FileInfo array matters.
            _method2.Invoke(_method2, comObjectXfi);
        }

        /// <summary>
        /// Looks up LogManager.GetLogger(Type) and ILog.Debug(object) by reflection on each call
        /// and writes message at Debug level; the other four log methods repeat this with a
        /// different ILog method name.
        /// </summary>
        public static void getDebugLog(string message)
        {
            // Logging
            MethodInfo _method = Type_log4net_LogManager.GetMethod("GetLogger", new Type[] { typeof(Type) });

            // GetCurrentMethod().DeclaringType is always the Printing class here, so every message
            // from every level goes to the one logger named after Printing.
            object[] comObject_GetLogger_Options = { MethodBase.GetCurrentMethod().DeclaringType };

            object logger = _method.Invoke(_method, comObject_GetLogger_Options);

            // The ILog interface method is invoked on the logger object returned above, so the
            // call resolves to that logger's implementation.
            MethodInfo logMethod = Type_log4net_ILog.GetMethod("Debug", new Type[] { typeof(object) });

            object[] comObject_log_Options = { message };
            logMethod.Invoke(logger, comObject_log_Options);
        }

        /// <summary>
        /// Same reflected lookup as getDebugLog but calls ILog.Info; nearly all progress messages
        /// in this file go through here.
        /// </summary>
        public static void getInfoLog(string message)
        {
            MethodInfo _method = Type_log4net_LogManager.GetMethod("GetLogger", new Type[] { typeof(Type) });

            object[] comObject_GetLogger_Options = { MethodBase.GetCurrentMethod().DeclaringType };

            object logger = _method.Invoke(_method, comObject_GetLogger_Options);

            MethodInfo logMethod = Type_log4net_ILog.GetMethod("Info", new Type[] { typeof(object) });

            object[] comObject_log_Options = { message };
            logMethod.Invoke(logger, comObject_log_Options);
        }

        /// <summary>
        /// Same reflected lookup as getDebugLog but calls ILog.Warn.
        /// </summary>
        public static void getWarnLog(string message)
        {
            MethodInfo _method = Type_log4net_LogManager.GetMethod("GetLogger", new Type[] { typeof(Type) });

            object[] comObject_GetLogger_Options = { MethodBase.GetCurrentMethod().DeclaringType };

            object logger = _method.Invoke(_method, comObject_GetLogger_Options);

            MethodInfo logMethod = Type_log4net_ILog.GetMethod("Warn", new Type[] { typeof(object) });

            object[] comObject_log_Options = { message };
            logMethod.Invoke(logger, comObject_log_Options);
        }

        /// <summary>
        /// Same reflected lookup but calls ILog.Error; the catch blocks of the printing and queue
        /// methods report through this.
        /// </summary>
        public static void getErrorLog(string message)
        {
            MethodInfo _method = Type_log4net_LogManager.GetMethod("GetLogger", new Type[] { typeof(Type) });

            object[] comObject_GetLogger_Options = { MethodBase.GetCurrentMethod().DeclaringType };

            object logger = _method.Invoke(_method, comObject_GetLogger_Options);

            MethodInfo logMethod = Type_log4net_ILog.GetMethod("Error", new Type[] { typeof(object) });

            object[] comObject_log_Options = { message };
            logMethod.Invoke(logger, comObject_log_Options);
        }

        /// <summary>
        /// Same reflected lookup but calls ILog.Fatal; used when printAttachment rejects a request
        /// before printing.
        /// </summary>
        public static void getFatalLog(string message)
        {
            MethodInfo _method = Type_log4net_LogManager.GetMethod("GetLogger", new Type[] { typeof(Type) });

            object[] comObject_GetLogger_Options = { MethodBase.GetCurrentMethod().DeclaringType };

            object logger = _method.Invoke(_method, comObject_GetLogger_Options);

            MethodInfo logMethod = Type_log4net_ILog.GetMethod("Fatal", new Type[] { typeof(object) });

            object[] comObject_log_Options = { message };
            logMethod.Invoke(logger, comObject_log_Options);
        }

        /// <summary>
        /// Forwards unchanged to printAttachment and returns its status string.
        /// </summary>
        public static string external_printAttachment(string printerName, string ipAddress, string imageName, short numberOfCopies, bool color, bool isFirstPage, string image)
        {
            return printAttachment(printerName, ipAddress, imageName, numberOfCopies, color, isFirstPage, image);
        }

        /// <summary>
        /// Validates the image path, builds a PrintDocument for the named printer, queues it under
        /// the semaphore, then prints synchronously for a first page (returning
        /// "JobIdentifier=&lt;id&gt;" or an error status) or on a new thread otherwise (returning
        /// "success" at once). image must be non-null because its Length is logged; its content is
        /// not used.
        /// </summary>
        public static string printAttachment(string printerName, string ipAddress, string imageName, short numberOfCopies, bool color, bool isFirstPage, string image)
        {
            PrintImage printImage = new PrintImage();
            printImage.printerName = printerName;
            printImage.ipAddress = ipAddress;
            printImage.imageName = imageName;
            printImage.numberOfCopies = numberOfCopies;
            printImage.color = color;
            printImage.isFirstPage = isFirstPage;
            printImage.image = image;
            
            getInfoLog("[Entry] printAttachment method");
            getInfoLog("\t param info");
            getInfoLog("\t printerName: " + printImage.printerName +" ipAddress: "+ printImage.ipAddress +" imageName: " + printImage.imageName + " numberOfCopies: " + printImage.numberOfCopies + " color: " + printImage.color  + " isFirstPage: " + printImage.isFirstPage +" image(lenght): " + printImage.image.Length);

            // A PrinterSettings bound to the requested printer so the PageSettings built from it
            // reflect that printer's paper and printable area.
            PrinterSettings printerSettings = new PrinterSettings();
            printerSettings.PrinterName = printImage.printerName;

            NetPrintingDocumentSettings docData = new NetPrintingDocumentSettings();

            docData.mPDoc = new PrintDocument();
            docData.mPgSet = new PageSettings(printerSettings);
            docData.mPDoc.DefaultPageSettings = docData.mPgSet;
            docData.mPDoc.PrinterSettings.PrinterName = printImage.printerName;

            // GetFullPath gives the folder in normalized form so it can serve as a prefix for the
            // containment check below.
            string imageFolder = Path.GetFullPath(@"C:\NetPrinting\images\");
            // GetFullPath resolves ".." segments, e.g. "a.png" becomes C:\NetPrinting\images\a.png
            // while "..\b.png" becomes C:\NetPrinting\b.png.
            string pathImage = Path.GetFullPath(Path.Combine(imageFolder, printImage.imageName));

            // Rejects any name whose resolved path leaves the image folder; with the example
            // above, C:\NetPrinting\b.png lacks the prefix and throws UnauthorizedAccessException
            // before any queueing.
            if (!pathImage.StartsWith(imageFolder, StringComparison.OrdinalIgnoreCase))
            {
                getFatalLog("\t Image location is outside of image folder : " + printImage.imageName);
                throw new UnauthorizedAccessException();
            }

            // http://www.codeproject.com/Articles/1371/Printing-an-image-in-C
            if (!File.Exists(pathImage))
            {
                getFatalLog("\t Image doesn't exist at location : " + pathImage);
                throw new FileNotFoundException();
            }
            else
            {
                getInfoLog("\t Image location : " + pathImage);
            }

            // pdoc_PrintPage reads the image path back from this property to load the image.
            docData.mPDoc.PrinterSettings.PrintFileName = pathImage;
            // The lambdas pass docData as the sender argument, which is why both handlers cast
            // sender to NetPrintingDocumentSettings rather than PrintDocument.
            docData.mPDoc.PrintPage += (sender, args) => pdoc_PrintPage(docData, args);
            docData.mPDoc.QueryPageSettings += (sender, args) => pdoc_QueryPageSettings(docData, args);
            docData.mPDoc.DefaultPageSettings.Landscape = false;
            getInfoLog("\t Set paper landscape attribute to portrait : " + docData.mPDoc.DefaultPageSettings.Landscape);

            // http://social.msdn.microsoft.com/Forums/en/csharpgeneral/thread/3b4f1df9-b839-4cac-a06a-1be9b60a78dd
            // just set color property to make color print happen
            getInfoLog("\t Setting color attribute to the document is : " + color);
            getInfoLog("\t Initial Value of mPDoc.PrinterSettings.SupportsColor is : " + docData.mPDoc.PrinterSettings.SupportsColor);
            getInfoLog("\t Initial Value of mPDoc.DefaultPageSettings.PrinterSettings.SupportsColor is : " + docData.mPDoc.DefaultPageSettings.PrinterSettings.SupportsColor);
            // setting default page settings color option 
            getInfoLog("\t Before color attribute set to mPDoc.DefaultPageSettings.Color is : " + docData.mPDoc.DefaultPageSettings.Color);
            // Color is set on the default page settings, which the PrintDocument applies to each
            // page it prints.
            docData.mPDoc.DefaultPageSettings.Color = color;
            getInfoLog("\t After color attribute set to mPDoc.DefaultPageSettings.Color is : " + docData.mPDoc.DefaultPageSettings.Color);

            // The requested copy count goes to the spooler with the document; the PrintPage
            // handler itself draws the image once.
            docData.mPDoc.PrinterSettings.Copies = numberOfCopies;
            getInfoLog("\t docData.mPDoc.PrinterSettings.Copies is " + docData.mPDoc.PrinterSettings.Copies);
            getInfoLog("\t docData.mPDoc.DefaultPageSettings.PrinterSettings.Copies is " + docData.mPDoc.DefaultPageSettings.PrinterSettings.Copies);
            // getJobId finds the spooled job by comparing its name with imageName, so the document
            // name must stay equal to imageName.
            docData.mPDoc.DocumentName = printImage.imageName;

            getInfoLog("\t Before Print Method Invocation..");
            getInfoLog("\t Check Color Attribute before print method invocation : "+ docData.mPDoc.DefaultPageSettings.Color);
            // Blocks while a previous request's settings are still queued and not yet taken by
            // print; print releases it right after dequeueing, so the dequeue always gets this
            // request's docData.
            mtx.WaitOne();
            // setting current printer config settings based on current print request
            NetPrintingQueueManager.setDocumentSettings(docData);
            // released by print once it has taken these settings, so no other request's settings come in between

            if (printImage.isFirstPage)
            {
                getInfoLog("\t It's First page, so processing request Synchronously.");
                // Runs print on the calling thread so the caller receives the job identifier
                // string or an error status.
                return print(printImage);
            }
            else
            {
                getInfoLog("\t It's not a First page, so processing request Asynchronously using Thread.");
                // Only InvalidPrinterException escapes print, so the thread catches just that; the
                // caller already has "success" and never sees the outcome.
                Thread printingThread = new Thread(() => { try { print(printImage); } catch (InvalidPrinterException) { } });
                printingThread.Start();

                getInfoLog("[Exit] printAttachment method");
                return "success";
            }
        }

        /// <summary>
        /// Expects printAttachment to have taken the semaphore and queued exactly one document; it
        /// takes that document, frees the semaphore, prints, and maps the outcome to a status
        /// string. InvalidPrinterException is logged and rethrown, other failures only logged.
        /// </summary>
        public static string print(PrintImage printImage)
        {
            getInfoLog("[Entry] print method ");
            // printAttachment took the lock when it queued this request's settings
            // setting nextprinter config settings based on next print request
            NetPrintingDocumentSettings docData = NetPrintingQueueManager.getDocumentSettings();
            PrintDocument pd = docData.mPDoc;
            // Released as soon as the document is taken, so the next request can queue its
            // settings while this one is still printing.
            mtx.Release();

            string printStatus = "success";
            string ipAddress = printImage.ipAddress;
            try
            {
                // Print raises QueryPageSettings and PrintPage; since pdoc_PrintPage leaves
                // HasMorePages at its default false, each document prints a single page.
                pd.Print();
                getInfoLog("\t After Print Method Invocation..");
                pd.Dispose();

                // job ID is passed only for first page for GhostBuster feature
                // As there is an inherent GhostBuster in iOS client, 
                // for other pages job ID is not passed as it is not much useful.
                if (printImage.isFirstPage)
                {
                    getInfoLog("\t Since it's a First page, retrieve Job ID and return to pensee device.");
                    // The job is looked up only after Print returns, when the spooler should hold
                    // a job named after the image; a lookup that finds nothing gives
                    // "JobIdentifier=0".
                    int jobIdentifier = getJobId(printImage);
                    printStatus = "JobIdentifier=" + jobIdentifier;
                }
                else
                {
                    getInfoLog("\t It's not a First page, so jobID is not returned.");
                    printStatus = "success";
                }
            }
            catch (FileNotFoundException fe)
            {
                printStatus = "File Not Found";
                getErrorLog("\t Image not found in C:\\NetPrinting folder while serving pensee/api/printAttachment API invoked by pensee device : " + ipAddress + " and Exception is : " + fe);

            }
            catch (InvalidPrinterException pe)
            {
                printStatus = "Invalid Printer Name";
                getErrorLog("\t Invalid printer name : " + printImage.printerName + " while serving pensee/api/printAttachment API invoked by pensee device : " + ipAddress + " and Exception is : " + pe);

                // Rethrown so a synchronous caller sees the invalid printer; printStatus set above
                // is then not returned.
                throw pe;
            }
            catch (Exception e)
            {
                printStatus = "Generic Exception";
                getErrorLog("\t Generic exception in c# dll while serving pensee/api/printAttachment API invoked by pensee device : " +  ipAddress + " and Exception is : " + e);
                getInfoLog("\t Generic exception : printImage.imageName: " + printImage.imageName + "mPDoc FileName: " + pd.PrinterSettings.PrintFileName);
            }
            getInfoLog("[Exit] print method with printStatus : " + printStatus);
            return printStatus;
        }

        /// <summary>
        /// Loads the image from the path stored in PrintFileName and draws it scaled to fit the
        /// printable area with its aspect ratio kept, centred along the axis that has spare room.
        /// Any failure goes to the console and leaves the page without the image.
        /// </summary>
        private static void pdoc_PrintPage(object sender, PrintPageEventArgs e)
        {
            getInfoLog("[Entry] pdoc_PrintPage method");
            try
            {
                // sender is the docData passed by the lambda in printAttachment, not the
                // PrintDocument.
                NetPrintingDocumentSettings docData = sender as NetPrintingDocumentSettings;

                // The file stays open until Dispose below; if an exception is thrown before that,
                // the outer catch handles it and Dispose is not reached.
                Image image = Image.FromFile(docData.mPDoc.PrinterSettings.PrintFileName);

                // Logging Image Size

                getInfoLog("@\tCurrent Info imageName: " + docData.mPDoc.PrinterSettings.PrintFileName);
                getInfoLog("@\tCurrent Info Image [width:" + image.Width + "] [height: " + image.Height + "] ratio: " + ((double)image.Height / image.Width) );
                getInfoLog("@\tCurrent Info MarginBounds [width:" + e.MarginBounds.Width + "] [height: " + e.MarginBounds.Height + "] ratio: " + ((double)e.MarginBounds.Height / e.MarginBounds.Width) );
                getInfoLog("@\tCurrent Info PageBounds [width:" + e.PageBounds.Width + "] [height: " + e.PageBounds.Height + "] ratio: " + ((double)e.PageBounds.Height / e.PageBounds.Width) );

                getInfoLog("\t printer name of PageSetting object : " + docData.mPgSet.PrinterSettings.PrinterName);

                // *** Logic to set image size begins

                int pgWidth = docData.mPgSet.PaperSize.Width;
                int pgHeight = docData.mPgSet.PaperSize.Height;

                getInfoLog("\t Original Size : pgWidth is : " + pgWidth + " pgHeight : " + pgHeight);

                // The paper size read above is only logged; the fitting uses the printable area,
                // measured in hundredths of an inch.
                pgWidth = (int)docData.mPgSet.PrintableArea.Width;
                pgHeight = (int)docData.mPgSet.PrintableArea.Height;


                getInfoLog("\t In Floating point Width : " + docData.mPgSet.PrintableArea.Width + " Height : " + docData.mPgSet.PrintableArea.Height);

                // Printing Images and ‘Fitting’ Them to the Desired Print Area

                float maxWidth = docData.mPgSet.PrintableArea.Width, maxHeight = docData.mPgSet.PrintableArea.Height; 
                // Height over width; compared with the printable area's height over width to
                // decide which side limits the scaled image.
                float imageAspectRatio = (float)image.Height / image.Width;
                float inverseImageAspectRatio = (float)image.Width / image.Height;
                int x = 0, y = 0;
                try
                {
                    // Example with a printable area of 800 by 1100 (ratio 1.375): a 1000 by 500
                    // image (ratio 0.5) takes this branch and fills the width, giving 800 by 400
                    // with y = (1100 - 400) / 2 = 350.
                    if (((maxHeight) / (maxWidth)) >= imageAspectRatio)
                    {
                        //wide image
                        getInfoLog("@\tAbove aspect ratio of image : " + imageAspectRatio);
                        pgWidth = (int)maxWidth;
                        pgHeight = (int)(imageAspectRatio * (pgWidth));
                        y = (int)((maxHeight - pgHeight) / 2);
                    }
                    else
                    {
                        //tall image
                        getInfoLog("@\tBelow aspect ratio of image : " + imageAspectRatio);
                        // Example continued: a 500 by 1000 image (ratio 2.0) fills the height;
                        // pgHeight still holds the printable height 1100 from above, so pgWidth =
                        // 0.5 * 1100 = 550 and x = (800 - 550) / 2 = 125. Computing pgWidth before
                        // pgHeight is reassigned relies on that earlier value.
                        pgWidth = (int)(inverseImageAspectRatio * (pgHeight));
                        pgHeight = (int)maxHeight;
                        x = (int)((maxWidth - pgWidth) / 2);
                    }
                }
                catch (Exception me) {
                    getErrorLog("\t Mathematical error occured while calculating Height and Width : " + me);
                }

                getInfoLog("\t After Scaling Height to A4 Size Printable Size : pgWidth is : " + pgWidth + " pgHeight : " + pgHeight + " and X : "+ x + " and Y: "+ y);

                // Draws at the computed offset and size in page units, so the image is shrunk or
                // stretched to exactly pgWidth by pgHeight.
                e.Graphics.DrawImage(image, x, y, pgWidth, pgHeight);
                image.Dispose();
                
                // *** Logic to set image size ends
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            getInfoLog("[Exit] pdoc_PrintPage method");
        }


        /// <summary>
        /// Reaches the request's settings through sender the same way pdoc_PrintPage does; the
        /// color check leaves the page settings unchanged.
        /// </summary>
        private static void pdoc_QueryPageSettings(object sender, QueryPageSettingsEventArgs e)
        {

            NetPrintingDocumentSettings docData = sender as NetPrintingDocumentSettings;
            if (docData.mPDoc.PrinterSettings.SupportsColor)
            {
            }
        }

        /// <summary>
        /// Deletes .png files in the image folder that were created more than two hours ago and
        /// whose names begin with "Pensee_" followed by clientIP. An exception ends the scan at
        /// that point and is logged; files not yet reached stay.
        /// </summary>
        public static void deleteOlderImages(string clientIP)
        {
            getInfoLog("[Entry] deleteOlderImages method");
            try
            {
                string path = @"C:\NetPrinting\images\";

                DirectoryInfo dir = new DirectoryInfo(path);
                FileInfo[] pngFiles = dir.GetFiles("*.png");

                foreach (FileInfo fileInfo in pngFiles)
                {
                    // Compares creation time in UTC with the current UTC time, so local time zone
                    // changes do not affect the two-hour limit.
                    if ((DateTime.UtcNow - fileInfo.CreationTimeUtc) > TimeSpan.FromHours(2)) 
                    {
                        if (fileInfo.Name.StartsWith("Pensee_" + clientIP)) {
                            getInfoLog("\t deleting older image : " + fileInfo.Name);
                            fileInfo.Delete();
                        }    
                    }
                }
            }
            catch (Exception ex)
            {
                getErrorLog("\t General exception in while deleting older image and Exception is : " + ex);
            }
            getInfoLog("[Exit] deleteOlderImages method");
        }

        /// <summary>
        /// Scans the printer's spool queue for the first job whose name equals imageName and
        /// returns its identifier; returns 0 when no job matches or the queue cannot be read, and
        /// getJobStatus treats 0 as "Completed".
        /// </summary>
        public static int getJobId(PrintImage printImage)
        {
            getInfoLog("[Entry] getPrintJobIdentifier method ");
            int jobIdentifier = 0;
            try
            {
                // AdministrateServer access is requested on the local print server; failure to
                // obtain it lands in the catch and the method returns 0.
                System.Printing.PrintServer myPrintServer = new System.Printing.PrintServer(System.Printing.PrintSystemDesiredAccess.AdministrateServer);
                System.Printing.PrintQueue pq = myPrintServer.GetPrintQueue(printImage.printerName);
                // Refresh reloads the queue's properties before the job collection is read.
                pq.Refresh();
                System.Printing.PrintJobInfoCollection pj = pq.GetPrintJobInfoCollection();
                foreach (System.Printing.PrintSystemJobInfo j in pj)
                {
                    if (j.Name.Equals(printImage.imageName))
                    {
                        jobIdentifier = j.JobIdentifier;
                        getInfoLog("\t Job Identifier is : " + jobIdentifier);
                        break;
                    }
                }
                pq.Dispose();
            }
            catch (Exception ex)
            {
                getErrorLog("\t General exception while retreiving job Identifier: and Exception is : " + ex);
            }
            getInfoLog("[Exit] getPrintJobIdentifier method with JobIdentifier : " + jobIdentifier);
            return jobIdentifier;
        }

        /// <summary>
        /// Forwards unchanged to cancelPrintJob.
        /// </summary>
        public static string external_cancelPrintJob(string printerName, string ipAddress, string clientIP)
        {
            return cancelPrintJob(printerName, ipAddress, clientIP);
        }
        /// <summary>
        /// Cancels every job in the printer's queue whose name starts with "Pensee_" plus
        /// ipAddress, then starts cancelPrintJobThreadMethod to keep removing later pages of that
        /// client. Returns "success" if at least one job matched, "fail" if none, or a failure
        /// message on exception; clientIP is used only in the error log.
        /// </summary>
        public static string cancelPrintJob(string printerName, string ipAddress, string clientIP)
        {
            getInfoLog("[Entry] cancelPrintJob method ");
            string printStatus = "fail";
            try
            {
                System.Printing.PrintServer myPrintServer = new System.Printing.PrintServer(System.Printing.PrintSystemDesiredAccess.AdministrateServer);
                System.Printing.PrintQueue pq = myPrintServer.GetPrintQueue(printerName);
                pq.Refresh();
                System.Printing.PrintJobInfoCollection pjCollection = pq.GetPrintJobInfoCollection();
                System.Printing.PrintSystemJobInfo theJob = null;

                foreach (System.Printing.PrintSystemJobInfo j in pjCollection)
                {
                    bool result = j.Name.StartsWith("Pensee_" + ipAddress);

                    if (result)
                    {
                        // same test client can print several packet log report so need to be delete all of them
                        theJob = j;
                        getInfoLog("\t Name: " + j.Name + " / JobName : " +j.JobName + " / Job Identifier is : " + j.JobIdentifier + " / Job Submitter is : " + j.Submitter);
                        j.Cancel();
                    }
                }
                if (theJob != null)
                {
                    String objectName = theJob.Name;
                    getInfoLog("\t@Cancel PrintJob. Name: " + theJob.Name + " / JobName : " +theJob.JobName + " / Job Identifier : " + theJob.JobIdentifier + " / Job Submitter: " + theJob.Submitter);

                    // The job name is copied into a string first so the thread does not hold the
                    // PrintSystemJobInfo, whose queue is disposed below.
                    Thread printingThread = new Thread(() => cancelPrintJobThreadMethod(printerName, ipAddress, objectName));
                    printingThread.Start();
                    printStatus = "success";
                }
                else {
                    printStatus = "fail";
                }
                pq.Dispose();
            }
            catch (Exception ex)
            {
                printStatus = "Failed to cancel jobs present in the printer : " + printerName;
                getErrorLog("\t General exception in DotNetPrinting while serving pensee/api/cancelPrint API invoked by pensee device : " + clientIP + " and Exception is : " + ex);
            }
            getInfoLog("[Exit] cancelPrintJob method ");
            return printStatus;
        }

        /// <summary>
        /// Parses the reference job name and then rescans the queue up to 20 times, cancelling a
        /// later job of the same client only when both its time part and page part exceed the
        /// reference's. It stops early when no matching job remains or the last match does not
        /// parse.
        /// </summary>
        private static void cancelPrintJobThreadMethod(string printerName, string ipAddress, String objectName)
        {
            getInfoLog("[Entry] cancelPrintJob thread ");
            Char delimiter = '_';

            String tempStringForObjectName = objectName.Replace(".png", "");
            String[] result = tempStringForObjectName.Split(delimiter);

            int pageTime = 0;
            int pageNumber = 0;
            if (result.Length == 6) {
                getInfoLog("\t" + "print object name: " + objectName);
                pageTime = System.Convert.ToInt32(result[3]);
                pageNumber = System.Convert.ToInt32(result[5]);
            }
            else
            {
                getInfoLog("\t" + "print from select tool. print object name: " + objectName);
                return;
            }

            getInfoLog("\t" + "tempStringForObjectName: " + tempStringForObjectName + " pageTime: "  + pageTime + " pageNumber: " + pageNumber);

            foreach (String part in result)
            {
                getInfoLog("\t[Thread] split result: [" + part + "]");
            }

            int counter = 0;
            // Each pass rereads the queue without waiting between passes, so the 20 passes bound
            // the work rather than a time span.
            while (counter < 20) {
                try
                {
                    System.Printing.PrintServer myPrintServer = new System.Printing.PrintServer(System.Printing.PrintSystemDesiredAccess.AdministrateServer);
                    System.Printing.PrintQueue pq = myPrintServer.GetPrintQueue(printerName);
                    pq.Refresh();
                    System.Printing.PrintJobInfoCollection pjCollection = pq.GetPrintJobInfoCollection();
                    System.Printing.PrintSystemJobInfo theJob = null;

                    foreach (System.Printing.PrintSystemJobInfo j in pjCollection)
                    {
                        bool result2 = j.Name.StartsWith("Pensee_" + ipAddress);

                        if (result2)
                        {
                            // same test client can print several packet log report so need to be delete all of them
                            theJob = j;
                            getInfoLog("\tCheck jobs in print queue. Name : " + j.Name + " / JobName : " +j.JobName + " / Job Identifier is : " + j.JobIdentifier +  " / Job Submitter is : " + j.Submitter);
                        }
                    }
                    // No job from this client is left in the queue, so there is nothing more to
                    // cancel.
                    if (theJob == null)
                    {
                        pq.Dispose();
                        break;
                    }

                    String tempStringForObjectName2 = theJob.Name.Replace(".png", "");
                    String[] result3 = tempStringForObjectName2.Split(delimiter);
                    int pageTime2 = 0;
                    int pageNumber2 = 0;
                    if (result3.Length == 6) {
                        pageTime2 = System.Convert.ToInt32(result3[3]);
                        pageNumber2 = System.Convert.ToInt32(result3[5]);
                    }
                    else
                    {
                        pq.Dispose();
                        break;
                    }

                    // Example: with reference time 500 and page 3, a job "..._520_p_4" is
                    // cancelled, while "..._520_p_3" is left and the next pass sees it again.
                    if (pageTime2 > pageTime && pageNumber2 > pageNumber) {
                        String printJobName = theJob.Name;
                        theJob.Cancel();
                        getInfoLog("\t Job Cancelled in cancelPrintJob Thread. JobName: " + printJobName);
                    }

                    pq.Dispose();
                }
                catch (Exception ex)
                {
                    getErrorLog("\t General exception in cancelPrintJob Thread: " + ex);
                }
                getInfoLog("[Exit] cancelPrintJob thread");
                counter = counter + 1;
            }
        }


        /// <summary>
        /// Forwards unchanged to getJobStatus.
        /// </summary>
        public static string external_getJobStatus(string printerName, int jobId)
        {
            return getJobStatus(printerName, jobId);
        }
        /// <summary>
        /// Returns the spooler status label of job jobId on the printer, "Completed" when jobId is
        /// 0 or the job is no longer in the queue, or "Exception" if the queue cannot be read.
        /// </summary>
        public static string getJobStatus(string printerName, int jobId)
        {
            getInfoLog("[Entry] getJobIdStatus method ");
            string jobStatus = "Completed";
            // 0 is what getJobId returns when it found no job, so no queue lookup is made for it.
            if (jobId == 0)
            {
                getInfoLog("\t getPrintJobIdentifier method exit as JobID value is zero with Status : " + jobStatus);
                return jobStatus;
            }
            try
            {
                System.Printing.PrintServer myPrintServer = new System.Printing.PrintServer(System.Printing.PrintSystemDesiredAccess.AdministrateServer);
                System.Printing.PrintQueue pq = myPrintServer.GetPrintQueue(printerName);
                pq.Refresh();
                System.Printing.PrintJobInfoCollection pj = pq.GetPrintJobInfoCollection();
                foreach (System.Printing.PrintSystemJobInfo j in pj)
                {
                    if (j.JobIdentifier.Equals(jobId))
                    {
                        // Spot trouble using printer job attributes
                        jobStatus = spotTroubleUsingJobAttributes(j);
                        getInfoLog("\t Status of Job id : "+ jobId + " is : " + jobStatus);
                        pq.Dispose();
                        // return new status
                        return jobStatus;
                    }
                }
                pq.Dispose();
            }
            catch (Exception ex)
            {
                jobStatus = "Exception";
                getErrorLog("\t General exception while retreiving job Identifier: and Exception is : " + ex);
            }
            getInfoLog("[Exit] getPrintJobIdentifier method with Status : " + jobStatus);
            return jobStatus;
        }

        // http://www.daniweb.com/software-development/csharp/threads/108502
        private static string spotTroubleUsingJobAttributes(System.Printing.PrintSystemJobInfo theJob)
        {
            getInfoLog("[Entry] SpotTroubleUsingProperties method ");
            string jobStatus = "Completed";
            if ((theJob.JobStatus & System.Printing.PrintJobStatus.Blocked) == System.Printing.PrintJobStatus.Blocked)
            {
                getInfoLog("\t The job is blocked.");
                jobStatus = "Blocked";
            }
            // Completed or Printed resets the label to "Completed", overriding "Blocked" if both
            // were set.
            if ((theJob.JobStatus & System.Printing.PrintJobStatus.Completed) == System.Printing.PrintJobStatus.Completed ||
                (theJob.JobStatus & System.Printing.PrintJobStatus.Printed) == System.Printing.PrintJobStatus.Printed)
            {
                getInfoLog("\t The job has finished. Have user recheck all output bins and be sure the correct printer is being checked.");
                jobStatus = "Completed";
            }
            if ((theJob.JobStatus & System.Printing.PrintJobStatus.Deleted) == System.Printing.PrintJobStatus.Deleted ||
                (theJob.JobStatus & System.Printing.PrintJobStatus.Deleting) == System.Printing.PrintJobStatus.Deleting)
            {
                getInfoLog("\t The user or someone with administration rights to the queue has deleted the job. It must be resubmitted.");
                jobStatus = "Deleted";
            }
            if ((theJob.JobStatus & System.Printing.PrintJobStatus.Offline) == System.Printing.PrintJobStatus.Offline)
            {
                getInfoLog("\t The printer is offline. Have user put it online with printer front panel.");
                jobStatus = "Offline";
            }
            if ((theJob.JobStatus & System.Printing.PrintJobStatus.PaperOut) == System.Printing.PrintJobStatus.PaperOut)
            {
                getInfoLog("\t The printer is out of paper of the size required by the job. Have user add paper.");
                jobStatus = "PaperOut";
            }
            if ((theJob.JobStatus & System.Printing.PrintJobStatus.Printing) == System.Printing.PrintJobStatus.Printing)
            {
                getInfoLog("\t The job is printing now.");
                jobStatus = "Printing";
            }
            if ((theJob.JobStatus & System.Printing.PrintJobStatus.Spooling) == System.Printing.PrintJobStatus.Spooling)
            {
                getInfoLog("\t The job is spooling now.");
                jobStatus = "Spooling";
            }
            if ((theJob.JobStatus & System.Printing.PrintJobStatus.UserIntervention) == System.Printing.PrintJobStatus.UserIntervention)
            {
                getInfoLog("\t The printer needs human intervention.");
                jobStatus = "UserIntervention";
            }
            if ((theJob.JobStatus & System.Printing.PrintJobStatus.Error) == System.Printing.PrintJobStatus.Error)
            {
                getInfoLog("\t The job has errored.");
                jobStatus = "Error";
            }
            getInfoLog("[Exit] SpotTroubleUsingProperties method with jobStatus : " + jobStatus);
            return jobStatus;
        }

        /// <summary>
        /// Forwards unchanged to verifyPrinterStatus.
        /// </summary>
        public static string external_verifyPrinterStatus(string printerName, string clientIP)
        {
            return verifyPrinterStatus(printerName, clientIP);
        }
        /// <summary>
        /// Returns "success" when the printer's queue reports no problem, "fail" when it reports
        /// any, and "Exception" if the queue cannot be read; the assembled problem text is only
        /// logged.
        /// </summary>
        public static string verifyPrinterStatus(string printerName, string clientIP)
        {
            getInfoLog("[Entry] verifyPrinterStatus method ");
            string printerStatus = "fail";
            string statusReport = "";
            try
            {
                System.Printing.PrintServer myPrintServer = new System.Printing.PrintServer(System.Printing.PrintSystemDesiredAccess.AdministrateServer);
                System.Printing.PrintQueue pq = myPrintServer.GetPrintQueue(printerName);
                pq.Refresh();
                // statusReport is passed by reference so the helper can append one sentence per
                // problem found.
                bool isProblem = SpotTroubleUsingProperties(ref statusReport, pq);
                if (!isProblem)
                {
                    statusReport = pq.Name + " : " + statusReport;
                    getInfoLog("\t " + statusReport);
                    printerStatus = "success";
                }
                else {
                    statusReport = pq.Name + " " + statusReport;
                    getInfoLog("\t " + statusReport);
                }
                pq.Dispose();
            }
            catch (Exception ex)
            {
                printerStatus = "Exception";
                getErrorLog("\t General exception in IIS while serving pensee/api/printerIssue API invoked by pensee device : " + clientIP + " and Exception is : " + ex);
            }
            getInfoLog("[Exit] verifyPrinterStatus method with printerStatus : " + printerStatus);

            return printerStatus;
        }

        /// <summary>
        /// Appends a short sentence to statusReport for each problem flag set on the queue and
        /// returns true if any was found; several problems accumulate, e.g. offline and out of
        /// paper give "Is off line. Is out of paper. ".
        /// </summary>
        private static bool SpotTroubleUsingProperties(ref string statusReport, System.Printing.PrintQueue pq)
        {
            getInfoLog("[Entry] SpotTroubleUsingProperties method ");
            bool hasProblem = false;

            if (pq.HasPaperProblem)
            {
                statusReport += "Has a paper problem. ";
                hasProblem = true;
            }

            if (pq.IsInError)
            {
                statusReport += "Is in an error state. ";
                hasProblem = true;
            }
            if (pq.IsNotAvailable)
            {
                statusReport += "Is not available. ";
                hasProblem = true;
            }
            if (pq.IsOffline)
            {
                statusReport += "Is off line. ";
                hasProblem = true;
            }
            if (pq.IsOutOfPaper)
            {
                statusReport += "Is out of paper. ";
                hasProblem = true;
            }
            if (pq.IsPaperJammed)
            {
                statusReport += "Has a paper jam. ";
                hasProblem = true;
            }
            // Unlike the other checks, this one tests the absence of a property: HasToner false
            // counts as a problem.
            if (!(pq.HasToner))
            {
                statusReport += "Is out of toner. ";
                hasProblem = true;
            }

            getInfoLog("[Exit] SpotTroubleUsingProperties method with printer problem : " + hasProblem);
            return hasProblem;
        }
    }
}
