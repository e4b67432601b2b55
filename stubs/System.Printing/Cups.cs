// Stand-in for System.Printing: the calls into libcups that the other files of this stand-in make.
using System;
using System.Runtime.InteropServices;

namespace System.Printing
{
    static class Cups
    {
        public const int WhichJobsActive = 0;

        [StructLayout(LayoutKind.Sequential)]
        public struct Job
        {
            public int id;
            public string dest, title, user, format;
            public int state, size, priority;
            public long completedTime, creationTime, processingTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Dest
        {
            public string name, instance;
            public int isDefault, numOptions;
            public IntPtr options;
        }

        [DllImport("libcups")]
        public static extern int cupsGetJobs(out IntPtr jobs, string name, int myjobs, int whichjobs);

        [DllImport("libcups")]
        public static extern void cupsFreeJobs(int numJobs, IntPtr jobs);

        [DllImport("libcups")]
        public static extern int cupsCancelJob(string name, int jobId);

        [DllImport("libcups")]
        public static extern IntPtr cupsGetNamedDest(IntPtr http, string name, string instance);

        [DllImport("libcups")]
        public static extern void cupsFreeDests(int numDests, IntPtr dests);

        [DllImport("libcups")]
        public static extern IntPtr cupsGetOption(string name, int numOptions, IntPtr options);

        [DllImport("libcups")]
        public static extern IntPtr cupsLastErrorString();

        public static string LastError()
        {
            return Marshal.PtrToStringAnsi(cupsLastErrorString());
        }
    }
}
