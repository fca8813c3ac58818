namespace Diktat.Setup;

/// <summary>Progress of one setup part: bytes so far and whether it is being checked.</summary>
internal sealed record PartProgress(Component Part, long Bytes, bool Checking);

/// <summary>
/// Inner keeps the cause of a failed setup step.
/// </summary>
internal sealed class SetupException(string message, Exception? inner = null) : Exception(message, inner);
