namespace Dorravel.Workspace.App.Tuition.Constants;

/// <summary>
/// The two things a tutor sells: a lesson booked on the grid, and marking of submitted work.
/// </summary>
public static class OfferingKinds
{
    /// <summary>
    /// Stored as plain strings and compared exactly, case included.
    /// </summary>
    public const string Lesson = "Lesson";
    public const string Marking = "Marking";
}
