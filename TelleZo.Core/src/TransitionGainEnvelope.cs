/*
 * Computes crossfade gains for the outgoing and incoming song over a window counted in beats from
 * a start time. Conversions between timeline seconds and window beats go through a tempo map.
 */
using System;using System.Collections.Generic;namespace TelleZo.Core;
/// <summary>One temporary tempo-map point. The first node defines the playing start clock t=0.</summary>
public readonly record struct TempoMapPoint(double TimelineSeconds,double Bpm);
public readonly record struct TransitionGain(double Outgoing,double Incoming);
public sealed class TransitionGainEnvelope
{
 /// <summary>
 /// DefaultDurationSeconds divides 1920, which is these 32 beats times 60 seconds, by the mean
 /// tempo. For example, 120 and 130 BPM average to 125 and give 15.36 seconds.
 /// </summary>
 public const int DefaultTransitionBeats=32;
 /// <summary>
 /// startBeat is the tempo map's beat at the start time, and every window beat is measured from it.
 /// </summary>
 readonly MusicalTempoClock clock;readonly double startBeat;
 /// <summary>Length of the default 32-beat window in seconds at the mean of both tempos.</summary>
 public static double DefaultDurationSeconds(double outgoingBpm,double incomingBpm){ValidateBpm(outgoingBpm,nameof(outgoingBpm));ValidateBpm(incomingBpm,nameof(incomingBpm));return 1920.0/((outgoingBpm+incomingBpm)*.5);}
 /// <summary>
 /// Rejects NaN, infinities, zero and negative tempos.
 /// </summary>
 static void ValidateBpm(double bpm,string parameter){if(!double.IsFinite(bpm)||bpm<=0)throw new ArgumentOutOfRangeException(parameter);}
 /// <summary>
 /// EndSeconds goes through the tempo map, so tempo changes inside the window alter its length in
 /// seconds.
 /// </summary>
 public double StartSeconds{get;}public int LengthBeats{get;}public double EndSeconds=>TimeAtBeat(LengthBeats);
 /// <summary>
 /// Before the window, AtBeat keeps outgoing at 1 and incoming at 0; from the last beat on, the
 /// values are swapped. Inside the window, outgoing falls linearly from 1 toward 0.5 and incoming
 /// rises from 0.5 toward 1. Example: beat 16 of 32 gives 0.75 for both.
 /// </summary>
 public TransitionGainEnvelope(double startSeconds,IReadOnlyList<TempoMapPoint> tempoMap,int lengthBeats=DefaultTransitionBeats){if(lengthBeats<=0)throw new ArgumentOutOfRangeException(nameof(lengthBeats));StartSeconds=startSeconds;LengthBeats=lengthBeats;clock=new MusicalTempoClock(tempoMap);startBeat=clock.BeatsAt(startSeconds);}public static TransitionGain AtBeat(double transitionBeat,int lengthBeats=DefaultTransitionBeats){if(lengthBeats<=0)throw new ArgumentOutOfRangeException(nameof(lengthBeats));if(transitionBeat<0)return new(1,0);if(transitionBeat>=lengthBeats)return new(0,1);double amount=transitionBeat/lengthBeats;return new(1-.5*amount,.5+.5*amount);}
 public TransitionGain AtTime(double timelineSeconds)=>AtBeat(clock.BeatsAt(timelineSeconds)-startBeat,LengthBeats);
 /// <summary>Inverse of <see cref="AtBeat(double,int)"/> through the same musical tempo map.</summary>
 public double TimeAtBeat(double transitionBeat)=>clock.TimeAtBeat(startBeat+transitionBeat);
 public double BeatAtTime(double timelineSeconds)=>clock.BeatsAt(timelineSeconds)-startBeat;
 /// <summary>
 /// The two gains are multiplied, so a manual gain of 0 silences that side whatever the envelope
 /// gives.
 /// </summary>
 public static double EffectiveGain(double manualGain,double transitionGain)=>manualGain*transitionGain;
}
