using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace App.Controls;

/// <summary>
/// Consumer price index series as the statistics services answer them (JSON-stat, SDMX-ML, the
/// national statistics time series and the development-data JSON), and the yearly inflation they give.
/// </summary>
public static class MacroSeries
{
    /// <summary>The observations of an answer, oldest first; unreadable answers give none.</summary>
    public static List<(string Period, double Value)> Parse(string text)
    {
        var list = new List<(string, double)>();
        text = text.TrimStart();
        if (text.StartsWith('<'))
        {
            // SDMX-ML: <Obs> … <Time>2024-Q1</Time> … <ObsValue value="…"/> … </Obs>
            foreach (Match m in Regex.Matches(text, @"<(?:\w+:)?Obs\b.*?<(?:\w+:)?Time>([^<]+)<.*?<(?:\w+:)?ObsValue\s+value=""([^""]+)""", RegexOptions.Singleline))
                if (double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) list.Add((m.Groups[1].Value, v));
            return list.OrderBy(x => x.Item1, StringComparer.Ordinal).ToList();
        }
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 1 && root[1].ValueKind == JsonValueKind.Array)
        {
            // [ page, [ { "date": "2023", "value": 123.4 } ] ]
            foreach (var o in root[1].EnumerateArray())
                if (o.GetProperty("value").ValueKind == JsonValueKind.Number) list.Add((o.GetProperty("date").GetString(), o.GetProperty("value").GetDouble()));
        }
        else if (root.TryGetProperty("months", out var months))
        {
            // { "months": [ { "date": "2024 JAN", "value": "133.2" } ] }
            foreach (var o in months.EnumerateArray())
                if (DateTime.TryParseExact(o.GetProperty("date").GetString(), "yyyy MMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                    && double.TryParse(o.GetProperty("value").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    list.Add((d.ToString("yyyy-MM", CultureInfo.InvariantCulture), v));
        }
        else if (root.TryGetProperty("value", out var values) && root.TryGetProperty("dimension", out var dims))
        {
            // JSON-stat: "value" maps positions to numbers, the time dimension maps periods to positions.
            foreach (var period in dims.GetProperty("time").GetProperty("category").GetProperty("index").EnumerateObject())
                if (values.TryGetProperty(period.Value.GetInt32().ToString(CultureInfo.InvariantCulture), out var v) && v.ValueKind == JsonValueKind.Number)
                    list.Add((period.Name, v.GetDouble()));
        }
        return list.OrderBy(x => x.Item1, StringComparer.Ordinal).ToList();
    }

    /// <summary>Observations a year apart for the series' period: 12 monthly, 4 quarterly, 1 yearly.</summary>
    public static int PerYear(string period) => period.Contains('Q') ? 4 : period.Length > 4 ? 12 : 1;

    /// <summary>Yearly inflation in percent at each observation that has one a year before it.</summary>
    public static List<(string Period, double Rate)> Inflation(List<(string Period, double Value)> index)
    {
        var rates = new List<(string, double)>();
        for (var i = 0; i < index.Count; i++)
        {
            var back = i - PerYear(index[i].Period);
            if (back >= 0 && index[back].Value > 0) rates.Add((index[i].Period, (index[i].Value / index[back].Value - 1) * 100));
        }
        return rates;
    }
}
