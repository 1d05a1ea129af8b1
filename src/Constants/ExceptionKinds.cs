namespace Dorravel.Workspace.App.Tuition.Constants;

public static class ExceptionKinds
{
    /// <summary>
    /// Where both kinds cover a slot, FreeSlots lets the blocked window win.
    /// </summary>
    public const string Blocked = "Blocked"; // removes bookable time in its window
    public const string Extra = "Extra";     // adds bookable time outside the weekly rule
}
