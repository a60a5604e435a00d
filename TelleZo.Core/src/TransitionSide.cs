namespace TelleZo.Core;

/// <summary>
/// Names which song of a transition a point lies on.
/// </summary>
public enum TransitionSide
{
    /// <summary>The outgoing song before its boundary.</summary>
    Out,

    /// <summary>The incoming song after its boundary.</summary>
    In
}
