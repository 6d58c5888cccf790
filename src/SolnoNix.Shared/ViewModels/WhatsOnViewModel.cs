/*
 * Mutable description of one broadcast: its title and language, optional broadcast and alert time
 * windows, and numeric ids for app, sport and language.
 */
using System;

namespace SolnoNix.Shared.ViewModels
{
    public class WhatsOnViewModel
    {
        public int Id { get; set; }
        /// <summary>
        /// Title and language are required members, so every object initializer must set both.
        /// </summary>
        public required string BroadcastTitle { get; set; }
        public DateTime? BroadcastTime { get; set; }
        public DateTime? BroadcastEnd { get; set; }
        public DateTime? AlertStartTime { get; set; }
        public DateTime? AlertEndTime { get; set; }
        public string? BroadcastDescription { get; set; }
        public required string BroadcastLanguage { get; set; }
        public string? Code { get; set; }
        public int AppId { get; set; }
        public int SportId { get; set; }
        public int LanguageId { get; set; }
    }
}
