/*
 * Mutable status row for one worker job: id and optional group, type and data, where it runs,
 * schedule times, and ready-made display strings plus overdue and failure flags.
 */
using System;

namespace SolnoNix.Shared.ViewModels
{
    public class WorkerJobStatusViewModel
    {
        public int Id { get; set; }
        public int? GroupId { get; set; }
        public string? JobName { get; set; }
        /// <summary>
        /// JobType, JobData, Status and both display strings start as empty strings rather than
        /// null.
        /// </summary>
        public string JobType { get; set; } = "";
        public string JobData { get; set; } = "";
        public string? RunningOn { get; set; }
        public bool LockGroup { get; set; }
        public string Status { get; set; } = "";
        public DateTime? NextRun { get; set; }
        public DateTime? JobStarted { get; set; }
        public DateTime? LastSuccess { get; set; }
        public string LastSuccessDisplay { get; set; } = "";
        public string IntervalDisplay { get; set; } = "";
        public bool IsOverdue { get; set; }
        public bool LooksFailed { get; set; }
    }
}
