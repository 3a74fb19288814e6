/*
 * Packs a 1-based cell column and row into one uint, with the column in the low 12 bits and the
 * row in the high 20, and converts to and from text references such as "$B$12". A packed value of
 * 0 serves as the null point. Rect builds its ranges from two of these.
 */
using System;

namespace Soldebex.GT.QstX {
  public struct Point : IEquatable<Point> {

    public const int COL_BITS = 12; // 4096
    public const int ROW_BITS = 20; // 1048576
    public const int MAX_COLS = (1 << COL_BITS) - 1; // 4095
    public const int MAX_ROWS = (1 << ROW_BITS) - 1; // 1048575
    private const uint COL_MASK = MAX_COLS;
    private const uint NOT_COL_MASK = ~COL_MASK;

    /// <summary>
    /// Column 3, row 5 packs to 5 &lt;&lt; 12 | 3 = 20483.
    /// </summary>
    private uint m_Data;

    private int getCol() {
      return (int)(m_Data & COL_MASK);
    }
    private int getRow() {
      return (int)(m_Data >> COL_BITS);
    }

    /// <summary>
    /// Masks the value to 12 bits, so 4096 wraps to column 0; the row bits are kept.
    /// </summary>
    private void setCol(int ACol) {
      m_Data = (m_Data & NOT_COL_MASK) | (uint)(ACol & MAX_COLS);
    }
    private void setRow(int ARow) {
      m_Data = (m_Data & COL_MASK) | (uint)(ARow << COL_BITS);
    }

    private static bool isAZaz(char ch) {
      return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');
    }

    /// <summary>
    /// Reads letters in bijective base 26: "A" is 1, "Z" is 26 and "AA" is 27. Any result above
    /// 4095, such as "ZZZ" reaching 18278, returns 4096 as an out-of-range mark. Seven or more
    /// letters return that mark at once.
    /// </summary>
    private static int DecodeColumnLabelText(string AStrColumn) {
      if (AStrColumn.Length >= 7) {
        return MAX_COLS + 1;
      }
      int result = 0;
      for (int idx = 0; idx < AStrColumn.Length; idx++) {
        char ch = char.ToUpperInvariant(AStrColumn[idx]);
        if (!isAZaz(ch)) {
          throw new Exception("DecodeColumnLabelText: invalid call");
        }
        result = 26 * result + (1 + (ch - 'A'));
        if (result > MAX_COLS) {
          return MAX_COLS + 1;
        }
      }
      return result;
    }

    public Point(int ACol, int ARow) {
      m_Data = (uint)(ACol & COL_MASK) | (uint)(ARow << COL_BITS);
    }

    public static bool isValid(int ACol, int ARow) {
      return ACol >= 1 && ARow >= 1 && ACol <= MAX_COLS && ARow <= MAX_ROWS;
    }

    public bool Equals(Point other) {
      return m_Data == other.m_Data;
    }
    public override int GetHashCode() {
      return getCol() + (83 * getRow());
    }

    /// <summary>
    /// Accepts an optional $, then letters, then an optional $, then an integer row, so "$B$12"
    /// gives column 2 and row 12 with both flags set. Text with no digits fails in TryParse. APoint
    /// is filled before the row range check, so it holds a value even when the result is false.
    /// </summary>
    public static bool DecodeCellRef(string AStr, out Point APoint, out bool AFixedCol, out bool AFixedRow) {
      APoint = default(Point);
      AFixedCol = AFixedRow = false;

      int col = 0;
      int row = 0;
      if (string.IsNullOrEmpty(AStr) || AStr.Length < 2) {
        return false;
      }
      int curpos = 0;
      if (AStr[curpos] == '$') {
        AFixedCol = true;
        curpos++;
      }
      string sCol = "";
      for (int idx = curpos; idx < AStr.Length; idx++) {
        char ch = AStr[idx];
        if (isAZaz(ch)) {
          sCol += ch.ToString();
        } else {
          curpos = idx;
          break;
        }
      }
      if (string.IsNullOrEmpty(sCol)) {
        return false;
      }
      col = DecodeColumnLabelText(sCol);
      if (col > MAX_COLS) {
        return false;
      }
      if (AStr[curpos] == '$') {
        AFixedRow = true;
        curpos++;
      }
      string sRow = AStr.Substring(curpos);
      if (!int.TryParse(sRow, out row)) {
        return false;
      }
      APoint = new Point(col, row);
      return row >= 1 && row <= MAX_ROWS;
    }

    /// <summary>
    /// Inverse of DecodeColumnLabelText: for 27, the loop subtracts the 26 one-letter labels, sets
    /// div to 2 and leaves 0, which yields "AA". Columns below 1 give an empty string.
    /// </summary>
    public static string ColumnLabelText(int ACol) {
      int column = ACol - 1;
      if (column < 0) {
        return "";
      }
      int div = 1;
      int subtractor = 0;
      int current = 26;
      while (column >= current + subtractor) {
        subtractor += current;
        current *= 26;
        div++;
      }
      column -= subtractor;
      string result = "";
      while (div != 0) {
        result = ((char)('A' + column % 26)).ToString() + result;
        div--;
        column /= 26;
      }
      return result;
    }

    public static string CellName(int ACol, int ARow, bool AFixedCol, bool AFixedRow) {
      string res;
      if (AFixedCol) {
        res = "$";
      } else {
        res = "";
      }
      res += ColumnLabelText(ACol);
      if (AFixedRow) {
        res += "$";
      }
      res += ARow.ToString();
      return res;
    }

    /// <summary>
    /// Only column 0 with row 0 is null, and isValid rejects that point anyway.
    /// </summary>
    public bool isNull() {
      return m_Data == 0u;
    }
    public void setNull() {
      m_Data = 0u;
    }

    public int Col {
      get {
        return getCol();
      }
      set {
        setCol(value);
      }
    }
    public int Row {
      get {
        return getRow();
      }
      set {
        setRow(value);
      }
    }
    public uint Data {
      get {
        return m_Data;
      }
    }
  }
}
