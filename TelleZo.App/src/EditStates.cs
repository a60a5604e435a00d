namespace TelleZo.App;

/// <summary>State of an IN or OUT handle drag; Idle is the default, so a new controller starts idle.</summary>
public enum OutControlState { Idle, Active }

/// <summary>State of an edit session's preview render; Ready is the default start state.</summary>
public enum PreviewState { Ready, Rebuilding, Error }
