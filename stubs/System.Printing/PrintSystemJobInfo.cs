// Stand-in for System.Printing's job classes: a CUPS job, its state as PrintJobStatus flags, and a queue's jobs.
using System.Collections;
using System.Collections.Generic;

namespace System.Printing
{
    /// <summary>
    /// These flag values differ from System.Printing's PrintJobStatus, which also has Paused,
    /// Restarted and Retained, so only the names match it.
    /// </summary>
    [Flags]
    public enum PrintJobStatus
    {
        None = 0,
        Blocked = 1,
        Completed = 2,
        Printed = 4,
        Deleted = 8,
        Deleting = 16,
        Offline = 32,
        PaperOut = 64,
        Printing = 128,
        Spooling = 256,
        UserIntervention = 512,
        Error = 1024
    }

    public class PrintSystemJobInfo
    {
        // By CUPS job state: pending, held, processing, stopped, canceled, aborted, completed.
        static readonly PrintJobStatus[] statusByState =
        {
            PrintJobStatus.Spooling, PrintJobStatus.UserIntervention, PrintJobStatus.Printing, PrintJobStatus.Blocked,
            PrintJobStatus.Deleted, PrintJobStatus.Error, PrintJobStatus.Completed | PrintJobStatus.Printed
        };

        readonly string queueName;

        internal PrintSystemJobInfo(string queueName, Cups.Job job)
        {
            this.queueName = queueName;
            Name = job.title;
            JobIdentifier = job.id;
            Submitter = job.user;
            JobStatus = statusByState[job.state - 3];
        }

        public string Name { get; }
        public string JobName => Name;
        public int JobIdentifier { get; }
        public string Submitter { get; }
        public PrintJobStatus JobStatus { get; }

        public void Cancel()
        {
            if (Cups.cupsCancelJob(queueName, JobIdentifier) == 0)
                throw new InvalidOperationException("Cannot cancel job " + JobIdentifier + ": " + Cups.LastError());
        }
    }

    public class PrintJobInfoCollection : IEnumerable<PrintSystemJobInfo>
    {
        readonly List<PrintSystemJobInfo> jobs;

        internal PrintJobInfoCollection(List<PrintSystemJobInfo> jobs)
        {
            this.jobs = jobs;
        }

        public IEnumerator<PrintSystemJobInfo> GetEnumerator() => jobs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
