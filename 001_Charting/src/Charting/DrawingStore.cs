/*
 * Keeps every chart drawing in one list that is read from a JSON file once and written back whole
 * on Save; one shared instance serves the whole program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Flow.Terminal;

namespace Charting {
    /// <summary>The chart drawings of every symbol, kept in one JSON file beside the settings.</summary>
    public sealed class DrawingStore {
        private static DrawingStore instance;
        private readonly List<ChartDrawing> drawings;

        public string FilePath { get; }

        private DrawingStore(string path, List<ChartDrawing> items) {
            FilePath = path;
            drawings = items;
        }

        /// <summary>
        /// Uses the settings file's folder, or the working folder when that path has none.
        /// </summary>
        public static string DefaultPath => Path.Combine(Path.GetDirectoryName(AppSettings.DefaultPath) ?? ".", "drawings.json");

        /// <summary>
        /// The first call loads from DefaultPath, and later calls return that same store.
        /// </summary>
        public static DrawingStore GetInstance() => instance ??= Load(DefaultPath);

        /// <summary>Reads the file; a missing or unreadable file gives an empty store.</summary>
        public static DrawingStore Load(string path) {
            List<ChartDrawing> items = null;
            try {
                if (File.Exists(path)) items = JsonSerializer.Deserialize<List<ChartDrawing>>(File.ReadAllText(path));
            }
            catch { }
            // A file that holds JSON null also leaves items null, so it too gives an empty list.
            return new DrawingStore(path, items ?? new List<ChartDrawing>());
        }

        /// <summary>
        /// Returns the live list, not a copy: callers change the store through it, and Save writes
        /// those changes.
        /// </summary>
        public List<ChartDrawing> GetDrawings() => drawings;

        /// <summary>
        /// Errors while writing are swallowed, so nothing tells the caller that a save failed.
        /// </summary>
        public void Save() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath) ?? ".");
                File.WriteAllText(FilePath, JsonSerializer.Serialize(drawings));
            }
            catch { }
        }
    }
}
