using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Janitor
{
    /// <summary>
    /// One transcript entry. ToString gives the form used for copying and saving, and TimeText and
    /// LevelText are the parts the window shows.
    /// </summary>
    public class ActivityLine
    {
        public DateTime Time { get; set; }
        public ActivityLevel Level { get; set; }
        public string Text { get; set; }

        public string TimeText { get { return Time.ToString("HH:mm:ss"); } }
        public string LevelText { get { return Level.ToString(); } }
        /// <summary>
        /// The level is padded to 6 so the text lines up in a column, e.g. "09:15:02  WARN    disk
        /// busy".
        /// </summary>
        public override string ToString() { return TimeText + "  " + Level.ToString().ToUpperInvariant().PadRight(6) + "  " + Text; }
    }

    // the live transcript of what the app is doing so the laymand has something to watch instead of
    // ten seconds of a frozen button. anything that takes a beat writes a line here.
    public static class Activity
    {
        /// <summary>
        /// Gate guards All, _dropped and _lastText. Lines is only ever changed through Post, so it
        /// stays on the dispatcher thread that the bound list reads from.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly List<ActivityLine> All = new List<ActivityLine>();
        // Lines trimmed off the front of All, so a mark still points at the same line.
        private static int _dropped;
        public static readonly System.Collections.ObjectModel.ObservableCollection<ActivityLine> Lines = new System.Collections.ObjectModel.ObservableCollection<ActivityLine>();
        /// <summary>
        /// The window keeps at most MaxLines. All keeps up to 10000 and then drops the oldest
        /// MaxLines in one go.
        /// </summary>
        private const int MaxLines = 5000;

        public static event Action<string> CurrentChanged;
        public static event Action<bool> BusyChanged;

        // what is happening right now: shows in the status bar and the window header
        public static void Step(string text) { Write(ActivityLevel.Step, text); SetCurrent(text); }
        public static void Info(string text) { Write(ActivityLevel.Info, text); }
        public static void Detail(string text) { Write(ActivityLevel.Detail, text); }
        public static void Ok(string text) { Write(ActivityLevel.Ok, text); }
        public static void Warn(string text) { Write(ActivityLevel.Warn, text); }
        public static void Error(string text) { Write(ActivityLevel.Error, text); }
        // progress detail that would spam the transcript
        public static void Progress(string text) { SetCurrent(text); }
        /// <summary>
        /// Turning busy off also resets the current text to "Idle".
        /// </summary>
        public static void Busy(bool on)
        {
            Post(delegate { if (BusyChanged != null) BusyChanged(on); });
            if (!on) SetCurrent("Idle");
        }

        /// <summary>
        /// A position in the transcript for a later SaveSince. A mark past the end, as after Clear,
        /// saves an empty file rather than throwing.
        /// </summary>
        public static int Mark
        {
            get
            {
                lock (Gate) return _dropped + All.Count;
            }
        }

        public static void SaveSince(int mark, string file)
        {
            List<ActivityLine> copy;
            lock (Gate) copy = All.Skip(Math.Min(mark - _dropped, All.Count)).ToList();
            File.WriteAllLines(file, copy.Select(delegate(ActivityLine l) { return l.ToString(); }), System.Text.Encoding.UTF8);
        }

        public static string AllText()
        {
            // Copy and save use the full history in All, not just the lines the window still
            // holds.
            lock (Gate) return string.Join(Environment.NewLine, All.Select(delegate(ActivityLine l) { return l.ToString(); }));
        }

        public static void Clear()
        {
            lock (Gate) All.Clear();
            Post(delegate { Lines.Clear(); });
        }

        private static string _lastText;

        private static void Write(ActivityLevel level, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            text = text.Trim();
            var line = new ActivityLine { Time = DateTime.Now, Level = level, Text = text };
            lock (Gate)
            {
                // back to back duplicate detail lines would flood
                if (level == ActivityLevel.Detail && text == _lastText) return;
                _lastText = text;
                All.Add(line);
                // Trimming half at once, not one by one, keeps this rare: 10001 lines become 5001.
                if (All.Count > 10000) { All.RemoveRange(0, MaxLines); _dropped += MaxLines; }
            }
            Post(delegate
            {
                Lines.Add(line);
                while (Lines.Count > MaxLines) Lines.RemoveAt(0);
            });
        }

        private static void SetCurrent(string text)
        {
            Post(delegate { if (CurrentChanged != null) CurrentChanged(text); });
        }

        private static void Post(Action a)
        {
            var d = Application.Current;
            // design time or headless: logging must never be the thing that breaks
            if (d == null) return;
            // BeginInvoke queues the call and does not wait, so a worker thread never blocks on
            // the UI thread.
            d.Dispatcher.BeginInvoke(a);
        }
    }
}
