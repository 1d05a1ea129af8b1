namespace Dorravel.Workspace.App.Tuition.Constants;

/// <summary>The outcomes a booking can be resolved with.</summary>
public static class ResolveOutcomes
{
    /// <summary>
    /// Stored as plain strings and compared exactly, case included.
    /// </summary>
    public const string Complete = "Complete";
    public const string Refund = "Refund";
}
