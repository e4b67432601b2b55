/*
 * Runs one printing command from the command line by calling DotNetPrinting's Printing and writing
 * the returned string to the console. Main reads the image path, moves the working directory to
 * the executable's folder, initialises the library and only then dispatches through Run on the
 * first argument. Any exception, including one from missing or malformed arguments, is printed as
 * its type name and message, with exit code 1.
 */
using System;
using System.IO;
using DotNetPrinting;

namespace Example
{
    // Does the web API's part: sets the library up in its own output folder and makes one call a command.
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // Resolved before the directory change on the next line, so a relative image path
                // refers to the caller's directory rather than the program's.
                string png = args[0] == "print" ? Path.GetFullPath(args[3]) : null;
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                Printing.initDLL("");
                Console.WriteLine(Run(args, png));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }

        static string Run(string[] args, string png)
        {
            switch (args[0])
            {
                case "print":
                    // Stored under its own name, as the web API stores an uploaded page.
                    string imageFolder = Directory.CreateDirectory(@"C:\NetPrinting\images\").FullName;
                    string name = Path.GetFileName(png);
                    File.Copy(png, Path.Combine(imageFolder, name), true);
                    string image = Convert.ToBase64String(File.ReadAllBytes(png));
                    return Printing.external_printAttachment(args[1], args[2], name, short.Parse(args[4]), bool.Parse(args[5]), args[6] == "first", image);
                case "status":
                    return Printing.external_getJobStatus(args[1], int.Parse(args[2]));
                case "cancel":
                    return Printing.external_cancelPrintJob(args[1], args[2], args[3]);
                case "verify":
                    return Printing.external_verifyPrinterStatus(args[1], args[2]);
                case "clean":
                    Printing.deleteOlderImages(args[1]);
                    return "";
                default:
                    throw new ArgumentException("Unknown command " + args[0] + ": use print, status, cancel, verify or clean.");
            }
        }
    }
}
