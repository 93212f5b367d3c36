/*
 * Checks the SelvolorGexLevels indicator against a LevelsServer on loopback that serves a
 * temporary JSON file. The file sets the server's routes, its accepted keys, six QQQ values and an
 * NQZ6 entry with 42.5 tied to QQQ. GEX_LEVELS_URL points GexLevelsClient at the server. The test
 * polls the chart's rendered texts, first for the refusal of a key that is not in the list, then,
 * after switching to the listed key, for levels scaled by 42.5.
 */
using System.Text.Json.Nodes;
using Analysis;
using App.Text;
using GexLevelsServer;
using Program.Tests.Protocol;
using Xunit;

namespace LorbeRio.Tests;

public class GexLevelsTests
{
    [Fact]
    public void Levels_from_the_loopback_service_are_drawn_at_the_futures_price_and_a_refused_key_is_reported()
    {
        var data = Path.GetTempFileName();
        File.WriteAllText(data, new JsonObject
        {
            ["sessionPath"] = "/" + StringTable.GetText265(),
            ["levelsPath"] = "/" + StringTable.GetText256(),
            ["tokenField"] = StringTable.GetText267(),
            ["keys"] = new JsonArray("good-key"),
            ["levels"] = new JsonObject
            {
                ["QQQ"] = new JsonObject
                {
                    [StringTable.GetText076()] = new JsonObject
                    {
                        [StringTable.GetText080()] = 500, [StringTable.GetText081()] = 510, [StringTable.GetText082()] = 490,
                        [StringTable.GetText083()] = 502, [StringTable.GetText084()] = 498, [StringTable.GetText085()] = 505,
                    },
                },
                ["NQZ6"] = new JsonObject { [StringTable.GetText291()] = 42.5, [StringTable.GetText292()] = StringTable.GetText293(), [StringTable.GetText294()] = "QQQ" },
            },
        }.ToJsonString());
        using var server = new LevelsServer(data, Loopback.FreePort());
        server.Start();
        // This is a process-wide setting, so it is also seen by any other test that runs in the
        // same process.
        Environment.SetEnvironmentVariable("GEX_LEVELS_URL", server.BaseUrl);
        int changes = 0;
        // Interlocked keeps the count correct if the handler fires on another thread.
        GexLevelsClient.AddChangedHandler(() => Interlocked.Increment(ref changes));

        var p = new Platform(step: 30); // closes 21000 .. 21870
        var gex = new SelvolorGexLevels { Underlying = "QQQ", LicenseKey = "bad-key" };
        p.Chart.Add(gex);
        // Polls Render every 50 ms for up to 10 seconds. On timeout it throws and lists every text
        // drawn so far, so a failure shows what was there instead.
        void Drawn(string part)
        {
            for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until; Thread.Sleep(50))
                if (p.Chart.Render().Texts.Any(t => t.Contains(part))) return;
            throw new TimeoutException(part + " not drawn: " + string.Join(" | ", p.Chart.Render().Texts));
        }
        Drawn("api key refused");
        // SpinUntil returns false on timeout and the result is ignored, so after 5 seconds the
        // test goes on anyway.
        SpinWait.SpinUntil(() => changes >= 2, 5000); // the level set and the scale both answered

        gex.LicenseKey = "good-key";
        // call wall 510 × the service's 42.5 for NQZ6 = 21675; put wall 490 → 20825 lies below the chart
        Drawn(StringTable.GetText128() + StringTable.GetText057() + "21,675.0");
        // 21,165.0 is the fifth QQQ value scaled: 498 × 42.5. It lies between the chart's lowest
        // and highest closes, 21000 and 21870.
        Assert.Contains(p.Chart.Render().Texts, t => t.StartsWith(StringTable.GetText131() + StringTable.GetText057() + "21,165.0"));
        // No rendered text starts with this label.
        Assert.DoesNotContain(p.Chart.Render().Texts, t => t.StartsWith(StringTable.GetText129()));
        p.Chart.Remove(gex);
    }
}
