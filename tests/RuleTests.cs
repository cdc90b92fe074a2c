/*
 * Exercises the mod's pure rule classes with xUnit facts and one theory, asserting exact outputs
 * for chosen inputs, including NaN, negative, zero and out-of-range values. The charge meter,
 * throw cycle, throw request, catch cue, skill clock and tempo factor keep state. Their tests call
 * methods in sequence, so each assertion depends on what the earlier calls left behind. The other
 * rules are static functions, checked one input at a time. The wave tests build their input bytes
 * in memory through a shared helper.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MyValheimMod;
using Xunit;

/// <summary>The rules the jobs rest on, related cases grouped.</summary>
public class ChargeMeterTests
{
    [Fact]
    public void Goal_is_clamped_and_kills_convert_to_percent()
    {
        var meter = new ChargeMeter();
        // SetGoal(1) reads back as 2 and SetGoal(20) as 12, so the goal is held within 2 to 12.
        // With a goal of 5, three loaded kills read as 3/5 = 60 percent.
        meter.SetGoal(1); Assert.Equal(2, meter.Goal);
        meter.SetGoal(20); Assert.Equal(12, meter.Goal);
        meter.SetGoal(5); meter.Load(3);
        Assert.Equal(60f, meter.Percent, 3); Assert.Equal(3, meter.Kills);
        // A NaN percent loads as zero instead of spreading. 150 is accepted as at least full,
        // which makes the meter Ready.
        meter.LoadPercent(float.NaN); Assert.Equal(0f, meter.Percent);
        meter.LoadPercent(150f); Assert.True(meter.Ready);
    }

    [Fact]
    public void Kills_award_once_per_creature_and_stop_at_full()
    {
        var meter = new ChargeMeter();
        // A second award for creature 7 is refused, so the meter remembers creatures already
        // counted. One kill on a fresh meter is 20 percent, matching a goal of 5.
        Assert.True(meter.AwardKill(7)); Assert.False(meter.AwardKill(7));
        Assert.Equal(20f, meter.Percent, 3);
        // A full meter refuses further kills. Consume empties it, and a second Consume on the
        // empty meter fails.
        meter.LoadPercent(100f); Assert.False(meter.AddKill());
        Assert.True(meter.Consume()); Assert.False(meter.HasCharge); Assert.False(meter.Consume());
        // SpendOne succeeds with only 10 percent, less than one kill's 20, and leaves zero rather
        // than a negative balance.
        meter.LoadPercent(10f); Assert.True(meter.SpendOne()); Assert.Equal(0f, meter.Percent);
        // BeginSession forgets the counted creatures, so creature 7 can award again.
        meter.BeginSession(); Assert.True(meter.AwardKill(7));
    }

    [Fact]
    public void Drain_clamps_the_rate_and_snaps_to_empty()
    {
        var meter = new ChargeMeter();
        // Draining an empty meter reports false.
        Assert.False(meter.Drain(1f, 4f));
        meter.LoadPercent(50f);
        // Half a second at rate 4 removes 2 points, taking 50 to 48. The next two calls show the
        // rate clamped: 40 acts as 10 (38 remains) and 0.1 acts as 0.5 (37.5 remains).
        Assert.True(meter.Drain(0.5f, 4f)); Assert.Equal(48f, meter.Percent, 3);
        meter.Drain(1f, 40f); Assert.Equal(38f, meter.Percent, 3);
        meter.Drain(1f, 0.1f); Assert.Equal(37.5f, meter.Percent, 3);
        // A negative time step is refused.
        Assert.False(meter.Drain(-1f, 4f));
        // Removing 0.000025 × 0.5 = 0.0000125 from 0.00002 leaves a tiny remainder. The meter
        // snaps that remainder to zero and reports no charge.
        meter.LoadPercent(0.00002f); meter.Drain(0.000025f, 0.5f); Assert.False(meter.HasCharge); Assert.Equal(0f, meter.Percent);
    }

    [Fact]
    public void Spending_needs_the_whole_cost_within_rounding()
    {
        var meter = new ChargeMeter();
        // 29.999996 is a few millionths short of 30, yet the spend succeeds. A float shortfall
        // within rounding therefore pays the whole cost, and the balance lands on exactly zero.
        meter.LoadPercent(29.999996f);
        Assert.True(meter.SpendPercent(30f)); Assert.Equal(0f, meter.Percent);
        meter.LoadPercent(20f);
        // A real shortfall fails and leaves the balance untouched.
        Assert.False(meter.SpendPercent(30f)); Assert.Equal(20f, meter.Percent);
        // Costs of zero, above 100 and NaN are all refused.
        Assert.False(meter.SpendPercent(0f)); Assert.False(meter.SpendPercent(101f)); Assert.False(meter.SpendPercent(float.NaN));
    }
}

public class ThrowTests
{
    [Fact]
    public void Cycle_travels_to_its_range_then_returns_and_times_out()
    {
        // A zero range is rejected at construction.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ThrowCycle(0f));
        var cycle = new ThrowCycle(20f);
        cycle.Travel(18f);
        // After 18 of 20 units, a 5-unit step is cut to the 2 units left before the range.
        Assert.Equal(2f, cycle.NextDistance(5f), 4);
        Assert.False(cycle.Returning);
        cycle.Travel(5f);
        // Travel past the range stops at exactly 20 and flips to returning. After that the outward
        // step is zero.
        Assert.True(cycle.Returning); Assert.Equal(20f, cycle.Distance, 4); Assert.Equal(0f, cycle.NextDistance(5f));
        Assert.Throws<ArgumentOutOfRangeException>(() => cycle.Tick(-1f));
        // Tick adds up time. 7.9 is not yet timed out, and the extra 0.1 reaches 8, so a total of
        // exactly 8 seconds counts as timed out.
        cycle.Tick(7.9f); Assert.False(cycle.TimedOut);
        cycle.Tick(0.1f); Assert.True(cycle.TimedOut);
    }

    [Fact]
    public void Cycle_turns_back_on_a_hit_and_forgives_float_shortfall()
    {
        var hit = new ThrowCycle(20f);
        // TurnBack switches to returning without any travel.
        hit.TurnBack(); Assert.True(hit.Returning);
        var shortfall = new ThrowCycle(20f);
        // Stopping 0.0005 short of the range still counts as arriving.
        shortfall.Travel(19.9995f); Assert.True(shortfall.Returning);
    }

    [Fact]
    public void Request_matches_its_weapon_within_three_seconds()
    {
        var request = new ThrowRequest();
        Assert.Throws<ArgumentNullException>(() => request.Begin(null, 0f));
        object hammer = new object(), spear = new object();
        // Consume needs the same object reference given to Begin and a time less than 3 seconds
        // after Begin's time.
        request.Begin(hammer, 10f);
        // A different weapon fails but keeps the request pending.
        Assert.False(request.Consume(spear, 11f)); Assert.True(request.Pending);
        Assert.True(request.Consume(hammer, 12.9f)); Assert.False(request.Pending);
        request.Begin(hammer, 10f);
        // At exactly 3 seconds the match fails and the request is cleared, so the window excludes
        // its end.
        Assert.False(request.Consume(hammer, 13f)); Assert.False(request.Pending);
        request.Begin(hammer, 10f);
        // Expire uses the same window: false at 2 seconds, true at 3, and it clears the request.
        Assert.False(request.Expire(12f)); Assert.True(request.Expire(13f)); Assert.False(request.Pending);
    }

    [Fact]
    public void Catch_cue_fires_once_near_the_hand_on_the_way_back()
    {
        var cue = new CatchCue();
        // With the first flag false there is no cue. Distance 3.1 is too far, and a zero third
        // argument also blocks it.
        Assert.False(cue.TryFire(false, 0.5f, 10f));
        Assert.False(cue.TryFire(true, 3.1f, 10f));
        Assert.False(cue.TryFire(true, 0.5f, 0f));
        // Distance 3 is inside the limit. After firing, the same cue stays silent even closer in,
        // so each CatchCue fires once.
        Assert.True(cue.TryFire(true, 3f, 10f));
        Assert.False(cue.TryFire(true, 0.1f, 10f));
        Assert.True(new CatchCue().TryFire(true, 1f, 1f));
    }
}

public class RegenerationRulesTests
{
    [Fact]
    public void Regenerates_only_after_the_delay_and_when_not_busy()
    {
        // Only the third argument changes between the first and third calls: 10 gives no gain and
        // 20 does. The seventh argument, when true, blocks regeneration. The gain from 50 to 50.08
        // is 0.02 × 4.
        Assert.Equal(50f, RegenerationRules.Step(50f, 0.02f, 10f, 8f, 4f, 3f, false));
        Assert.Equal(50f, RegenerationRules.Step(50f, 0.02f, 20f, 8f, 4f, 3f, true));
        Assert.Equal(50.08f, RegenerationRules.Step(50f, 0.02f, 20f, 8f, 4f, 3f, false), 4);
        // A zero time step adds nothing.
        Assert.Equal(50f, RegenerationRules.Step(50f, 0f, 20f, 8f, 4f, 3f, false));
    }

    [Fact]
    public void Large_steps_and_bad_values_are_bounded()
    {
        // A 2-second step adds only 1, as if the step were cut to 0.25 and multiplied by 4.
        Assert.Equal(51f, RegenerationRules.Step(50f, 2f, 20f, 8f, 4f, 3f, false), 4);
        // A NaN rate falls back to 4, so 0.25 × 4 = 1.
        Assert.Equal(51f, RegenerationRules.Step(50f, 0.25f, 20f, 8f, float.NaN, 3f, false), 4);
        // Rate 40 acts as 10, so 0.25 × 10 = 2.5.
        Assert.Equal(52.5f, RegenerationRules.Step(50f, 0.25f, 20f, 8f, 40f, 3f, false), 4);
        // A NaN value starts from zero, and rate 0.1 acts as 0.5, giving 0.25 × 0.5 = 0.125.
        Assert.Equal(0.125f, RegenerationRules.Step(float.NaN, 0.25f, 20f, 8f, 0.1f, 3f, false), 4);
        // The result stops at 100.
        Assert.Equal(100f, RegenerationRules.Step(99.99f, 0.25f, 20f, 8f, 4f, 3f, false));
    }
}

public class LaunchRulesTests
{
    [Fact]
    public void Propulsion_needs_active_flight_and_nothing_else_in_the_way()
    {
        // Propulsion is allowed only with the first flag set and the other four clear. Each
        // blocking flag is tested alone.
        Assert.True(LaunchRules.CanPropel(true, false, false, false, false));
        Assert.False(LaunchRules.CanPropel(false, false, false, false, false));
        Assert.False(LaunchRules.CanPropel(true, true, false, false, false));
        Assert.False(LaunchRules.CanPropel(true, false, true, false, false));
        Assert.False(LaunchRules.CanPropel(true, false, false, true, false));
        Assert.False(LaunchRules.CanPropel(true, false, false, false, true));
    }

    [Fact]
    public void Launch_needs_the_hold_time_and_the_cost_unless_infinite()
    {
        // A hold time equal to the requirement counts as ready, and so does a balance equal to the
        // cost. The last flag waives the cost even at a zero balance.
        Assert.True(LaunchRules.Ready(0.7f, 0.7f, 20f, 20f, false));
        Assert.False(LaunchRules.Ready(0.6f, 0.7f, 100f, 20f, false));
        Assert.False(LaunchRules.Ready(1f, 0.7f, 19f, 20f, false));
        Assert.True(LaunchRules.Ready(1f, 0.7f, 0f, 20f, true));
    }

    [Fact]
    public void Drain_and_progress_are_bounded()
    {
        // With the flag set the third value is used, otherwise the second. The used value is
        // capped at 30 and floored at 0.1.
        Assert.Equal(12f, LaunchRules.Drain(true, 3f, 12f));
        Assert.Equal(3f, LaunchRules.Drain(false, 3f, 12f));
        Assert.Equal(30f, LaunchRules.Drain(true, 3f, 50f));
        Assert.Equal(0.1f, LaunchRules.Drain(true, 3f, 0f), 4);
        // Progress is elapsed over required, so 0.35 / 0.7 = 0.5, clamped to 0..1.
        Assert.Equal(0.5f, LaunchRules.Progress(0.35f, 0.7f), 4);
        Assert.Equal(1f, LaunchRules.Progress(0.3f, 0.05f));
        Assert.Equal(0f, LaunchRules.Progress(-1f, 0.7f));
    }
}

public class KeyRulesTests
{
    [Fact]
    public void Legacy_flight_shortcuts_are_space_with_one_modifier_or_bare_H()
    {
        // With the first flag, the mask must be exactly 1 or 2; 3 and 0 fail. The second flag
        // needs mask 0.
        Assert.True(KeyRules.LegacyFlight(true, false, 1));
        Assert.True(KeyRules.LegacyFlight(true, false, 2));
        Assert.False(KeyRules.LegacyFlight(true, false, 3));
        Assert.False(KeyRules.LegacyFlight(true, false, 0));
        Assert.True(KeyRules.LegacyFlight(false, true, 0));
        Assert.False(KeyRules.LegacyFlight(false, true, 1));
    }

    [Fact]
    public void Modifiers_match_exactly_and_collisions_compare_key_and_mask()
    {
        // Mask packs the three flags as bits 1, 2 and 4, so first plus second is 3 and first plus
        // third is 5.
        Assert.Equal(3, KeyRules.Mask(true, true, false));
        Assert.Equal(5, KeyRules.Mask(true, false, true));
        // Match is exact equality, so an extra modifier bit fails.
        Assert.True(KeyRules.Match(1, 1)); Assert.False(KeyRules.Match(1, 3));
        // A collision needs both the key code and the mask to be equal.
        Assert.True(KeyRules.Collides(103, 1, 103, 1));
        Assert.False(KeyRules.Collides(103, 1, 103, 0));
        Assert.False(KeyRules.Collides(103, 1, 104, 1));
    }
}

public class ImpactAndForgeRulesTests
{
    [Fact]
    public void Impact_damage_scales_with_weapon_speed_and_multiplier_up_to_360()
    {
        // At speed 32 the speed factor is 1, giving 75 × 1.8 = 135. Speed 40 gives 135 × 1.15, so
        // the factor is capped at 1.15 even though 40/32 is 1.25. Speed 5 gives 135 × 0.35, the
        // floor.
        Assert.Equal(135f, ImpactRules.Total(75f, 32f, 1.8f), 3);
        Assert.Equal(155.25f, ImpactRules.Total(75f, 40f, 1.8f), 3);
        Assert.Equal(47.25f, ImpactRules.Total(75f, 5f, 1.8f), 3);
        // The total is capped at 360.
        Assert.Equal(360f, ImpactRules.Total(500f, 40f, 2.5f));
        // A multiplier of 0.1 acts as 0.5, so 75 × 0.5 = 37.5.
        Assert.Equal(37.5f, ImpactRules.Total(75f, 32f, 0.1f), 3);
        // A negative base or a NaN speed gives zero.
        Assert.Equal(0f, ImpactRules.Total(-5f, 32f, 1.8f));
        Assert.Equal(0f, ImpactRules.Total(75f, float.NaN, 1.8f));
    }

    [Fact]
    public void Forge_stages_give_damage_durability_station_and_upgrade_cost()
    {
        // Stage 0 gives quality 1 and stage 7 gives 4, the ends of the 1..4 range.
        Assert.Equal(1, ForgeRules.Quality(0)); Assert.Equal(4, ForgeRules.Quality(7));
        // At stage 3 the expected outputs are 75 blunt, 30 lightning, 300 durability and station
        // 4.
        Assert.Equal(75, ForgeRules.Blunt(3)); Assert.Equal(30, ForgeRules.Lightning(3)); Assert.Equal(300, ForgeRules.Durability(3));
        Assert.Equal(4, ForgeRules.Station(3));
        // Qualities 1 to 4 map to upgrade factors 0, 1, 2 and 4, passed to Select as a method
        // group.
        Assert.Equal(new[] { 0, 1, 2, 4 }, new[] { 1, 2, 3, 4 }.Select(ForgeRules.UpgradeFactor));
        // Stages past both ends still return a label instead of failing.
        Assert.Equal("SENHOR DO TROVAO", ForgeRules.Rank(9));
        Assert.Equal("FORJADO", ForgeRules.Rank(-1));
    }
}

public class PcmWaveTests
{
    /// <summary>
    /// Builds a WAV image in memory: header, a 16-byte fmt chunk, an optional LIST chunk, then a
    /// data chunk. The data chunk's declared size and its written samples both follow dataBytes.
    /// Byte rate and block align always assume 2 bytes per sample, so the 8-bit case changes only
    /// the bits field.
    /// </summary>
    static byte[] Wave(ushort format = 1, ushort channels = 1, int rate = 8000, ushort bits = 16, int dataBytes = 16, bool oddChunk = false, int riff = 0x46464952)
    {
        var s = new MemoryStream(); var w = new BinaryWriter(s);
        w.Write(riff); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write(format); w.Write(channels); w.Write(rate); w.Write(rate * channels * 2); w.Write((ushort)(channels * 2)); w.Write(bits);
        // The LIST chunk declares 3 bytes but writes 4. The trailing zero is the RIFF pad byte
        // that keeps chunks at even offsets, so the reader must skip it to find data.
        if (oddChunk) { w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 }); }
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataBytes);
        // The first sample is the 16-bit minimum and the rest are 16384, so scaling shows up as -1
        // and 0.5 (16384 / 32768).
        for (int i = 0; i < dataBytes / 2; i++) w.Write(i == 0 ? short.MinValue : (short)16384);
        return s.ToArray();
    }

    [Fact]
    public void A_pcm16_wave_is_read_into_samples_past_padded_chunks()
    {
        PcmWave wave = PcmWave.Read(Wave(channels: 2, rate: 44100, oddChunk: true));
        Assert.Equal(2, wave.Channels); Assert.Equal(44100, wave.Rate);
        // 16 data bytes hold 8 interleaved samples in total across both channels.
        Assert.Equal(8, wave.Samples.Length);
        Assert.Equal(-1f, wave.Samples[0]); Assert.Equal(0.5f, wave.Samples[1]);
    }

    [Theory]
    [InlineData("short")] [InlineData("riff")] [InlineData("float")] [InlineData("8bit")] [InlineData("mono-rate")]
    [InlineData("channels")] [InlineData("odd-frames")] [InlineData("too-long")] [InlineData("truncated")]
    public void Other_files_are_refused(string kind)
    {
        // Each case breaks one condition: 40 zero bytes, a different header tag, format code 3, 8
        // bits, 7999 Hz, or three channels. Others are 6 bytes for two channels (one and a half
        // frames), or 80002 bytes at 8000 Hz mono (40001 samples, just over five seconds). The
        // last cuts the file 4 bytes short of its declared data.
        byte[] bytes = kind switch
        {
            "short" => new byte[40],
            "riff" => Wave(riff: 0x58464952),
            "float" => Wave(format: 3),
            "8bit" => Wave(bits: 8),
            "mono-rate" => Wave(rate: 7999),
            "channels" => Wave(channels: 3, dataBytes: 12),
            "odd-frames" => Wave(channels: 2, dataBytes: 6),
            "too-long" => Wave(rate: 8000, dataBytes: 80002),
            _ => Wave().Take(Wave().Length - 4).ToArray(),
        };
        // Every refusal must surface as InvalidDataException, not as another exception type.
        Assert.Throws<InvalidDataException>(() => PcmWave.Read(bytes));
    }
}

public class HudAndVisualRulesTests
{
    [Fact]
    public void Hud_docks_beside_the_anchor_or_centres_within_the_screen_margin()
    {
        // Docked on one side, the panel ends a gap before the anchor: 980 − 14 − 280 = 686. On the
        // other side it starts at 1030 + 14 = 1044. Without an anchor it centres at (1920 − 280) /
        // 2 = 820.
        Assert.Equal(686f, HudDockRules.X(1920f, 280f, 980f, true, true, 14f, 0f));
        Assert.Equal(1044f, HudDockRules.X(1920f, 280f, 1030f, false, true, 14f, 0f));
        Assert.Equal(820f, HudDockRules.X(1920f, 280f, 0f, true, false, 14f, 0f));
        // 1900 + 14 would overflow, so X is clamped to 1920 − 280 − 8 = 1632, an 8-pixel margin.
        // On a screen narrower than the panel, the left margin of 8 wins.
        Assert.Equal(1632f, HudDockRules.X(1920f, 280f, 1900f, false, true, 14f, 0f));
        Assert.Equal(8f, HudDockRules.X(200f, 280f, 0f, true, false, 14f, 0f));
        // Y sits the gap above the anchor, 600 − 18 = 582. Near the bottom it is clamped to 1080 −
        // 124 − 8 = 948, and a negative offset is held at the top margin of 8.
        Assert.Equal(582f, HudDockRules.Y(1080f, 124f, 600f, true, 18f, 0f));
        Assert.Equal(948f, HudDockRules.Y(1080f, 124f, 1000f, true, 18f, 0f));
        Assert.Equal(944f, HudDockRules.Y(1080f, 124f, 0f, false, 18f, 0f));
        Assert.Equal(8f, HudDockRules.Y(1080f, 124f, 0f, true, 18f, -50f));
    }

    [Fact]
    public void Rune_glow_pulses_and_grows_with_charge_quality_and_action()
    {
        // The two times are where a sine of 4.5 t reaches 1 and −1.
        float peak = (float)(Math.PI / 2 / 4.5), trough = (float)(3 * Math.PI / 2 / 4.5);
        Assert.Equal(11.75f, RunePulseRules.Gain(peak, 2f, 1f, 4, true), 2);
        Assert.Equal(0.47f, RunePulseRules.Gain(trough, 2f, 1f, 4, true), 2);
        // NaN and negative inputs must act like 2, 0 and 1, and oversized inputs like 5, 1 and 4.
        Assert.Equal(RunePulseRules.Gain(peak, 2f, 0f, 1, false), RunePulseRules.Gain(peak, float.NaN, float.NaN, -3, false));
        Assert.Equal(RunePulseRules.Gain(peak, 5f, 1f, 4, false), RunePulseRules.Gain(peak, 50f, 9f, 40, false));
    }

    [Fact]
    public void Vfx_fade_rises_then_falls_intensity_is_bounded_and_jumps_are_teleports()
    {
        // Negative or NaN time, or a zero length, gives zero.
        Assert.Equal(0f, VfxRules.Fade(-0.1f, 1f)); Assert.Equal(0f, VfxRules.Fade(0.1f, 0f)); Assert.Equal(0f, VfxRules.Fade(float.NaN, 1f));
        // Early on, the expected value is 0.5 × 0.96^1.4, which is the fall curve (1 − 0.04)^1.4
        // scaled by a half rise.
        Assert.Equal(0.5f * (float)Math.Pow(0.96, 1.4), VfxRules.Fade(0.04f, 1f), 4);
        // At mid-life the value is 0.5^1.4, about 0.379. Past the end it is zero.
        Assert.Equal(0.379f, VfxRules.Fade(0.5f, 1f), 3);
        Assert.Equal(0f, VfxRules.Fade(2f, 1f));
        // NaN intensity gives 1, and other inputs are bounded to 0.4..1.6.
        Assert.Equal(1f, VfxRules.Intensity(float.NaN)); Assert.Equal(0.4f, VfxRules.Intensity(0f)); Assert.Equal(1.6f, VfxRules.Intensity(9f));
        // Jumps strictly over 12, or NaN, count as teleports.
        Assert.True(VfxRules.Teleport(12.1f)); Assert.False(VfxRules.Teleport(12f)); Assert.True(VfxRules.Teleport(float.NaN));
    }
}

public class PoseRulesTests
{
    [Fact]
    public void Takeoff_blends_legs_from_their_start_to_full_extension()
    {
        // 0.225 blends halfway, and NaN gives zero.
        Assert.Equal(0.5f, TakeoffPoseRules.Blend(0.225f), 4);
        Assert.Equal(0f, TakeoffPoseRules.Blend(float.NaN));
        Assert.Equal(0.7071068f, TakeoffPoseRules.Extension(0.9f, 0f), 5);
        Assert.Equal(0.992f, TakeoffPoseRules.Extension(0.9f, 5f), 5);
        Assert.Equal(-0.01f, TakeoffPoseRules.Offset(-0.2f, 5f), 5);
        Assert.Equal(0.01f, TakeoffPoseRules.Offset(0f, 5f), 5);
    }

    [Fact]
    public void Superman_pose_follows_forward_speed_and_eases_faster_down_than_up()
    {
        // Speed 6.5 maps to 0.5 and speed 20 to the cap of 1. The target is zero unless the first
        // flag is set and the other two are clear.
        Assert.Equal(0.5f, SupermanPoseRules.Target(6.5f, true, false, false), 4);
        Assert.Equal(0f, SupermanPoseRules.Target(6.5f, false, false, false));
        Assert.Equal(0f, SupermanPoseRules.Target(6.5f, true, true, false));
        Assert.Equal(0f, SupermanPoseRules.Target(6.5f, true, false, true));
        Assert.Equal(1f, SupermanPoseRules.Target(20f, true, false, false));
        // Easing is exponential. Rising for 0.1 s covers 1 − e^−0.4 (rate 4), while falling keeps
        // e^−0.8 (rate 8), so it settles twice as fast downward.
        Assert.Equal(1f - (float)Math.Exp(-0.4), SupermanPoseRules.Approach(0f, 1f, 0.1f), 4);
        Assert.Equal((float)Math.Exp(-0.8), SupermanPoseRules.Approach(1f, 0f, 0.1f), 4);
        // A NaN current resets to 0, and a zero step still clamps 3 to 1.
        Assert.Equal(0f, SupermanPoseRules.Approach(float.NaN, 0f, 0.1f));
        Assert.Equal(1f, SupermanPoseRules.Approach(3f, 0f, 0f));
    }

    [Fact]
    public void Two_bone_reach_keeps_a_triangle_and_rejects_bad_bones()
    {
        // Bones of 0.3 and 0.25 reach 0.55 at most, so a target at 1 is cut to 0.5499, just inside
        // full extension.
        var (_, _, clamped) = TwoBoneReach.Compute(0.3f, 0.25f, 1f);
        Assert.Equal(0.5499f, clamped, 4);
        var (along, height, distance) = TwoBoneReach.Compute(0.3f, 0.25f, 0.5f);
        // By the law of cosines, along = (0.09 − 0.0625 + 0.25) / (2 × 0.5) = 0.2775 and height =
        // √(0.09 − 0.2775²) ≈ 0.114.
        Assert.Equal(0.2775f, along, 4); Assert.Equal(0.114f, height, 3); Assert.Equal(0.5f, distance);
        // A zero distance is raised to 0.05 + 0.0001, just past the bones' difference.
        Assert.Equal(0.0501f, TwoBoneReach.Compute(0.3f, 0.25f, 0f).distance, 4);
        Assert.Throws<ArgumentOutOfRangeException>(() => TwoBoneReach.Compute(0f, 0.25f, 0.5f));
        Assert.Throws<ArgumentOutOfRangeException>(() => TwoBoneReach.Compute(0.3f, 0.25f, float.NaN));
    }
}

public class TimingRulesTests
{
    [Fact]
    public void Lightning_clock_cools_down_and_clamps_its_duration()
    {
        var clock = new LightningSkillClock();
        // Begin at 10 with 45 clamps the duration to 30. Remaining at 39 is 1, so the clock is
        // ready at 40, 30 after the start.
        Assert.True(clock.Begin(10f, 45f)); Assert.Equal(30f, clock.Duration);
        Assert.False(clock.Ready(39f)); Assert.Equal(1f, clock.Remaining(39f), 4);
        // Begin during cooldown is refused.
        Assert.False(clock.Begin(39f, 8f));
        Assert.True(clock.Ready(40f));
        // A NaN time reports the full 30 remaining and not ready.
        Assert.Equal(30f, clock.Remaining(float.NaN)); Assert.False(clock.Ready(float.NaN));
        // A duration of 0 is refused, while 1 is accepted and raised to 2.
        Assert.False(clock.Begin(50f, 0f));
        Assert.True(clock.Begin(50f, 1f)); Assert.Equal(2f, clock.Duration);
    }

    [Fact]
    public void Cast_gesture_rises_holds_and_fades_within_its_time()
    {
        // The weight is 0.5 at 0.15 and 0.75 and 1 at 0.4. It is 0 at 0.95 and before time zero.
        Assert.Equal(0.5f, LightningCastTiming.GestureWeight(0.15f), 4);
        Assert.Equal(1f, LightningCastTiming.GestureWeight(0.4f));
        Assert.Equal(0.5f, LightningCastTiming.GestureWeight(0.75f), 4);
        Assert.Equal(0f, LightningCastTiming.GestureWeight(0.95f));
        Assert.Equal(0f, LightningCastTiming.GestureWeight(-0.1f));
    }

    [Fact]
    public void Flight_drain_and_impact_strength_are_bounded()
    {
        // With the flag, the rate is 2.5 × 1.5 = 3.75; without it, the base 2.5. The product is
        // capped at 10, and NaN inputs act as 2.5 and 1.5.
        Assert.Equal(3.75f, FlightPolishRules.DrainRate(2.5f, 1.5f, true), 4);
        Assert.Equal(2.5f, FlightPolishRules.DrainRate(2.5f, 1.5f, false), 4);
        Assert.Equal(10f, FlightPolishRules.DrainRate(8f, 3f, true));
        Assert.Equal(3.75f, FlightPolishRules.DrainRate(float.NaN, float.NaN, true), 4);
        // 18.5 gives 0.6 and NaN gives 0.2. The strength is capped at 1.
        Assert.Equal(0.6f, FlightPolishRules.ImpactStrength(18.5f), 4);
        Assert.Equal(0.2f, FlightPolishRules.ImpactStrength(float.NaN));
        Assert.Equal(1f, FlightPolishRules.ImpactStrength(60f));
    }

    [Fact]
    public void Tempo_applies_a_capped_bonus_and_undoes_only_its_own_write()
    {
        var tempo = new TempoFactor();
        // A bonus of 20 acts as 0.15, so 1 becomes 1.15. Remove restores 1 because the value is
        // still what Apply wrote.
        Assert.Equal(1.15f, tempo.Apply(1f, 20f, true), 4);
        Assert.Equal(1f, tempo.Remove(1.15f), 4);
        tempo.Apply(1f, 8f, true);
        // 1.3 is not the value Apply wrote, so Remove returns it unchanged.
        Assert.Equal(1.3f, tempo.Remove(1.3f));
        // With the flag off, a value as small as 0.005, or a NaN bonus, the value passes through
        // unchanged.
        Assert.Equal(1f, tempo.Apply(1f, 8f, false));
        Assert.Equal(0.005f, tempo.Apply(0.005f, 8f, true));
        Assert.Equal(1f, tempo.Apply(1f, float.NaN, true));
    }
}
