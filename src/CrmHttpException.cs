/*
 * Exception carrying the failing HTTP status code beside its message.
 */
using System;

public sealed class CrmHttpException : Exception {
    /// <summary>
    /// Assigned only by the constructor; readonly afterwards.
    /// </summary>
    public readonly int Status;
    public CrmHttpException(int status, string message) : base(message) {
        Status = status;
    }
}
