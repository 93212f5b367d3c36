namespace Charting;

using System;
using System.Numerics;
using System.IO;
using System.Dynamic;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;

using Flow.Protocol;

using App.Resources;

using System.Runtime.CompilerServices;
// ReSharper disable All

public static class DefaultFileWriter
{
    /// <summary>
    /// Creates the folder if absent and writes each default file only when no file exists at its
    /// path, so existing user edits are never overwritten. Returns only the paths written on this
    /// call; an empty list means every file was already present.
    /// </summary>
    public static List<string> WriteMissingFiles(string directory)
    {
        Directory.CreateDirectory(directory);
        var created = new List<string>();
        foreach (var (name, content) in DefaultFiles)
        {
            // The same suffix is appended to every default name before the existence check.
            var path = Path.Combine(directory, name + StringTable.wP());
            if (!File.Exists(path))
            {
                File.WriteAllText(path, content);
                created.Add(path);
            }
        }
        return created;
    }

    public static string FormatTemplate(string userName, string platform)
    {
        // Replacement in platform applies to every occurrence before it is inserted into the
        // template.
        return $"{StringTable.zw()}{userName}{StringTable.zX()}{platform.Replace(StringTable.cm(), StringTable.E())}{StringTable.zx()}";
    }

    static readonly (string name, string content)[] DefaultFiles =
    [
        (StringTable.zY(), StringTable.zy()),
        (StringTable.zZ(), StringTable.zz()),
        (StringTable.aAA(), StringTable.aAa()),
    ];
}
