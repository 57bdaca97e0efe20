/*
 * Tests the core audio helpers (segmenter, level meter, WAV reader and writer) and the
 * push-to-talk state machine. Pcm builds 16 kHz mono 16-bit audio with one constant sample value
 * per second, so every second is exactly 32 000 bytes, and the segmenter and level assertions
 * derive their expected numbers from that size. The push-to-talk tests feed the machine single key
 * events and move a FakeTimeProvider by hand, so hold durations are exact rather than depending on
 * the wall clock.
 */
using System.Buffers.Binary;
using Diktiergeraet.Core.Audio;
using Diktiergeraet.Core.Session;
using Microsoft.Extensions.Time.Testing;

namespace Diktiergeraet.Tests.Core;

public class AudioAndSessionTests
{
    /// <summary>16 kHz mono PCM: one constant sample value per second given.</summary>
    internal static byte[] Pcm(params short[] perSecond)
    {
        // Each second is 16 000 samples of two bytes, so Pcm(1, 2, 3) is 96 000 bytes; no
        // arguments gives an empty buffer.
        var pcm = new byte[perSecond.Length * 32_000];
        for (var i = 0; i < pcm.Length; i += 2)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i), perSecond[i / 32_000]);
        return pcm;
    }

    [Fact]
    public void SegmenterCutsAtTheQuietestSpotAndLosesNothing()
    {
        var loud = Enumerable.Repeat((short)8000, 25).ToArray();
        // With a 10 s target and a 2 s search window, second 9 (bytes 288 000 to 320 000) is the
        // only silent spot near the target, which is why the first segment must end between 9 and
        // 10 s.
        loud[9] = 0; // one quiet second inside the search window around the 10 s target
        var pcm = Pcm(loud);

        var segments = WavSegmenter.Split(pcm, targetSeconds: 10, searchSeconds: 2);

        // The segment lengths must add up to the input, so nothing is dropped or duplicated at a
        // cut.
        Assert.Equal(pcm.Length, segments.Sum(s => s.Length));
        Assert.InRange(segments[0].Length, 9 * 32_000, 10 * 32_000);
        // Two seconds is under the 10 s target, so the input is expected to stay in one piece.
        Assert.Single(WavSegmenter.Split(Pcm(1, 1), 10, 2));
    }

    [Fact]
    public void AudioLevelAndWavRoundTrip()
    {
        // A sample of -16384 is half of 32768 full scale, giving peak 0.5; a constant 8192 gives
        // RMS 0.25, compared to six decimals.
        Assert.Equal(0.5, AudioLevel.Peak(Pcm(-16384)));
        Assert.Equal(0.25, AudioLevel.Rms(Pcm(8192)), 6);
        Assert.True(AudioLevel.IsSilent(Pcm(100)));
        Assert.False(AudioLevel.IsSilent(Pcm(1000)));

        Assert.True(Wav.TryParse(Wav.FromPcm(Pcm(1, 2, 3)), out var info, out _));
        // Three seconds of Pcm only read back as 3.0 s if the header FromPcm writes describes the
        // same 16 kHz mono 16-bit layout that Pcm assumes.
        Assert.Equal(3.0, info.DurationSeconds);
        Assert.False(Wav.TryParse("RIFF nonsense"u8, out _, out var error));
        Assert.NotEmpty(error);
    }

    private static (PushToTalkStateMachine Machine, FakeTimeProvider Time) PushToTalk(StartRejection rejection = StartRejection.None)
    {
        var time = new FakeTimeProvider();
        return (new PushToTalkStateMachine(() => rejection, time), time);
    }

    [Fact]
    public void HoldRecordsUntilReleaseAndShortTapDiscards()
    {
        var (ptt, time) = PushToTalk();
        ptt.KeyDown(PushToTalkKey.LeftControl);
        Assert.Equal(PushToTalkCommand.Start, ptt.KeyDown(PushToTalkKey.LeftWindows).Command);
        // 400 ms of holding counts as a real take, while the 100 ms tap below is dropped and the
        // machine then waits for the remaining key to go up.
        time.Advance(TimeSpan.FromMilliseconds(400));
        Assert.Equal(PushToTalkCommand.Finish, ptt.KeyUp(PushToTalkKey.LeftWindows).Command);
        ptt.KeyUp(PushToTalkKey.LeftControl);

        ptt.KeyDown(PushToTalkKey.RightControl);
        ptt.KeyDown(PushToTalkKey.RightWindows);
        time.Advance(TimeSpan.FromMilliseconds(100));
        Assert.Equal(PushToTalkCommand.Discard, ptt.KeyUp(PushToTalkKey.RightControl).Command);
        Assert.Equal(PushToTalkState.WarteAufLoslassen, ptt.State);
    }

    [Fact]
    public void LatchKeepsRecordingAfterReleaseUntilTheNextPress()
    {
        var (ptt, _) = PushToTalk();
        ptt.KeyDown(PushToTalkKey.LeftControl);
        ptt.KeyDown(PushToTalkKey.LeftWindows);
        // Space pressed during the hold latches the recording; Swallow marks both its down and up
        // events as kept from the focused app.
        var latch = ptt.KeyDown(PushToTalkKey.Space);
        Assert.Equal((PushToTalkCommand.Latch, true), (latch.Command, latch.Swallow));
        Assert.True(ptt.KeyUp(PushToTalkKey.Space).Swallow);
        Assert.Equal(PushToTalkCommand.None, ptt.KeyUp(PushToTalkKey.LeftWindows).Command);
        ptt.KeyUp(PushToTalkKey.LeftControl);
        Assert.Equal(PushToTalkState.AufnahmeEingerastet, ptt.State);

        ptt.KeyDown(PushToTalkKey.LeftControl);
        Assert.Equal(PushToTalkCommand.Finish, ptt.KeyDown(PushToTalkKey.LeftWindows).Command);
    }

    [Fact]
    public void PushToTalkBranches()
    {
        // Another key during a hold turns it into a shortcut: the take is dropped.
        var (ptt, _) = PushToTalk();
        ptt.KeyDown(PushToTalkKey.LeftControl);
        ptt.KeyDown(PushToTalkKey.LeftWindows);
        Assert.Equal(PushToTalkCommand.Discard, ptt.KeyDown(PushToTalkKey.Other).Command);

        // A refused start is retried while the combination is still held.
        var allowed = false;
        // The lambda captures allowed, so flipping it later changes the start check without
        // building a new machine.
        var refused = new PushToTalkStateMachine(() => allowed ? StartRejection.None : StartRejection.NoTextField, new FakeTimeProvider());
        refused.KeyDown(PushToTalkKey.LeftControl);
        var rejected = refused.KeyDown(PushToTalkKey.LeftWindows);
        Assert.Equal((PushToTalkCommand.Rejected, StartRejection.NoTextField), (rejected.Command, rejected.Rejection));
        Assert.True(refused.IsRejectedHold);
        allowed = true;
        Assert.Equal(PushToTalkCommand.Start, refused.RetryStart().Command);

        // A lost key-up is repaired by Resync, ending the recording.
        Assert.Equal(PushToTalkCommand.Discard, refused.Resync(false, false).Command);
        Assert.Equal(PushToTalkState.Bereit, refused.State);
    }
}
