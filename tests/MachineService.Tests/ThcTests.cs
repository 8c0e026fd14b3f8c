/*
 * THC mode on both backends, and the P523 rule it rests on.
 */
using CALTENIX.MachineService;

namespace MachineService.Tests;

public class ThcTests
{
    [Theory]
    [InlineData("sim")]
    [InlineData("centroid")]
    public async Task Thc_mode_rewrites_P523(string backend)
    {
        await using var h = new Harness(backend);
        await using var ws = await h.Connect();
        // Reads the starting P523 from a snapshot, then carries it through every mode change.
        int p523 = (int)(await h.Until(s => s["thc"]!["p523"] != null))["thc"]!["p523"]!;
        foreach (var mode in new[] { "auto", "smartsense", "smartsense_every", "off" })
        {
            var r = await ws.Req("set_thc_mode", new { mode });
            // The assignment inside the assertion updates p523, so each expected value is built
            // from the one before it.
            Assert.Equal(p523 = ThcStatus.Apply(p523, mode), (int)r["data"]!["p523"]!);
            // The reply is checked first; the live status is then awaited until it reports the new
            // mode.
            await h.Until(s => (string?)s["thc"]!["mode"] == mode);
        }
        // The HTTP route accepts "Auto " with a capital and a trailing space as the auto mode.
        var http = await h.Post("/thc", new { mode = "Auto " });
        Assert.Equal(ThcStatus.Apply(p523, "auto"), (int)http["p523"]!);
        await h.Until(s => (string?)s["thc"]!["mode"] == "auto");
        Assert.Equal("auto", (string?)(await ws.Req("get_thc"))["data"]!["mode"]);

        // An unknown mode gives 400 over HTTP, with the same message the WebSocket reply carries.
        var bad = await h.Http(HttpMethod.Post, "/thc", new { mode = "max" });
        Assert.Equal(400, (int)bad.Code);
        Assert.Equal("mode must be one of: off, auto, smartsense, smartsense_every", (string?)bad.Body["msg"]);
        Assert.Equal("mode must be one of: off, auto, smartsense, smartsense_every", (string?)(await ws.Req("set_thc_mode", new { mode = "max" }))["error"]);
    }

    [Fact]
    public void ModeOf_and_Apply_keep_the_other_bits()
    {
        // 34 has bit 2 set but not bit 1, and still reads as off.
        Assert.Equal("off", ThcStatus.ModeOf(32 | 2));
        Assert.Equal("auto", ThcStatus.ModeOf(1));
        Assert.Equal("smartsense", ThcStatus.ModeOf(3));
        Assert.Equal("smartsense_every", ThcStatus.ModeOf(7));
        // 43 becomes 45: bits 32 and 8 stay, and only the low bits change.
        Assert.Equal(32 | 8 | 5, ThcStatus.Apply(32 | 8 | 3, "smartsense_every"));
        // 39 becomes 32: the low three bits are cleared and bit 32 is kept.
        Assert.Equal(32, ThcStatus.Apply(32 | 7, "off"));
        // Applying each mode to 64 and reading it back must give the same mode.
        foreach (var mode in ThcStatus.Modes) Assert.Equal(mode, ThcStatus.ModeOf(ThcStatus.Apply(64, mode)));
    }
}
