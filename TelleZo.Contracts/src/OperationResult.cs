namespace TelleZo.Contracts;

/// <summary>Outcome of a user-started operation; UserMessage is the text to show when it failed.</summary>
public sealed record OperationResult(bool Success, string UserMessage);
