/*
 * Turns an exception into a localized user message, matching the most specific handled type first
 * and falling back to a generic text.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ShortcutRemover.App.Services;

public static class UserErrorFormatter
{
    public static string Format(Exception exception)
    {
        // Checked first because only this message carries the actual and allowed lengths.
        if (exception is ScheduledTaskCommandTooLongException tooLong)
        {
            return LocalizationService.Format("ScheduleTaskCommandTooLong", tooLong.ActualLength, tooLong.MaximumLength);
        }

        // Arms run in order: file and directory not found precede IOException, whose subclasses
        // they are, and subclasses of the listed types take their base's key.
        var key = exception switch
        {
            OperationCanceledException => "ErrorCanceled",
            UnauthorizedAccessException => "ErrorAccessDenied",
            FileNotFoundException or DirectoryNotFoundException => "ErrorItemMissing",
            InvalidDataException => "ErrorIntegrity",
            InvalidOperationException => "ErrorSafetyConstraint",
            COMException => "ErrorShortcutRead",
            System.ComponentModel.Win32Exception => "ErrorWindowsOperation",
            IOException => "ErrorFileOperation",
            _ => "ErrorUnexpected"
        };
        return LocalizationService.Get(key);
    }
}
