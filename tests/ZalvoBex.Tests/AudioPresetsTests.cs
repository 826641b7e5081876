/*
 * Builds every audio preset and verifies the settings they all share and the stages each one
 * switches on or off, and that the default settings equal both a fresh AudioSettings and the
 * ChatClear preset.
 */
using AiVirtualMixer.Core;

namespace ZalvoBex.Tests;

public class AudioPresetsTests
{
    [Fact]
    public void EveryPresetBuildsAndDefaultIsChatClear()
    {
        foreach (var kind in Enum.GetValues<AudioPresetKind>())
        {
            var settings = AudioPresets.Create(kind);
            Assert.True(settings.LimiterEnabled);
            Assert.False(settings.PitchCorrectionEnabled);
            Assert.Equal(0f, settings.InputGainDb);
            Assert.Equal("", settings.InputDeviceId);
        }
        Assert.Equal(new AudioSettings(), AudioSettings.Default);
        Assert.Equal(AudioPresets.Create(AudioPresetKind.ChatClear), AudioSettings.Default);
    }

    [Fact]
    public void ArmsSetTheirOwnStages()
    {
        var original = AudioPresets.Create(AudioPresetKind.Original);
        Assert.False(original.HighPassEnabled || original.NoiseGateEnabled || original.CompressorEnabled);
        Assert.True(original.DeEsserEnabled && original.LevelMatchEnabled);

        var singing = AudioPresets.Create(AudioPresetKind.SingingNatural);
        Assert.True(singing.ReverbEnabled);
        Assert.Equal((140f, 8500f), (singing.ReverbLowCutHz, singing.ReverbHighCutHz));

        var denoise = AudioPresets.Create(AudioPresetKind.NoiseReductionOnly);
        Assert.True(denoise.NoiseReductionEnabled);
        Assert.False(denoise.CompressorEnabled);

        Assert.Equal((90f, 5f), (AudioPresets.Create(AudioPresetKind.HighEnergy).HighPassHz, AudioPresets.Create(AudioPresetKind.HighEnergy).CompressorRatio));
        Assert.Equal(3.5f, AudioPresets.Create(AudioPresetKind.LiveWarm).CompressorRatio);
        // Exactly one preset turns reverb on, which, given the check above, must be
        // SingingNatural.
        Assert.Single(Enum.GetValues<AudioPresetKind>(), kind => AudioPresets.Create(kind).ReverbEnabled);
        // A value outside the enum is expected to fall back to the default settings.
        Assert.Equal(AudioSettings.Default, AudioPresets.Create((AudioPresetKind)99));
    }
}
