/*
 * Adds TuitionApp() to SuccessCodes; it ignores the receiver and returns one shared
 * TuitionAppSuccessCodes instance.
 */
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.Tuition.Extensions;

public static class TuitionAppSuccessCodeExtension
{
    private static readonly TuitionAppSuccessCodes Codes = new();

    public static TuitionAppSuccessCodes TuitionApp(this SuccessCodes sc) => Codes;
}
