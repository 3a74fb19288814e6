using System;
using System.Globalization;
using System.Xml.Linq;

namespace Soldebex.GT.QstX {
  /// <summary>
  /// What the answering side wrote about an answer: when and how it was sent, from which Windows
  /// session and address, and whether it is a draft. Filled from the package by FromQstX.
  /// </summary>
  public class AnswerInfo {
    private DateTime m_TimeStampGMT;
    private string m_EffectiveAddress;
    private bool m_Draft;
    private string m_AnswerComment;
    private string m_AnswerVersion;
    private string m_WinUser;
    private string m_WinDomain;
    private string m_WinVersion;
    private QstSendMode m_SendMode;
    private bool m_UserConnected;

    public AnswerInfo() {
    }

    internal void Clear() {
      m_TimeStampGMT = DateTime.MinValue;
      m_EffectiveAddress = null;
      m_Draft = false;
      m_AnswerComment = null;
      m_AnswerVersion = null;
      m_WinUser = null;
      m_WinDomain = null;
      m_WinVersion = null;
      m_SendMode = QstSendMode.Mail;
      m_UserConnected = false;
    }

    /// <summary>
    /// A value is looked for first as an attribute of the element, then as a child element of the
    /// same name, so both ways of writing it are read. Null when it is in neither.
    /// </summary>
    private static string ReadValue(XElement AElt, string AName) {
      string value = XmlUtils.ReadXmlAttrStr(AElt, AName);
      if (value == null) {
        value = XmlUtils.ReadXmlEltStr(AElt, AName);
      }
      return value;
    }

    /// <summary>
    /// Flags are written as 0/1 by the answering side; "true" and "false" are read too. Anything
    /// else, or nothing, is false.
    /// </summary>
    private static bool ReadFlag(XElement AElt, string AName) {
      string value = ReadValue(AElt, AName);
      if (string.IsNullOrEmpty(value)) {
        return false;
      }
      int intValue;
      if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue)) {
        return intValue != 0;
      }
      bool boolValue;
      return bool.TryParse(value, out boolValue) && boolValue;
    }

    /// <summary>
    /// The time stamp is in GMT: a text date without zone is taken as UTC, a date with a zone is
    /// converted to UTC, and a bare number is read as an OLE Automation date, the way Excel keeps
    /// dates. The result is always of kind Utc, or DateTime.MinValue when missing or unreadable.
    /// </summary>
    private static DateTime ReadTimeStamp(XElement AElt, string AName) {
      string value = ReadValue(AElt, AName);
      if (string.IsNullOrEmpty(value)) {
        return DateTime.MinValue;
      }
      double oaDate;
      if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out oaDate)) {
        return DateTime.SpecifyKind(DateTime.FromOADate(oaDate), DateTimeKind.Utc);
      }
      DateTime date;
      if (DateTime.TryParse(value, Questionnaire.ENUSCultureInfo, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date)) {
        return DateTime.SpecifyKind(date, DateTimeKind.Utc);
      }
      return DateTime.MinValue;
    }

    /// <summary>
    /// Older packages name the send mode "sendmode", newer ones "SendMode"; the older name wins when
    /// both are there. The mode is its number in QstSendMode or its name; otherwise Mail.
    /// </summary>
    private static QstSendMode ReadSendMode(XElement AElt) {
      string value = ReadValue(AElt, Consts.IO.XML_SENDMODE);
      if (value == null) {
        value = ReadValue(AElt, Consts.IO.XML_SENDMODE2);
      }
      if (string.IsNullOrEmpty(value)) {
        return QstSendMode.Mail;
      }
      int intValue;
      if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue)) {
        return Enum.IsDefined(typeof(QstSendMode), intValue) ? (QstSendMode)intValue : QstSendMode.Mail;
      }
      QstSendMode mode;
      if (Enum.TryParse(value, true, out mode)) {
        return mode;
      }
      return QstSendMode.Mail;
    }

    /// <summary>
    /// Clears first, so that anything missing from this element keeps its empty value rather than
    /// one from an earlier load.
    /// </summary>
    internal void FromQstX(XElement AElt) {
      Clear();
      m_AnswerVersion = ReadValue(AElt, Consts.IO.XML_VERSION);
      m_SendMode = ReadSendMode(AElt);
      m_TimeStampGMT = ReadTimeStamp(AElt, Consts.IO.XML_TIMESTAMPGMT);
      m_WinUser = ReadValue(AElt, Consts.IO.XML_WINUSER);
      m_WinDomain = ReadValue(AElt, Consts.IO.XML_WINDOMAIN);
      m_WinVersion = ReadValue(AElt, Consts.IO.XML_WINVERSION);
      m_EffectiveAddress = ReadValue(AElt, Consts.IO.XML_EFFECTIVEADDRESS);
      m_AnswerComment = ReadValue(AElt, Consts.IO.XML_COMMENT);
      m_Draft = ReadFlag(AElt, Consts.IO.XML_DRAFT);
      m_UserConnected = ReadFlag(AElt, Consts.IO.XML_USERCONNECTED);
    }

    public DateTime TimeStampGMT {
      get {
        return m_TimeStampGMT;
      }
    }

    public string EffectiveAddress {
      get {
        return m_EffectiveAddress;
      }
    }

    public bool Draft {
      get {
        return m_Draft;
      }
    }

    public string AnswerComment {
      get {
        return m_AnswerComment;
      }
    }

    public string AnswerVersion {
      get {
        return m_AnswerVersion;
      }
    }

    public string WinUser {
      get {
        return m_WinUser;
      }
    }

    public string WinDomain {
      get {
        return m_WinDomain;
      }
    }

    public string WinVersion {
      get {
        return m_WinVersion;
      }
    }

    public QstSendMode SendMode {
      get {
        return m_SendMode;
      }
    }

    /// <summary>
    /// The answering side's "UserConnected" flag, as written in the package.
    /// </summary>
    public bool UserConnected {
      get {
        return m_UserConnected;
      }
    }
  }
}
