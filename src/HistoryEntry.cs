/*
 * Holds one history row and maps its Status text to a tone name.
 */
using System;

namespace Janitor
{
    public class HistoryEntry
    {
        public string Status { get; set; }
        public string Type { get; set; }
        public string App { get; set; }
        public string Item { get; set; }
        public string Detail { get; set; }
        public string Tone
        {
            get
            {
                // Matching is exact and case-sensitive; a null or unlisted Status falls to Info.
                switch (Status)
                {
                    case "Uninstalled": case "Removed": case "Updated": case "Reinstalled":
                    case "Force removed": case "Created": return "Good";
                    case "Failed": case "Not removed": return "Bad";
                    case "Skipped": return "Warn";
                    case "Kept": return "Neutral";
                    default: return "Info";
                }
            }
        }
    }
}
