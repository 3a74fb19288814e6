/*
 * Declares mail delivery settings: combinable notification flags, a message priority and an
 * internal transfer encoding.
 */
using System;

namespace Soldebex.GT.SMTP
{
    /// <summary>
    /// Members combine bitwise; for example, OnSuccess | OnFailure is 3.
    /// </summary>
    [Flags]
    public enum SecureDeliveryNotificationOptions
    {
        Delay = 4,
        Never = 134217728,
        None = 0,
        OnFailure = 2,
        OnSuccess = 1
    }

    public enum SecureMailPriority
    {
        Normal,
        Low,
        High
    }

    internal enum SecureTransferEncoding
    {
        QuotedPrintable,
        Base64,
        SevenBit
    }
}
