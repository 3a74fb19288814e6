using System;
using Soldebex.GT.Database;
using System.Net.Mail;


namespace Soldebex.GT
{
    #region public enums

    /// <summary>
    /// Type de message
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Message de lancement d'un questionnaire
        /// </summary>
        QstSend,
        /// <summary>
        /// Réponse au premier envoi d'un questionnaire à un correspondant
        /// </summary>
        AnswerARFirst,
        /// <summary>
        /// Réponse aux relances d'envoi d'un questionnaire à un correspondant
        /// </summary>
        AnswerARNext,
        /// <summary>
        /// Message de refus de questionnaire car la campagne est close
        /// </summary>
        AnswerRefusedCampClosed,
        /// <summary>
        /// Message de fin de campagne
        /// </summary>
        EndCampaign,
        /// <summary>
        /// Mail pour relance répondant
        /// </summary>
        FollowUp,
        /// <summary>
        /// Message accompagnant un envoi de questionnaire sous forme de fichier Excel
        /// </summary>
        XLSSend,
        /// <summary>
        /// Message de refus de questionnaire car la diffusion est close
        /// </summary>
        AnswerRefusedQstClosed,
        /// <summary>
        /// Action en ligne de création de compte
        /// </summary>
        AccountCreated,
        /// <summary>
        /// Message au répondant lui indiquant que sa réponse a été validée
        /// </summary>
        AnswerValidated,
        /// <summary>
        /// Message au répondant lui indiquant que sa réponse a été invalidée
        /// </summary>
        AnswerInvalidated,
        /// <summary>
        /// Message au répondant lui indiquant que sa réponse a été enregistré en brouillon
        /// </summary>
        AnswerDraft
    }

    
    /// <summary>
    /// Determines an entry type in Script action
    /// </summary>
    public enum EntryType
    {
        /// <summary>
        /// The entry Type is an action
        /// </summary>
        Action,
        /// <summary>
        /// The entry Type is a polling
        /// </summary>
        Polling,
    }

    /// <summary>
    /// Type d'auto destinataire pour un message
    /// </summary>
    public enum MessageAutoTo
    {
        /// <summary>
        /// Destinataire auto est le correspondant
        /// </summary>
        Corresp,
        /// <summary>
        /// Destinataire auto est le répondant
        /// </summary>
        Answerer,
        /// <summary>
        /// Destinataire auto est le répondant et le correspondant
        /// </summary>
        Both,
        /// <summary>
        /// No description given; listed after Both.
        /// </summary>
        Overrided
    }

    /// <summary>
    /// Type d'auto CC pour un message
    /// </summary>
    public enum MessageAutoCC
    {
        /// <summary>
        /// Pas de CC Auto
        /// </summary>
        None,
        /// <summary>
        /// CC Auto est le correspondant
        /// </summary>
        Corresps,
        /// <summary>
        /// CC Auto est le répondant
        /// </summary>
        Answerers,
        /// <summary>
        /// CC Auto est le répondant et le correspondant
        /// </summary>
        Both
    }

    /// <summary>
    /// Etat d'une campagne
    /// </summary>
    public enum CampaignStatus
    {
        /// <summary>
        /// La campagne est ouverte
        /// </summary>
        Opened,
        /// <summary>
        /// La campagne est close, aucune réponse ne peut être fourni
        /// </summary>
        Closed
    }

    /// <summary>
    /// Validations des réponses
    /// </summary>
    public enum IntegrationValidationStatus
    {
        /// <summary>
        /// Order gives the numeric values 0 to 5, so keep new members at the end if these numbers
        /// are stored.
        /// </summary>
        None,
        Validated,
        Invalidated,
        But_Validated,
        But_Invalidated,
        But_Waiting
    }

    /// <summary>
    /// Type de jointures
    /// </summary>
    public enum JoinType
    {
        jtInner,
        jtLeftOuter,
        jtRightOuter,
        jtFullOuter
    }

    /// <summary>
    /// Valeurs de phase de publication
    /// </summary>
    [Flags]
    public enum PublicationFlags
    {
        None = 0,
        Refresh = 1,
        Publish = 2,
        Transmit = 8,
        SyncDesc = 16,
        SwitchToMailIfHTTPFailed = 32,
        // Ces 3 flags ne sont pas utilisés dans mainform, mais leur signification est portée par les possibilités de mode de distribition associés
        SyncDescAfterLoad = 64,
        SyncDescBeforeSend = 128,
        SyncFull=256
    }

    /// <summary>
    /// Format de restitution
    /// </summary>
    public enum RestitFormat
    {
        /// <summary>
        /// Numbering starts at 1, so PDF is 2 and 0 is no format.
        /// </summary>
        XLS = 1,
        PDF
    }

    /// <summary>
    /// Bit flags. Values 1 and 2 are not assigned.
    /// </summary>
    [Flags]
    public enum SecurityFlags
    {
        None = 0,
        Signed = 4,
        AnsCrypt = 8
    }

    /// <summary>
    /// Kept per kernel column and combined with |. DiffusionKernel writes the integer into the
    /// kernel XML, so these values are part of that format.
    /// </summary>
    [Flags]
    public enum ColumnUsage
    {
        cuNone = 0,
        cuEMail = 1,
        cuAxeDiffusion = 2,
        cuAddValidationAxis = 4,
        cuAddVisualisationAxis = 8,
        cuHasAccount = 16
    }

    public enum NotificationType
    {
        NEW_ANSWER,
        NEW_CAMPAIGN,
        VALIDATED_ANSWER,
        INVALIDATED_ANSWER,
        NEW_DRAFT,
        CLOSED_PUBLICATION,
        NEW_RESTITUTION,
        VALIDATED_ALL_ANSWERS,
        FOLLOW_UP
    }

    /// <summary>
    /// Determines whether the refusal of an answer is due to a questionnaire closing or not.
    /// </summary>
    public enum AnswerRefused
    {
        /// <summary>
        /// Answer
        /// </summary>
        No,
        /// <summary>
        /// Campaign Closed
        /// </summary>
        CampClosed,
        /// <summary>
        /// Diffusion Closed
        /// </summary>
        QstClosed,
    }

    /// <summary>
    /// No values are set, so the numbers follow declaration order.
    /// </summary>
    public enum ExportErrorFormat
    {
        eefNull,
        eefString,
        eefCode,
        eefStringOverride
    }

    public enum GtClientDisplayRefreshTab
    {
        /// <summary>
        /// The tabs are numbered 0 to 4. None is 256, out of that range.
        /// </summary>
        Models = 0,
        Actions = 1,
        Campaigns = 2,
        Historique = 3,
        Messages = 4,
        None = 256
    }

    /// <summary>
    /// Draft comes last, so the earlier values keep their numbers.
    /// </summary>
    public enum AnswerValidationStatus
    {
        None,
        Validated,
        Invalidated,
        Draft
    }

    public enum AutoSelectMode
    {
        /// <summary>
        /// None is -1, so 0 is a real mode, NoAnswers.
        /// </summary>
        None = -1,
        NoAnswers = 0,
        Pending = 1,
        Invalidated = 2
    }
    #endregion

    #region Interfaces
    /// <summary>
    /// Internal to this assembly. The Sent... members mirror the effective ones, so the values sent
    /// can be compared with those received.
    /// </summary>
    interface IAnswer
    {
        long QId { get; }
        long AId { get; }
        AxesValues SentKVValues { get; }
        AxesValues KVValues { get; }
        AxesValues SentRootExKVValues { get; }
        AxesValues RootExKVValues { get; }
        string SentAddress { get; }
        string EffectiveAddress { get; }
        string Comment { get; }
    }

    public interface IMessage
    {
        MessageType Type { get; }
        string Subject { get; }
        string BodyText { get; }
        string CC { get; }
        string BCC { get; }
        string ReplyTo { get; }
        MessageAutoTo AutoTo { get; }
        MessageAutoCC AutoCC { get; }
        MessageAutoCC AutoBCC { get; }
        /// <summary>
        /// Used with MessageAutoTo; the member names do not say how.
        /// </summary>
        string ToOverride { get; }
    }
    #endregion
}
