namespace Soldebex.GT.Actions
{
    /// <summary>
    /// Numbering starts at 1, so default(SoldebexColumn) is 0 and matches no named column.
    /// </summary>
    public enum SoldebexColumn
    {
        AnswerVersion = 1,
        DateEnvoiUTC = 2,
        DateRecepUTC = 3,
        ValidationStatus = 4,
        ValidationComment = 5,
        ValidationDateUTC = 6,
        Validator = 7,
        DateArrete = 8,
        WinUser = 9,
        WinDomain = 10,
        WinVersion = 11,
        EffectiveAddress = 12,
        DateActionUTC = 13,
        SendMode = 14,
        AnswerComment = 15,
        ConnectedUser = 16
    }

    /// <summary>
    /// Export mode
    /// </summary>
    public enum ExportMode { emLastByAxes, emAll }
}
