/*
 * Converts between field values and delimited text. ToCsvString quotes and joins fields for
 * writing, and ParseCsvLine splits one logical line back into fields. Csv<T> adds a buffered file
 * reader: ReadLine gathers a record across physical lines while inside quotes, then hands it to
 * ParseCsvLine. The stream, buffer and end-of-file flag are instance fields, so one Csv<T> reads
 * one file at a time. The calling order is ReadFirstRecord to open the file and read the header,
 * ReadNextRecord repeatedly, and EndRead to release the file.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;

namespace Soldebex.GT
{
	public static class CsvUtils
	{
		public const string CSV_EXT = ".csv";
		public const char DEF_QUOTECHAR = '\"';

		#region Methods

		public static Encoding GetDefaultSaveEncoding()
			{ return Encoding.UTF8; }

		#region GetValue
		
		/// <summary>
		/// Returns the value unchanged unless it holds the delimiter, the quote char or a control
		/// character. Otherwise line breaks become LF, each quote is doubled and the whole is
		/// wrapped in quotes. For example, with ',' and '"', the text say "hi" becomes "say
		/// ""hi""", while a;b passes through as is.
		/// </summary>
		public static string ToCsvString(string AString, char ACsvDelimiter, char AQuoteChar)
		{
			bool containsProblemChar = false;
			foreach(char c in AString)
				if((c == ACsvDelimiter) || (c == AQuoteChar) || Char.IsControl(c))
				{
					containsProblemChar = true;
					break;
				}

			if(!containsProblemChar)
				return AString;

			StringBuilder builder = new StringBuilder(AString);
			
			// CRLF is replaced before a lone CR so that one line break does not turn into two LFs.
			builder.Replace("\r\n", "\n");
			builder.Replace('\r', '\n');
			
			string stQuote = AQuoteChar.ToString();
			// Doubling the quote is what lets ParseCsvLine and ReadLine tell an embedded quote
			// from the closing one.
			builder.Replace(stQuote, stQuote+stQuote);

			return builder.Insert(0, AQuoteChar).Append(AQuoteChar).ToString();
		}

		public static string ToCsvString(string[] ALine)
			{ return ToCsvString(ALine, ListSeparator(), '\"'); }

		/// <summary>
		/// The delimiter goes only between fields, so an empty array gives an empty string and a
		/// single field gets no delimiter.
		/// </summary>
		public static string ToCsvString(string[] ALine, char ACsvDelimiter, char AQuoteChar)
		{
			StringBuilder builder = new StringBuilder();
			for(int i = 0; i < ALine.Length; i++)
			{
				builder.Append(ToCsvString(ALine[i], ACsvDelimiter, AQuoteChar));
				if(i < ALine.Length-1)
					builder.Append(ACsvDelimiter);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Unquoted fields run to the next delimiter. A quoted field runs to a quote followed by
		/// the delimiter or the line end; after any other inner quote, the following character is
		/// kept, so a doubled quote yields one quote. Trace for a,"b""c",d: "a" ends at index 1 and
		/// the quote at 2 opens a field. "b" is read up to the quote at 4, index 5 adds one quote,
		/// and "c" closes before the comma at 8. Then "d" runs to the end, giving a, b"c and d.
		/// </summary>
		public static List<string> ParseCsvLine(string ALine, char ACsvDelimiter, char AQuoteChar)
		{
			List<string> result = new List<string>();
			bool inQuote = false;
			int charCount = ALine.Length;
			StringBuilder builder = new StringBuilder();
			for(int i = 0; i < charCount; i++)
			{
				if((ALine[i] == AQuoteChar) && !inQuote)
				{
					inQuote = true;
					// Skips the opening quote and resets the builder so text from an earlier
					// quoted field does not leak in.
					i++;
					builder.Length = 0;
				}

				if(inQuote)
				{
					int iNext = ALine.IndexOf(AQuoteChar, i);
					// An opening quote with no closing quote ends parsing; the fields found so far
					// are returned and the open field is dropped.
					if(iNext < 0)
						return result;

					builder.Append(ALine.Substring(i, iNext-i));

					if((iNext == charCount-1) || (ALine[iNext+1] == ACsvDelimiter))
					{
						// end of quote and field
						result.Add(builder.ToString());

						inQuote = false;
						// A closing quote followed by a delimiter that ends the line, as in "x",
						// means one more empty field follows.
						if((iNext != charCount-1) && ((iNext+2) > (charCount-1)))
							result.Add("");
					}
					else
					{
						if(iNext+1 < charCount)
							builder.Append(ALine[iNext+1]);
						else
							builder.Append(AQuoteChar);
					}

					// Points at the character after the quote; the loop increment then steps past
					// it, whether it is the delimiter or the kept character.
					i = iNext+1;
				}
				else
				{
					int iNext = ALine.IndexOf(ACsvDelimiter, i);
					if(iNext < 0)
					{
						// end of line
						result.Add(ALine.Substring(i, charCount - i));
						i = charCount;
					}
					else
					{
						result.Add(ALine.Substring(i, iNext-i));

						// Leaves i on the delimiter so the loop increment steps over it; a
						// delimiter as the last character adds a trailing empty field, so a, gives
						// a and an empty string.
						i = iNext; // => idx++
						if((i+1) >= charCount)
							result.Add("");
					}
				}
			}

			// Keeps a quoted field still being built when the line ran out, such as one ending in
			// a doubled quote at the very end.
			if(inQuote && (builder.Length > 0))
				result.Add(builder.ToString());

			return result;
		}

		/// <summary>
		/// The header comes from the reader's column names and each remaining row becomes a line,
		/// with database nulls turned into empty strings. The reader is read to its end but not
		/// closed here.
		/// </summary>
		public static CsvLineOrganized<object> CsvFromReader(DbDataReader AReader)
		{
			List<string> header = new List<string>();
			for(int i = 0; i < AReader.FieldCount; i++)
				header.Add(AReader.GetName(i));
			CsvLineOrganized<object> csvOrga = new CsvLineOrganized<object>(header, true);

			while(AReader.Read())
			{
				List<object> line = new List<object>();
				for(int i = 0; i < AReader.FieldCount; i++)
				{
					object val = AReader.GetValue(i);
					if(Convert.IsDBNull(val))
						val = "";
					line.Add(val);
				}

				csvOrga.AddLine(line, "");
			}
			return csvOrga;
		}

		/// <summary>
		/// Both the list separator and the decimal separator must be exactly one character,
		/// otherwise this throws. When the two are equal, the list separator is swapped so numbers
		/// stay intact: ',' for both gives ';', and ';' for both gives ','. A warning is then
		/// logged through GTEnvironment.
		/// </summary>
		public static char ListSeparator()
		{
			char listSeparator;
			string lsSpec = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
			if(lsSpec.Length == 1)
				listSeparator = lsSpec[0];
			else
				throw new Exception(string.Format("Invalid list separator {0}", lsSpec));

			string dsSpec = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
			char decimalSeparator;

			if(dsSpec.Length == 1)
				decimalSeparator = dsSpec[0];
			else
				throw new Exception(string.Format("Invalid decimal separator {0}", dsSpec));

			if(listSeparator == decimalSeparator)
			{
				if(decimalSeparator != ';')
					listSeparator = ';';
				else
					listSeparator = ',';

				GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning,
					"Decimal separator '{0}' equals list separator '{0}' => list separator changed to '{1}'",
					decimalSeparator, listSeparator);
			}

			return listSeparator;
		}

		#endregion GetValue
		#endregion Methods
	}

	public abstract partial class Csv<T>
	{
		/// <summary>
		/// Column name to index map; the comparer chosen in the constructor decides whether lookups
		/// ignore case.
		/// </summary>
		protected readonly Dictionary<string, int> m_ColIndexes;
		protected readonly StringComparer m_ColComparer;

		protected bool m_ColumnCaseSensitive = true;
	
		#region Abstract methods
		public abstract void SaveToFile(string AFileName,
			CultureInfo ACultureInfo, Encoding AEncoding, char ACsvDelimiter, char AQuoteChar);
		public abstract string GetColumnNameAt(int ACol);
		public abstract T GetValueAt(int ACol, int ARow);
		public abstract void LoadFromFile(string AFileName, char ACsvDelimiter, char AQuoteChar);
		#endregion Abstract methods

		#region CsvReader
		/// <summary>
		/// Up to BUFF_SIZE characters are read per refill; m_BufPos is the next unread one and
		/// m_BufRead is how many the last refill returned.
		/// </summary>
		private const int BUFF_SIZE = 4096;
		private char[] m_ReadBuffer = new char[BUFF_SIZE];
		private StreamReader m_Reader = null;
		private int m_BufRead = 0;
		private int m_BufPos = 0;
		private bool m_EOF = false;
		private char m_CsvDelimiter;
		private char m_QuoteChar;

		/// <summary>
		/// Closes any earlier stream and resets the buffer first, and returns false rather than
		/// throwing when the file cannot be opened. A byte order mark, when present, overrides
		/// Encoding.Default.
		/// </summary>
		private bool OpenReader(string AFileName)
		{
			CloseReader();
			try
			{
				m_Reader = new StreamReader(AFileName, Encoding.Default, true);
				return true;
			}
			catch
			{
				// file not loaded
				m_Reader = null;
				return false;
			}
		}

		/// <summary>
		/// Returns true at end of data, with AChar set to '\0', and false when AChar holds a real
		/// character. The buffer is refilled only after all its characters have been handed out.
		/// </summary>
		private bool GetNextChar(out char AChar)
		{
			if(m_BufPos >= m_BufRead)
			{
				// need more data from file
				m_BufRead = m_Reader.Read(m_ReadBuffer, 0, m_ReadBuffer.Length);
				if(m_BufRead == 0)
				{
					AChar = '\0';
					return true;
				}
				m_BufPos = 0;
			}

			AChar = m_ReadBuffer[m_BufPos];
			m_BufPos++;

			return false;
		}

		private void CloseReader()
		{
			if(m_Reader != null)
			{
				m_Reader.Dispose();
				m_Reader = null;
			}
			m_BufPos = 0;
			m_BufRead = 0;
			m_EOF = false;

		}

		/// <summary>
		/// Quote chars stay in the result for ParseCsvLine to interpret. CRs inside quotes are
		/// dropped, so an embedded CRLF becomes LF, while outside quotes an LF or CRLF ends the
		/// record. At end of data, the text read so far is returned and m_EOF stays set.
		/// </summary>
		private string ReadLine()
		{
			StringBuilder builder = new StringBuilder("");
			bool inQuote = false;
			while(!m_EOF)
			{
				char c;
				m_EOF = GetNextChar(out c);
				if(m_EOF)
					break;

				if((c == m_QuoteChar) && !inQuote)
				{
					// quote on: add quote char
					inQuote = true;
					builder.Append(c);
				}
				else if(inQuote)
				{
					// inquote, add until closing quote
					if(c != '\r')
						builder.Append(c);

					// A second quote right after this one is an escaped quote and keeps the field
					// open; any other character closes it.
					if(c == m_QuoteChar)
					{
						// possible end of quote
						m_EOF = GetNextChar(out c);
						if(m_EOF)
							break;

						// An LF right after the closing quote ends the record, as CRLF does below
						// (WriteLine writes LF alone on Mono).
						if(c == '\n')
							break;

						if(c != '\r')
							builder.Append(c);

						if(c != m_QuoteChar)
						{
							inQuote = false;
						}
					}
				}
				else
				{
					// Outside quotes, a CR must be followed by LF, otherwise ECsvException is
					// thrown.
					if((c == '\r') || (c == '\n'))
					{
						if(c != '\r')
							break;

						m_EOF = GetNextChar(out c);
						if(c == '\n')
							break;

						throw new ECsvException("Missing LF at end of line");
					}

					builder.Append(c);
				}
			}

			return builder.ToString();
		}

		/// <summary>
		/// Stores the delimiter and quote char that later ReadNextRecord calls use. Returns false
		/// when the file cannot be opened, the first record is empty, or end of data was met while
		/// reading it.
		/// </summary>
		protected bool ReadFirstRecord(string AFileName,
			char ACsvDelimiter, char AQuoteChar,
			out List<string> ARecord)
		{
			ARecord = null;
			if(!OpenReader(AFileName))
				return false;

			m_QuoteChar = AQuoteChar;
			m_CsvDelimiter = ACsvDelimiter;

			bool empty;
			if(!ReadNextRecord(out ARecord, out empty))
				return false;

			if(empty)
				return false;

			return true;
		}

		/// <summary>
		/// ARecord stays null for an empty line. The result is false once end of data was met,
		/// including a final line with no line break, so ARecord can hold fields even when false is
		/// returned.
		/// </summary>
		protected bool ReadNextRecord(out List<string> ARecord, out bool AIsEmptyRecord)
		{
			AIsEmptyRecord = false;
			ARecord = null;
			string line = ReadLine();
			AIsEmptyRecord = string.IsNullOrEmpty(line);
			if(!AIsEmptyRecord)
				ARecord = CsvUtils.ParseCsvLine(line, m_CsvDelimiter, m_QuoteChar);

			return !m_EOF;
		}

		/// <returns>-1 if error</returns>
		protected int CountNonEmptyRecords(string AFileName, char ACsvDelimiter, char AQuoteChar)
		{
			// The first record is read but not counted, so only records after the header are
			// counted, and an empty first record gives -1. The finally block closes the stream, so
			// a later ReadFirstRecord starts again from the top of the file.
			if(!OpenReader(AFileName))
				return -1;

			try
			{
				m_QuoteChar = AQuoteChar;
				m_CsvDelimiter = ACsvDelimiter;
				string firstLine = ReadLine();
				if(string.IsNullOrEmpty(firstLine))
					return -1;

				int count = 0;
				while(!m_EOF)
					if(!string.IsNullOrEmpty(ReadLine()))
						count++;

				return count;
			}
			finally
			{
				CloseReader();
			}
		}

		protected void EndRead()
		{ CloseReader(); }
		#endregion CsvReader

		#region Constructors
		/// <summary>
		/// With AColumnCaseSensitive false, the invariant ignore-case comparer makes "Name" and
		/// "NAME" find the same column.
		/// </summary>
		public Csv(bool AColumnCaseSensitive)
		{
			m_ColumnCaseSensitive = AColumnCaseSensitive;
			if(!m_ColumnCaseSensitive)
				m_ColComparer = StringComparer.InvariantCultureIgnoreCase;
			else
				m_ColComparer = StringComparer.InvariantCulture;

			m_ColIndexes = new Dictionary<string, int>(m_ColComparer);
		}
		#endregion Constructors

		#region Methods
		/// <summary>
		/// Clears only the column name map.
		/// </summary>
		public virtual void Clear()
		{
			m_ColIndexes.Clear();
		}

		#region LoadFromFile
		public void LoadFromFile(string AFileName)
		{ LoadFromFile(AFileName, CsvUtils.ListSeparator(), CsvUtils.DEF_QUOTECHAR); }
		public void SaveToFile(string AFileName)
		{
			SaveToFile(AFileName, CultureInfo.CurrentCulture, CsvUtils.GetDefaultSaveEncoding(),
				CsvUtils.ListSeparator(), CsvUtils.DEF_QUOTECHAR);
		}
		#endregion LoadFromFile

		#region GetValue
		public bool ContainsColumn(string AColName)
			{ return GetColumnIndex(AColName) >= 0; }

		/// <summary>
		/// An unknown name gives -1 here, whereas GetValueAt by name throws ECsvInvalidColumnName.
		/// </summary>
		public int GetColumnIndex(string AColName)
		{
			int col;
			if(!m_ColIndexes.TryGetValue(AColName, out col))
				return -1;

			return col;
		}

		public virtual T GetValueAt(string AColName, int ARow)
		{
			int col;
			if(!m_ColIndexes.TryGetValue(AColName, out col))
				throw new ECsvInvalidColumnName(AColName);

			return GetValueAt(col, ARow);
		}
		#endregion GetValue
		#endregion Methods
	}
}
