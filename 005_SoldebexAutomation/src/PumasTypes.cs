/*
 * Declares the status, type and kind enumerations shared by the automation code, plus a struct
 * pairing a CNG key with a byte array.
 */
using System;
using System.Security.Cryptography;

namespace Soldebex.Automation
{
    public enum ActionStatus : int
    {
        // Status possibles d'une action lancement/restitution
        None = -3,
        /// <summary>
        /// The negative values -3 to -1 use the same names and numbers as in PollingStatus.
        /// </summary>
        WaitTimeOut = -2,
        WaitError = -1,
        Pending = 0,
        InProgress = 1,
        Terminated = 2,
        Error = 3,
        Prepared = 4,
        Diagnostic = 5,
        PartialyExecuted = 6
    }

    public enum PollingStatus
    {
        None = -3,
        WaitTimeOut = -2,
        WaitError = -1,
        /// <summary>
        /// Ok follows -1 implicitly, so Ok is 0, Stopped 1, Failed 2, Warning 3 and Running 4.
        /// </summary>
        Ok,
        Stopped,
        Failed,
        Warning,
        Running,
    }

    public enum ActionType
    {
        Lancement = 0,
        Integration,
        Restitution,
        Relance,
        Fermeture,
        SQL,
        RestitutionQst,
        LaunchRst,
        Combined,
        CreateUser,
        RemoveAnsRights
    }

    public enum EntryType
    {
        Invalid = -1,
        Action,
        Polling
    }

    public enum ModelType
    {
        Qst = 0,
        Xls               // Modele Excel
    }

    public enum AnswerRefusalStatus
    {
        None = 0,
        CampClosed,
        QstClosed
    }

    public enum AnswerValidationStatus
    {
        None = 0,
        Validated,
        Invalidated
    }

    /// <summary>
    /// Within this namespace this struct's name takes precedence over the framework ECDiffieHellman
    /// class imported by the using directive.
    /// </summary>
    public struct ECDiffieHellman
    {
        public CngKey privateKey;
        public Byte[] secret;
    }
}
