namespace TelleZo.Core;

/// <summary>The side owning a mutable transition point.</summary>
public enum TransitionVolumeSide { Outgoing, Incoming }
/// <summary>How an end point gain was determined.</summary>
public enum VolumePointMode { Auto, Manual }
