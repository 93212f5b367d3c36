/*
 * Records closed trades in a journal. JournalEntry is a plain record of one trade, holding its
 * numbers and free-text review fields. JournalStore keeps the entries in memory and in two files
 * in one folder. One file holds one JSON object per line and is read back by the constructor; the
 * other is a CSV file that is only ever appended to. ComputeExcursion derives the adverse and
 * favourable excursion of a round trip from price ticks, and EscapeField prepares text for a CSV
 * cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using App.Resources;
using Flow.Protocol;

namespace Flow.Terminal {
    public sealed class JournalEntry {
        public string Account { get; set; } = StringTable.E();
        public string Sym { get; set; } = StringTable.E();
        public string Side { get; set; } = StringTable.E();
        public double Qty { get; set; }
        public double Entry { get; set; }
        public double Exit { get; set; }
        public double Points { get; set; }
        public double Pnl { get; set; }
        public DateTime Time { get; set; }
        public double DurationSec { get; set; }
        public double MaePts { get; set; }
        public double MfePts { get; set; }
        public string Setup { get; set; } = StringTable.E();
        public string FollowedPlan { get; set; } = StringTable.E();
        public string Grade { get; set; } = StringTable.E();
        public string Emotion { get; set; } = StringTable.E();
        public string Notes { get; set; } = StringTable.E();
        public double RiskUsd { get; set; }
        public string Screenshot { get; set; } = StringTable.E();
    }
}

namespace Charting {
    public sealed class JournalStore {
        readonly string folderPath;
        public string FolderPath => folderPath;
        readonly System.Collections.Generic.List<Flow.Terminal.JournalEntry> entries=new System.Collections.Generic.List<Flow.Terminal.JournalEntry>();
        /// <summary>
        /// Both accessors return the store's own list. A caller's changes to it are seen by the
        /// store but are not written to either file.
        /// </summary>
        public System.Collections.Generic.List<Flow.Terminal.JournalEntry> Entries() => entries;
        public System.Collections.Generic.List<Flow.Terminal.JournalEntry> GetEntries() => entries;
        public string GetFolderPath() => folderPath;
        public string GetFilePath() => System.IO.Path.Combine(folderPath,StringTable.cI());
        /// <summary>The journal folder (opened in the file browser).</summary>
        public string GetJournalFolder() => folderPath;
        static readonly System.Text.Json.JsonSerializerOptions JsonOptions=new System.Text.Json.JsonSerializerOptions{WriteIndented=false};

        public JournalStore(string folder=null) {
            // With no folder given, a folder under the user's application data is used. The folder
            // is created if it does not exist.
            folderPath=folder??System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),StringTable.d(),StringTable.ch());
            System.IO.Directory.CreateDirectory(FolderPath);
            string jsonPath=System.IO.Path.Combine(FolderPath,StringTable.cI());
            if(System.IO.File.Exists(jsonPath)) {
                foreach(string line in System.IO.File.ReadAllLines(jsonPath)) {
                    // A line that fails to parse, or parses to null, is skipped, so one damaged
                    // line does not lose the rest.
                    try { Flow.Terminal.JournalEntry entry=System.Text.Json.JsonSerializer.Deserialize<Flow.Terminal.JournalEntry>(line); if(entry!=null)entries.Add(entry); } catch { }
                }
            }
        }
        public void Append(Flow.Terminal.JournalEntry entry) {
            entries.Add(entry);
            // The entry is added to memory before the files are written. WriteIndented is false,
            // so each object stays on one line, which the constructor's line-by-line read depends
            // on.
            System.IO.File.AppendAllText(System.IO.Path.Combine(FolderPath,StringTable.cI()),System.Text.Json.JsonSerializer.Serialize(entry,JsonOptions)+StringTable.ci());
            string csvPath=System.IO.Path.Combine(FolderPath,StringTable.cJ());
            // The header row is written only when the CSV file does not exist yet.
            if(!System.IO.File.Exists(csvPath)) System.IO.File.WriteAllText(csvPath,StringTable.cj());
            // Invariant culture keeps the decimal separator and date text the same on every
            // machine.
            var inv=System.Globalization.CultureInfo.InvariantCulture;
            // Only the free-text fields pass through EscapeField. The column order here must match
            // the header written above.
            System.IO.File.AppendAllText(csvPath,string.Join(StringTable.cK(),entry.Time.ToString(StringTable.ck(),inv),EscapeField(entry.Account),entry.Sym,entry.Side,entry.Qty.ToString(inv),entry.Entry.ToString(inv),entry.Exit.ToString(inv),entry.Points.ToString(StringTable.cL(),inv),entry.Pnl.ToString(StringTable.cl(),inv),entry.DurationSec.ToString(StringTable.cM(),inv),entry.MaePts.ToString(StringTable.cL(),inv),entry.MfePts.ToString(StringTable.cL(),inv),EscapeField(entry.Setup),entry.FollowedPlan,entry.Grade,EscapeField(entry.Emotion),EscapeField(entry.Notes),EscapeField(entry.Screenshot))+StringTable.ci());
        }
        public static (double MaePts,double MfePts) ComputeExcursion(App.Controls.RoundTrip trade,System.Collections.Generic.IReadOnlyList<TradeTick> ticks) {
            double high=double.MinValue,low=double.MaxValue;
            // Only ticks between EntryTs and ExitTs, both ends included, count.
            foreach(TradeTick tick in ticks) if(tick.Ts>=trade.EntryTs&&tick.Ts<=trade.ExitTs) { high=Math.Max(high,tick.Px);low=Math.Min(low,tick.Px); }
            // If high is still at its starting value, no tick fell inside the window, and both
            // excursions are reported as zero.
            if(high==double.MinValue) return (0,0);
            // Both results are distances from Entry. When Side is positive the first is Entry minus the
            // low. Otherwise the roles swap. Example: Entry=100, low 98, high 103 gives (2,3) when
            // Side is positive and (3,2) otherwise.
            return trade.Side>0?(trade.Entry-low,high-trade.Entry):(high-trade.Entry,trade.Entry-low);
        }
        /// <summary>
        /// Wraps the value between two copies of the cm string and replaces that string inside the
        /// value with cN. It also replaces cn and the ci line ending with Ct, so each field stays
        /// on one row.
        /// </summary>
        internal static string EscapeField(string value)=> StringTable.cm()+value.Replace(StringTable.cm(),StringTable.cN()).Replace(StringTable.cn(),StringTable.Ct()).Replace(StringTable.ci(),StringTable.Ct())+StringTable.cm();
    }
}
