using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Loader;
using Selvolor.Indicators;
using App.Resources;
using Flow.Terminal;

namespace Charting
{
    public static class ReportTemplates
    {
        internal static readonly (string, string)[] templates =
        {
            (StringTable.wR(), StringTable.wr()), (StringTable.wS(), StringTable.ws()), (StringTable.wT(), StringTable.wt()), (StringTable.wU(), StringTable.wu())
        };

        public static void WriteTemplates(string aa, AppSettings ab)
        {
            // Existing files with the same names are overwritten; ab is not used.
            foreach (var (name, content) in templates)
                File.WriteAllText(Path.Combine(aa, name + StringTable.wP()), content);
        }

        public static void WriteTemplate(string aa, (string, string) ab) => File.WriteAllText(Path.Combine(aa, ab.Item1 + StringTable.wP()), ab.Item2);

        public static string BuildMessage(string aa, string ab) => StringTable.wp() + aa + StringTable.wQ() + ab.Replace(StringTable.cm(), StringTable.E()) + StringTable.wq();
    }

    public sealed partial class StrategyInfo
    {
        public string GetName() => name; public void SetName(string aa) => name = aa;
        public string GetShortName() => Path.GetFileNameWithoutExtension(GetName());
        Type? strategyType;
        public Type? StrategyType { get => strategyType; set => strategyType = value; }
        public string GetDescription() => description; public void SetDescription(string aa) => description = aa;
        public List<string> GetTags() => tags;
        public List<(string Display, string Value, Type Type, object? Default)> Parameters { get => parameters; }
        /// <summary>
        /// True only when a type is set and it derives from or is Strategy.
        /// </summary>
        public bool IsStrategy() => StrategyType != null && typeof(Strategy).IsAssignableFrom(StrategyType);
        string name = StringTable.E(); string description = StringTable.E();
        readonly List<string> tags = new(); readonly List<(string, string, Type, object?)> parameters = new();
        internal AssemblyLoadContext? loadContext;
    }
}
