/*
 * Calls private static helpers of the weather, park-announcement and ride-announcer managers
 * through Private.Invoke, with small inputs, to pin the rules the job tests rely on. The class
 * runs in the InProcess collection, with the other tests that change shared manager state.
 */
using JalsaVel.Core;
using Xunit;
using static JalsaVel.Tests.Private;

namespace JalsaVel.Tests;

/// <summary>The rules the weather, storm and announcer jobs rest on.</summary>
[Collection("InProcess")]
public sealed class WorldRuleTests
{
    [Fact]
    public void RealisticWeatherStepsInwardFromTheEdgesAndAnUnknownIntervalIsTenMinutes()
    {
        var weather = typeof(DynamicWeatherManager);
        // From profile 5 of 6, at the edge, the realistic mode steps inward to 4.
        Assert.Equal(4, Invoke(weather, "SelectNextWeather", 5, 6, true));
        // 7 is not an accepted interval, so it becomes 10; 30 is kept as it is.
        Assert.Equal(10, Invoke(weather, "NormalizeInterval", 7));
        Assert.Equal(30, Invoke(weather, "NormalizeInterval", 30));
    }

    [Fact]
    public void OnlyTheLastOfAtLeastFourProfilesIsAStorm()
    {
        var park = typeof(ParkAnnouncementManager);
        // Only index 5 of 6, the last, is a storm; with 3 profiles, fewer than four, no profile
        // is.
        Assert.Equal(true, Invoke(park, "IsThunderWeather", 5, 6));
        Assert.Equal(false, Invoke(park, "IsThunderWeather", 4, 6));
        Assert.Equal(false, Invoke(park, "IsThunderWeather", 2, 3));
    }

    [Fact]
    public void SilenceTrimKeepsAllSilentInputWholeAndPadsAroundSpeech()
    {
        var announcer = typeof(RideAnnouncerManager);
        var silent = new float[100];
        // All-silent input comes back as the same array instance.
        Assert.Same(silent, Invoke(announcer, "TrimSilence", silent, 1, 0.004f, 5));

        var speech = new float[100];
        speech[50] = 0.5f;
        // A single loud sample at index 50 keeps 5 samples on each side: 5 + 1 + 5 = 11, with the
        // peak at index 5.
        var trimmed = (float[])Invoke(announcer, "TrimSilence", speech, 1, 0.004f, 5)!;
        Assert.Equal(11, trimmed.Length);
        Assert.Equal(0.5f, trimmed[5]);
    }

    [Fact]
    public void OffWindowsTheDefaultRecorderFailsAndTheRecordingDoesNotStart()
    {
        using var dir = new InGameDir();
        RideAnnouncerManager.Initialize();
        // Backend 0 is the default method, the one that fails off Windows.
        Assert.Equal(0, RideAnnouncerManager.MicrophoneBackend);
        var ride = Invoke(typeof(RideAnnouncerManager), "GetOrCreate", "Break Dance")!;

        Invoke(typeof(RideAnnouncerManager), "BeginRecordingNow", ride);

        Assert.False(RideAnnouncerManager.IsRecording("Break Dance"));
    }
}
