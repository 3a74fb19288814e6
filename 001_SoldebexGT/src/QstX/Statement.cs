/*
 * Declares the enums and flags for statements: answer modes, column data types, component kinds,
 * send modes and per-side fixed-edge settings.
 */
namespace Soldebex.GT.QstX
{
    public enum AnswerMode
    {
        None = 0,
        AnswerInfo = 1,
        RootNoAttach = 2,
        Branch = 3,
        Complete = 4
    }

    public enum ColumnType
    {
        ctVarChar,
        ctInteger,
        ctDouble,
        ctDate,
        ctTime,
        ctDateTime,
        ctBoolean
    }

    /// <summary>
    /// Each member has an explicit value in no sequential order; default(ComponentType) is 0 and
    /// matches no member.
    /// </summary>
    public enum ComponentType
    {
        edit = 101,
        combo = 99,
        check = 107,
        radio = 114,
        control = 111,
        date = 100,
        time = 116,
        hyperlink = 104,
        attachment = 97,
        scrollbar = 115
    }

    /// <summary>
    /// Holds one flag for each side of a rectangle.
    /// </summary>
    public struct FixedRectAttr
    {
        public bool Left;
        public bool Top;
        public bool Right;
        public bool Bottom;
    }

    public enum QstSendMode
    {
        Mail, HTTP
    }
}
