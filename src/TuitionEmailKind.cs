/*
 * Four kinds of tuition email, visible only inside this assembly.
 */
namespace Dorravel.Workspace.App.Tuition;

internal enum TuitionEmailKind { BookingConfirmed, BookingCancelled, BookingRescheduled, Reminder }
