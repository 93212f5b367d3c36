/*
 * Computes how many sample standard deviations the last value of a list lies from the list's mean,
 * giving 0 when the values have no spread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace Charting;

public static class SeriesMath
{
    private static readonly IBrush Brush=new SolidColorBrush(Color.Parse("Green"), 1);
    private static double Sigma(List<double> v)
    {
        var mean=v.Average();
        var sigma=Math.Sqrt(v.Sum(x=>(x-mean)*(x-mean))/Math.Max(1,v.Count-1));
        return sigma>0?(v[^1]-mean)/sigma:0;
    }
}
