/*
 * Adds TuitionApp() to ErrorCodes; it ignores the receiver and returns one shared
 * TuitionAppErrorCodes instance.
 */
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.Tuition.Extensions;

public static class TuitionAppErrorCodeExtension
{
    private static readonly TuitionAppErrorCodes Codes = new();

    public static TuitionAppErrorCodes TuitionApp(this ErrorCodes ec) => Codes;
}
