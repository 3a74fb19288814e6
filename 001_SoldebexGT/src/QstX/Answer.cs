using System;
using System.Globalization;
using System.IO;

namespace Soldebex.GT.QstX {
  /// <summary>
  /// One answered value of a component, as the package keeps it: the text of the value, the kind
  /// of value and, for numbers, how the number is shown. Attachments also carry their file bytes.
  /// </summary>
  /// <remarks>
  /// Values leave the questionnaire as CSV text, for the transposition and for the database. To
  /// keep their kind through the text, AppendFormatSuffix adds a suffix "##" and a code to the value
  /// ("S" text, "N" number, "D" date, "T" time, "DT" date and time, "E" error), for example
  /// "12.5##N" or "44196##D", and UnFormatValue turns such a text back into a typed value. Numbers
  /// and dates are written the en-US way; dates as OLE Automation numbers, as Excel keeps them.
  /// </remarks>
  public class Answer {
    /// <summary>
    /// Kind of value, attribute "t" of the &lt;v&gt; element; a &lt;v&gt; without it is a String.
    /// </summary>
    public enum ValueType {
      Empty = 0,
      Number = 1,
      String = 2,
      Error = 3
    }

    /// <summary>
    /// How a Number is shown, attribute "f" of the &lt;v&gt; element; a number without it is a
    /// plain Number. None is for values that are not numbers.
    /// </summary>
    public enum ValueNumberFormat {
      None = 0,
      Number = 1,
      Date = 2,
      Time = 3,
      DateTime = 4
    }

    private const string SUFFIX_MARK = "##";
    private const string SUFFIX_STRING = "S";
    private const string SUFFIX_NUMBER = "N";
    private const string SUFFIX_DATE = "D";
    private const string SUFFIX_TIME = "T";
    private const string SUFFIX_DATETIME = "DT";
    private const string SUFFIX_ERROR = "E";

    /// <summary>
    /// Excel's error values and their codes, in the same order.
    /// </summary>
    private static readonly string[] ERROR_TEXTS = { "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A" };
    private static readonly int[] ERROR_CODES = { 0, 7, 15, 23, 29, 36, 42 };

    private string m_Value;
    private ValueType m_Type = ValueType.Empty;
    private ValueNumberFormat m_Format = ValueNumberFormat.None;
    private MemoryStream m_Ressource;

    /// <summary>
    /// The answer store files the answer under its component's header, so the answer itself keeps
    /// no link to the component.
    /// </summary>
    public Answer(Component AComponent) {
    }

    /// <summary>
    /// The value with its kind appended, ready for a CSV cell.
    /// </summary>
    public string AppendFormatSuffix() {
      return AppendFormatSuffix(m_Value, m_Type, m_Format);
    }

    /// <summary>
    /// A missing or empty value gives an empty text whatever its kind, so that it reads back as
    /// null. A number's code follows its format; a number with no format is a plain number.
    /// </summary>
    public static string AppendFormatSuffix(string AValue, ValueType AType, ValueNumberFormat AFormat) {
      if (string.IsNullOrEmpty(AValue)) {
        return "";
      }
      string code;
      switch (AType) {
        case ValueType.Number:
          switch (AFormat) {
            case ValueNumberFormat.Date:
              code = SUFFIX_DATE;
              break;
            case ValueNumberFormat.Time:
              code = SUFFIX_TIME;
              break;
            case ValueNumberFormat.DateTime:
              code = SUFFIX_DATETIME;
              break;
            default:
              code = SUFFIX_NUMBER;
              break;
          }
          break;
        case ValueType.Error:
          code = SUFFIX_ERROR;
          break;
        case ValueType.Empty:
          return "";
        default:
          code = SUFFIX_STRING;
          break;
      }
      return AValue + SUFFIX_MARK + code;
    }

    /// <summary>
    /// A date with its time, for example a sending date, written as an answer of that kind would
    /// be.
    /// </summary>
    public static string AppendFormatSuffix(DateTime ADate) {
      return AppendFormatSuffix(ADate.ToOADate().ToString("R", Questionnaire.ENUSCultureInfo), ValueType.Number, ValueNumberFormat.DateTime);
    }

    /// <summary>
    /// Turns a CSV cell back into a value: text gives a string, a number a double, a date, time or
    /// date-time a DateTime (a date alone at midnight), and an error what AEEF asks for: null, its
    /// Excel text, its Excel code, or AErrorStringOverride. An empty cell gives null. A cell
    /// without a known suffix, such as an axis value written by the transposition, is returned as
    /// it is, and so is a number or date whose text cannot be read.
    /// </summary>
    public static object UnFormatValue(string AValue, ExportErrorFormat AEEF, string AErrorStringOverride) {
      if (string.IsNullOrEmpty(AValue)) {
        return null;
      }
      int idx = AValue.LastIndexOf(SUFFIX_MARK, StringComparison.Ordinal);
      if (idx < 0) {
        return AValue;
      }
      string raw = AValue.Substring(0, idx);
      string code = AValue.Substring(idx + SUFFIX_MARK.Length);
      switch (code) {
        case SUFFIX_STRING:
          return raw.Length == 0 ? null : raw;
        case SUFFIX_NUMBER:
          return raw.Length == 0 ? null : NumberValue(raw);
        case SUFFIX_DATE:
        case SUFFIX_TIME:
        case SUFFIX_DATETIME:
          return raw.Length == 0 ? null : DateValue(raw, code == SUFFIX_DATE);
        case SUFFIX_ERROR:
          return ErrorValue(raw, AEEF, AErrorStringOverride);
        default:
          return AValue;
      }
    }

    /// <summary>
    /// Same as UnFormatValue on this answer's own text, with errors giving null.
    /// </summary>
    public object ObjectValue() {
      return UnFormatValue(AppendFormatSuffix(), ExportErrorFormat.eefNull, null);
    }

    /// <summary>
    /// The en-US form is the one written; the current culture's is tried next for a cell that was
    /// rewritten on this machine.
    /// </summary>
    private static object NumberValue(string ARaw) {
      double d;
      if (double.TryParse(ARaw, NumberStyles.Float, Questionnaire.ENUSCultureInfo, out d) ||
          double.TryParse(ARaw, NumberStyles.Float, CultureInfo.CurrentCulture, out d)) {
        return d;
      }
      return ARaw;
    }

    /// <summary>
    /// An OLE Automation number first, then a date text in en-US, then in the current culture.
    /// </summary>
    private static object DateValue(string ARaw, bool ADateOnly) {
      DateTime date;
      double oaDate;
      if (double.TryParse(ARaw, NumberStyles.Float, Questionnaire.ENUSCultureInfo, out oaDate)) {
        try {
          date = DateTime.FromOADate(oaDate);
        } catch (ArgumentException) {
          return ARaw;
        }
      } else if (!DateTime.TryParse(ARaw, Questionnaire.ENUSCultureInfo, DateTimeStyles.None, out date) &&
                 !DateTime.TryParse(ARaw, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)) {
        return ARaw;
      }
      return ADateOnly ? date.Date : date;
    }

    /// <summary>
    /// An error is kept either as its Excel text, "#DIV/0!", or as its code, "7"; both are read.
    /// </summary>
    private static object ErrorValue(string ARaw, ExportErrorFormat AEEF, string AErrorStringOverride) {
      int pos = Array.IndexOf(ERROR_TEXTS, ARaw);
      int code;
      if (pos < 0 && int.TryParse(ARaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out code)) {
        pos = Array.IndexOf(ERROR_CODES, code);
      }
      switch (AEEF) {
        case ExportErrorFormat.eefString:
          return pos >= 0 ? ERROR_TEXTS[pos] : ARaw;
        case ExportErrorFormat.eefCode:
          if (pos >= 0) {
            return ERROR_CODES[pos];
          }
          return ARaw;
        case ExportErrorFormat.eefStringOverride:
          return AErrorStringOverride;
        default:
          return null;
      }
    }

    public string Value {
      get {
        return m_Value;
      }
      set {
        m_Value = value;
      }
    }

    public ValueType Type {
      get {
        return m_Type;
      }
      set {
        m_Type = value;
      }
    }

    public ValueNumberFormat Format {
      get {
        return m_Format;
      }
      set {
        m_Format = value;
      }
    }

    /// <summary>
    /// The bytes of an attached file, read from the package only when attachments are asked for;
    /// null otherwise.
    /// </summary>
    public MemoryStream Ressource {
      get {
        return m_Ressource;
      }
      set {
        m_Ressource = value;
      }
    }
  }
}
