/*
 * Stores a cell range as two packed Points with inclusive bounds, parses references such as
 * "A1:C3", and answers size and containment queries. A rect counts as null when either corner is
 * null or when its width or height is not positive.
 */
using System;

namespace Soldebex.GT.QstX {
  public struct Rect : IEquatable<Rect> {

    public Point TopLeft, BottomRight;

    public Rect(int ALeft, int ATop, int ARight, int ABottom) {
      TopLeft = new Point(ALeft, ATop);
      BottomRight = new Point(ARight, ABottom);
    }

    /// <summary>
    /// Orders the corners so that Left &lt;= Right and Top &lt;= Bottom. Rect is a struct, so
    /// calling this on a copy leaves the original unchanged.
    /// </summary>
    public void setNormalized(int ALeft, int ATop, int ARight, int ABottom) {
      Left = Math.Min(ALeft, ARight);
      Right = Math.Max(ALeft, ARight);
      Top = Math.Min(ATop, ABottom);
      Bottom = Math.Max(ATop, ABottom);
    }

    public bool Equals(Rect other) {
      return TopLeft.Equals(other.TopLeft) && BottomRight.Equals(other.BottomRight);
    }

    /// <summary>
    /// The corners are stored as written, not normalized, so "D5:B2" gives a width of 2 - 4 + 1 =
    /// -1 and isNull returns true.
    /// </summary>
    public static bool DecodeRangeRef(string AStr, out Rect ARect, out FixedRectAttr AAttr) {
      ARect = default(Rect);
      AAttr = default(FixedRectAttr);
      if (string.IsNullOrEmpty(AStr)) {
        return false;
      }
      int idxColon = AStr.IndexOf(':');
      if (idxColon < 0) {
        return false;
      }
      // Both halves must parse, for example "B2:D5". The second half writes its fixed-row flag
      // into AAttr.Bottom.
      return Point.DecodeCellRef(AStr.Substring(0, idxColon), out ARect.TopLeft, out AAttr.Left, out AAttr.Top) && Point.DecodeCellRef(AStr.Substring(idxColon + 1), out ARect.BottomRight, out AAttr.Right, out AAttr.Bottom);
    }

    public void setNull() {
      TopLeft.setNull();
      BottomRight.setNull();
    }
    public bool isNull() {
      return TopLeft.isNull() || BottomRight.isNull() || this.Width() <= 0 || this.Height() <= 0;
    }
    public bool isPoint() {
      return TopLeft.Equals(BottomRight);
    }
    /// <summary>
    /// Bounds are inclusive: "A1:C1" has a width of 3 - 1 + 1 = 3 and a height of 1.
    /// </summary>
    public int Width() {
      return Right - Left + 1;
    }
    public int Height() {
      return Bottom - Top + 1;
    }
    public bool Contains(Point APoint) {
      return APoint.Col >= Left && APoint.Col <= Right && APoint.Row >= Top && APoint.Row <= Bottom;
    }

    public int Left {
      get {
        return TopLeft.Col;
      }
      set {
        TopLeft.Col = value;
      }
    }
    public int Right {
      get {
        return BottomRight.Col;
      }
      set {
        BottomRight.Col = value;
      }
    }
    public int Top {
      get {
        return TopLeft.Row;
      }
      set {
        TopLeft.Row = value;
      }
    }
    public int Bottom {
      get {
        return BottomRight.Row;
      }
      set {
        BottomRight.Row = value;
      }
    }
  }
}
