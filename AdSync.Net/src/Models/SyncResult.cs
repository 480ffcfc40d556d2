/*
 * Tallies one sync run: start and end times, overall success, and per-kind counts of processed,
 * added, updated and deleted users and groups. The error and warning lists start empty, so callers
 * can add to them without null checks.
 */
using System;
using System.Collections.Generic;

namespace AdSync.Net.Models
{
    public class SyncResult
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsSuccess { get; set; }
        public int UsersProcessed { get; set; }
        public int UsersAdded { get; set; }
        public int UsersUpdated { get; set; }
        public int UsersDeleted { get; set; }
        public int GroupsProcessed { get; set; }
        public int GroupsAdded { get; set; }
        public int GroupsUpdated { get; set; }
        public int GroupsDeleted { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
