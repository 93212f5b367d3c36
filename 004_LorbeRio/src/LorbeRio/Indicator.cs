/*
 * Declares the ClusterKind and LensKind option enums, whose Display attribute names give the text
 * shown for each choice, such as "Off" for None.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using Flow.Protocol;

namespace LorbeRio;

public enum ClusterKind
{
    [Display(Name = "Off")] None,
    [Display(Name = "Percent")] Percent,
    [Display(Name = "Price")] Price,
    [Display(Name = "Percent + price")] Both
}

public enum LensKind
{
    [Display(Name = "Micro (chart bars)")] Micro,
    [Display(Name = "Intermediate (1h)")] Intermediate
}
