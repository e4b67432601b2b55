// Stand-in for System.Printing's PrintQueue: a CUPS destination, its state and its active jobs.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Printing
{
    public class PrintQueue : IDisposable
    {
        string state, accepting;
        string[] reasons;

        /// <summary>
        /// This constructor is internal, so only PrintServer.GetPrintQueue creates queues here,
        /// whereas System.Printing's PrintQueue has public constructors.
        /// </summary>
        internal PrintQueue(string name)
        {
            Name = name;
            Refresh();
        }

        public string Name { get; }

        public bool HasPaperProblem => IsOutOfPaper || IsPaperJammed || HasReason("media-needed");
        public bool IsInError => reasons.Any(r => r.EndsWith("-error"));
        public bool IsNotAvailable => state == "5" || accepting == "false";
        public bool IsOffline => HasReason("offline");
        public bool IsOutOfPaper => HasReason("media-empty");
        public bool IsPaperJammed => HasReason("media-jam");
        public bool HasToner => !HasReason("toner-empty");

        // A reason may carry the suffix -report, -warning or -error.
        bool HasReason(string keyword)
        {
            return reasons.Any(r => r == keyword || r.StartsWith(keyword + "-"));
        }

        public void Refresh()
        {
            IntPtr dest = Cups.cupsGetNamedDest(IntPtr.Zero, Name, null);
            if (dest == IntPtr.Zero)
                throw new ArgumentException("No print queue named " + Name + ": " + Cups.LastError());
            var d = Marshal.PtrToStructure<Cups.Dest>(dest);
            state = Option("printer-state", d);
            accepting = Option("printer-is-accepting-jobs", d);
            reasons = (Option("printer-state-reasons", d) ?? "").Split(',');
            Cups.cupsFreeDests(1, dest);
        }

        static string Option(string name, Cups.Dest d)
        {
            return Marshal.PtrToStringAnsi(Cups.cupsGetOption(name, d.numOptions, d.options));
        }

        public PrintJobInfoCollection GetPrintJobInfoCollection()
        {
            var jobs = new List<PrintSystemJobInfo>();
            int count = Cups.cupsGetJobs(out IntPtr array, Name, 0, Cups.WhichJobsActive);
            int size = Marshal.SizeOf<Cups.Job>();
            for (int i = 0; i < count; i++)
                jobs.Add(new PrintSystemJobInfo(Name, Marshal.PtrToStructure<Cups.Job>(array + i * size)));
            Cups.cupsFreeJobs(count, array);
            return new PrintJobInfoCollection(jobs);
        }

        /// <summary>
        /// Disposing does nothing in this stub, whereas System.Printing's PrintQueue releases its
        /// underlying native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
