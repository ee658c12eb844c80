/*
 * Names the HUD sound clips and the voices that play them, together with the output interface.
 * Each voice is a separate channel that can be played, looped, gained, stopped and queried for
 * playback progress.
 */
namespace SYVADEX;

/// <summary>
/// Variants are numbered members: three hit flickers, two sets of three insanity bursts, and
/// thirteen contract ticks.
/// </summary>
internal enum HudSound
{
    HitFlicker1,
    HitFlicker2,
    HitFlicker3,
    FearLoop,
    InsanityBurst1a,
    InsanityBurst1b,
    InsanityBurst1c,
    InsanityBurst2a,
    InsanityBurst2b,
    InsanityBurst2c,
    ContractTick01,
    ContractTick02,
    ContractTick03,
    ContractTick04,
    ContractTick05,
    ContractTick06,
    ContractTick07,
    ContractTick08,
    ContractTick09,
    ContractTick10,
    ContractTick11,
    ContractTick12,
    ContractTick13,
    MoonCardType,
    DeathCue
}

internal enum HudVoice
{
    Hit,
    Fear,
    Burst,
    Tick,
    Death
}

internal interface IHudSoundOut
{
    /// <summary>
    /// Play takes a loop flag and PlayOneShot does not. Both return a bool success result.
    /// </summary>
    bool Play(HudVoice voice, HudSound sound, bool loop);
    bool PlayOneShot(HudVoice voice, HudSound sound);
    void SetGain(HudVoice voice, float gain);
    void Stop(HudVoice voice);
    /// <summary>
    /// On success, reports the voice's sample position and its clip length in samples.
    /// </summary>
    bool TryHeard(HudVoice voice, out int samples, out int length);
}
