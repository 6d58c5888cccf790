/*
 * Holds one job run: start and completion times, a success flag, and optional runner name and
 * error text.
 */
using System;

namespace SolnoNix.Shared.ViewModels
{
    public class WorkerJobRunViewModel
    {
        public DateTime JobStarted { get; set; }
        public DateTime JobCompleted { get; set; }
        public bool IsSuccess { get; set; }
        public string? RunOn { get; set; }
        public string? Error { get; set; }
    }
}
