// Stand-in for the texts of the cluster settings panel, whose resource is not in the project: like
// App.Resources.StringTable (see StringTable.Keys.cs), each label returns its own name as a key.
namespace DorteTra.Rules;

public static class RulesLoc
{
    public static string ClusterInstrument => nameof(ClusterInstrument);
    public static string ClusterChartTf => nameof(ClusterChartTf);
    public static string ClusterDailyTf => nameof(ClusterDailyTf);
    public static string ClusterWave => nameof(ClusterWave);
    public static string ClusterFractal => nameof(ClusterFractal);
    public static string ClusterVolume => nameof(ClusterVolume);
    public static string ClusterVolumeTip => nameof(ClusterVolumeTip);
    public static string ClusterZones => nameof(ClusterZones);
    public static string ClusterZonesTip => nameof(ClusterZonesTip);
    public static string ClusterLabels => nameof(ClusterLabels);
    public static string ClusterLabelsTip => nameof(ClusterLabelsTip);
    public static string ClusterStats => nameof(ClusterStats);
    public static string ClusterStatsTip => nameof(ClusterStatsTip);
    public static string ClusterSessions => nameof(ClusterSessions);
    public static string ClusterSessionsTip => nameof(ClusterSessionsTip);
    public static string ClusterRefresh => nameof(ClusterRefresh);
    public static string ClusterStatsTitle => nameof(ClusterStatsTitle);
    public static string ClusterOff => nameof(ClusterOff);
}
