/*
 * Collects the fixed names used when reading questionnaire data: file names with their .xml or
 * .bin extension, relative paths built from them, and XML element and attribute names. The IO
 * helpers only concatenate strings, so they never check that a name is non-empty or free of
 * slashes. GTServerSentQstInfo.FromQstX and PatternBuilder.FromQstX pass the XML_ names to
 * XmlUtils, and NumberFormatTypes supplies bit flags. All members are const or static, so nothing
 * here holds state.
 */
namespace Soldebex.GT.QstX {
  internal sealed class Consts {

    /// <summary>
    /// Several constants share a value with another, such as SHEETS and XML_SHEETS; they are
    /// separate names, so editing one leaves the other unchanged.
    /// </summary>
    public sealed class IO {
      public const string XML_EXT = ".xml";
      public const string BIN_EXT = ".bin";

      public const string WORKBOOK = "workbook";
      public const string TABLES = "tables";
      public const string COMPONENTS = "components";
      public const string CONTAINERS = "containers";
      public const string SHEETS = "sheets";
      public const string SHEET = "sheet";
      public const string STYLES = "styles";
      public const string ANSWERS = "answers";
      /// <summary>
      /// xmlAnswer uses this as the file name when no pattern name is given, which gives
      /// "##root##.xml".
      /// </summary>
      public const string ROOT = "##root##";
      public const string ITEM = "item";
      public const string ITEMS = "items";
      public const string GTSERVERSENTINFO = "gtserverinfo";
      public const string INFOS = "##infos##";
      public const string MEDIAS = "medias";

      public const string XML_SHEETS = "sheets";
      public const string XML_SHEET = "sheet";
      public const string XML_NAME = "name";
      public const string XML_TRANSPOS = "transpos";
      public const string XML_TRANSPO = "transpo";
      public const string XML_COMPONENTS = "components";
      public const string XML_MULTITABS = "multitabs";
      public const string XML_MULTITAB = "multitab";
      public const string XML_PATTERNS = "patterns";
      public const string XML_PATTERN = "pattern";
      public const string XML_FORMATS = "formats";
      public const string XML_FORMAT = "format";
      public const string XML_ROWS = "rows";
      public const string XML_ROW = "row";

      public const string XML_D = "d";

      public const string XML_T = "t";

      public const string XML_H = "h";
      public const string XML_S = "s";
      public const string XML_I = "i";
      public const string XML_C = "c";
      public const string XML_Q = "q";
      public const string XML_R = "r";
      public const string XML_V = "v";
      public const string XML_F = "f";
      public const string XML_P = "p";
      public const string XML_A = "a";
      public const string XML_SEND = "send";
      public const string XML_ITEM = "item";
      public const string XML_CONSTRAINT = "constraint";
      public const string XML_TYPE = "type";
      public const string XML_MAXLENGTH = "maxlength";
      public const string XML_RANGE = "range";
      public const string XML_KEY = "key";
      public const string XML_PREVIEW = "preview";

      /// <summary>
      /// GTServerSentQstInfo reads these two as hexadecimal Int64 attributes.
      /// </summary>
      public const string XML_CSNTID = "csntId";
      public const string XML_QSNTID = "qsntId";
      public const string XML_REQUIRESVALIDATIONADDRESS = "RequiresValidationAddress";
      public const string XML_REPO = "repo";
      public const string XML_CONSOADDR = "ConsoAddr";
      public const string XML_SENTADDRESS = "sentaddress";
      public const string XML_DOCUMENTNAME = "DocumentName";
      public const string XML_URLPUBLICATION = "URLPublication";

      public const string XML_VERSION = "version";
      public const string XML_SENDMODE = "sendmode";
      /// <summary>
      /// Differs from XML_SENDMODE only in letter case; XML names are case-sensitive, so the two
      /// match different attributes.
      /// </summary>
      public const string XML_SENDMODE2 = "SendMode";
      public const string XML_TIMESTAMPGMT = "TimeStampGMT";
      public const string XML_WINUSER = "WinUser";
      public const string XML_WINDOMAIN = "WinDomain";
      public const string XML_WINVERSION = "WinVersion";
      public const string XML_EFFECTIVEADDRESS = "EffectiveAddress";
      public const string XML_COMMENT = "Comment";
      public const string XML_DRAFT = "Draft";
      public const string XML_USERCONNECTED = "UserConnected";

      public const string ANSWER_REP_PJ_NAME = "answer.xdat";
      public const string ANSWER_REP_SIGNED_PJ_NAME = "envdata.signed";

      /// <summary>
      /// Appends ".xml" without checking for an existing extension, so "a.xml" becomes "a.xml.xml".
      /// </summary>
      public static string AddXmlExt(string str) {
        return str + XML_EXT;
      }

      public static string xmlWorkbook() {
        return AddXmlExt(WORKBOOK);
      }
      public static string xmlStyles() {
        return AddXmlExt(STYLES);
      }
      public static string xmlTables() {
        return AddXmlExt(TABLES);
      }
      public static string xmlComponents() {
        return AddXmlExt(COMPONENTS);
      }
      public static string xmlContainers() {
        return AddXmlExt(CONTAINERS);
      }
      public static string xmlGtServerSentInfo() {
        return AddXmlExt(GTSERVERSENTINFO);
      }

      /// <summary>
      /// The index is written as given, so index 3 gives "sheets/sheet3.xml"; no offset is added.
      /// </summary>
      public static string xmlSheet(int index) {
        return "sheets/sheet" + index.ToString() + XML_EXT;
      }

      public static string xmlAnswerInfos() {
        return "answers/" + AddXmlExt(INFOS);
      }

      /// <summary>
      /// Builds an answer path from an optional MOname, an optional PBName and an item index. Both
      /// empty gives "answers/##root##.xml". Only PB "P" gives "answers/P.xml" and ignores idx. MO
      /// "M" with idx 2 nests under "answers/M/item2/", ending in "P.xml" when a PB is given and
      /// "##root##.xml" otherwise.
      /// </summary>
      public static string xmlAnswer(string MOname,string PBName,int idx) {
        bool hasMO = !string.IsNullOrEmpty(MOname);
        bool hasPB = !string.IsNullOrEmpty(PBName);
        string str = "answers/";
        if (!hasMO && !hasPB) {
          return str + AddXmlExt(ROOT);
        } else if (!hasMO) {
          return str + AddXmlExt(PBName);
        } else {
          str += MOname + "/item" + idx.ToString() + "/";
          if (hasPB)
            return str + AddXmlExt(PBName);
          else
            return str + AddXmlExt(ROOT);
        }
      }
      /// <summary>
      /// MOname is inserted unchecked, so "M" gives "answers/M/items.xml" and an empty name gives
      /// "answers//items.xml".
      /// </summary>
      public static string xmlMOItems(string MOname) {
        return "answers/" + MOname + "/" + AddXmlExt(ITEMS);
      }

      /// <summary>
      /// Index 4 gives "answers/medias/4.bin" when binExt is true and "answers/medias/4", with no
      /// extension, otherwise.
      /// </summary>
      public static string xmlAnswerMedia(int index,bool binExt) {
        string res = "answers/medias/" + index.ToString();
        if (binExt)
          res += BIN_EXT;
        return res;
      }

    }

    /// <summary>
    /// Every value except STD and DATETIME is a single bit, so values combine with | and are tested
    /// with &amp;. STD is 0 and sets no bit.
    /// </summary>
    public sealed class NumberFormatTypes {
      public const int STD = 0;
      public const int DEFINED = 1 << 0;
      public const int DATE = 1 << 1;
      public const int TIME = 1 << 2;
      /// <summary>
      /// DATE | TIME = 2 | 4 = 6, so a test with &amp; DATE or &amp; TIME is also true for
      /// DATETIME.
      /// </summary>
      public const int DATETIME = DATE | TIME;
      public const int CURRENCY = 1 << 3;
      public const int NUMBER = 1 << 4;
      public const int SCIENTIFIC = 1 << 5;
      public const int FRACTION = 1 << 6;
      public const int PERCENT = 1 << 7;
      public const int TEXT = 1 << 8;
    }

  }
}
