/*
 * Holds CSV data as a list of typed columns, each a growable array of values under one header.
 * CsvColumn<T> stores and resizes one column's values. CsvColumnOrganized<T> keeps the ordered
 * column list alongside the inherited m_ColIndexes map from header to position, and every
 * operation that adds or removes columns has to update that map too. Loading reads the file twice
 * through the base reader helpers: the first pass counts records and sizes every column, the
 * second fills the slots, and EndRead runs at the end either way. Row counts come from column
 * heights, so all columns are expected to share one height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

namespace Soldebex.GT
{
    public class CsvColumn<T>
    {
        /// <summary>
        /// A Column contains a header and then its values
        /// </summary>
        private readonly String m_Header;
        /// <summary>
        /// Null until values are first added or a height is set. Height reports 0 for null, and the
        /// array length is exactly the row count, with no spare capacity.
        /// </summary>
        private T[] m_Values;

        /// <summary>
        /// Grows the array by AIncr slots using Array.Resize, which allocates a new array and
        /// copies the old values, so every append costs time proportional to the current height.
        /// New slots hold default(T).
        /// </summary>
        private void IncreaseSize( int AIncr )
        {
            if ( m_Values == null )
                m_Values = new T[AIncr];
            else
                Array.Resize( ref m_Values, m_Values.Length + AIncr );
        }

        /// <summary>
        /// A free integer carried with the column; within this code it is only copied when
        /// UnionWith creates a column from another table.
        /// </summary>
        public int Tag;

        public CsvColumn( string AHeader )
        {
            m_Header = AHeader;
        }

        /// <summary>
        /// Appends ACount copies of AValue after the existing rows; a zero or negative count
        /// changes nothing. Example: with height 3 and ACount 2, rows 3 and 4 are set to AValue and
        /// the height becomes 5.
        /// </summary>
        public void AddValues( T AValue, int ACount )
        {
            if ( ACount <= 0 )
                return;

            int iRec = Height;
            IncreaseSize( ACount );
            for ( int i = iRec; i < iRec + ACount; i++ )
                m_Values[i] = AValue;
        }

        /// <summary>
        /// Appends the whole array after the existing rows by copying it, so later changes to
        /// AValues do not reach the column. AValues must not be null.
        /// </summary>
        public void AddValues( T[] AValues )
        {
            int iDefValCount = AValues.Length;
            int iRec = Height;

            IncreaseSize( iDefValCount );
            Array.Copy( AValues, 0, m_Values, iRec, AValues.Length );
        }

        /// <summary>
        /// Appends another column's values; a column whose array is null adds nothing.
        /// </summary>
        public void AddValues( CsvColumn<T> ACol )
        {
            if ( ACol.m_Values != null )
                AddValues( ACol.m_Values );
        }

        /// <summary>
        /// Resets to the null state, so Height becomes 0 and GetValue throws for any row until
        /// values are added again.
        /// </summary>
        public void ClearValues()
        {
            m_Values = null;
        }

        /// <summary>
        /// Removes the last ACount values. A count at or above the height is clamped, which leaves
        /// an empty array rather than null.
        /// </summary>
        public void TrimValuesFromEnd( int ACount )
        {
            if ( m_Values == null )
                return;

            if ( ACount >= m_Values.Length )
                ACount = m_Values.Length;

            Array.Resize( ref m_Values, m_Values.Length - ACount );
        }

        /// <summary>
        /// Replaces all values with AHeight default(T) slots that are ready to be filled by
        /// SetValue; LoadFromFile uses this to pre-size columns from the counted records.
        /// </summary>
        public void SetHeight( int AHeight )
        {
            m_Values = null;
            IncreaseSize( AHeight );
        }

        /// <summary>
        /// Gets a value at the actual point
        /// </summary>
        /// <returns>The current value</returns>
        public T GetValue( int ARow )
        {
            // Any row outside 0..Height-1, or any row at all on a column with no values, raises
            // ECsvInvalidRowIndex.
            if ( m_Values == null || ARow < 0 || ARow >= m_Values.Length )
                throw new ECsvInvalidRowIndex();

            return m_Values[ARow];
        }

        /// <summary>
        /// Get the current Header
        /// </summary>
        /// <returns>The current Header</returns>
        public string Header
        {
            get { return m_Header; }
        }


        /// <summary>
        /// Sets a value at the actual point
        /// </summary>
        /// <param name="AValue">The value to set</param>
        public void SetValue( int ARow, T AValue )
        {
            // Same bounds rule as GetValue. SetValue never grows the column, so the slot must
            // already exist through AddValues or SetHeight.
            if ( m_Values == null || ARow < 0 || ARow >= m_Values.Length )
                throw new ECsvInvalidRowIndex();

            m_Values[ARow] = AValue;
        }


        /// <summary>
        /// Gets the number of records of the file
        /// </summary>
        public int Height
        {
            get
            {
                if ( m_Values == null )
                    return 0;
                return m_Values.Length;
            }
        }

    }

    /// <summary>
    /// Cette classe gère un csv organisé par colonnes
    /// </summary>
    public class CsvColumnOrganized<T> : Csv<T>
    {
        /// <summary>
        /// This object contains all columns
        /// </summary>
        private readonly List<CsvColumn<T>> m_Columns = new List<CsvColumn<T>>();

        /// <summary>
        /// Reassigns every header to its current list position. This is needed after a removal
        /// because all later columns shift down by one: deleting B from A,B,C maps A to 0 and C to
        /// 1.
        /// </summary>
        private void RebuildColumnIndexes()
        {
            m_ColIndexes.Clear();
            for ( int i = 0; i < m_Columns.Count; i++ )
                m_ColIndexes.Add( m_Columns[i].Header, i );
        }

        public CsvColumnOrganized( bool AColumnCaseSensitive ) : base( AColumnCaseSensitive ) { }

        public override void Clear()
        {
            base.Clear();
            m_Columns.Clear();
        }

        public override void LoadFromFile( string AFileName, char ACsvDelimiter, char AQuoteChar )
        {
            // Parsed strings are turned into values with Convert.ChangeType, and loading is
            // restricted to string tables.
            if ( typeof( T ) != typeof( string ) )
                throw new ECsvException( "LoadFromFile only on string CSV" );

            m_Columns.Clear();
            m_ColIndexes.Clear();

            try
            {
                // First pass over the file: the count pre-sizes every column, so the second pass
                // can write each value with SetValue at its final row.
                int iNonEmptyRecords = CountNonEmptyRecords( AFileName, ACsvDelimiter, AQuoteChar );
                if ( iNonEmptyRecords < 0 )
                    throw new ECsvEmptyFile( AFileName );

                List<String> headers;
                if ( !ReadFirstRecord( AFileName, ACsvDelimiter, AQuoteChar, out headers ) )
                    throw new ECsvEmptyFile( AFileName );
                int iColCount = headers.Count;

                // Each column is added before its header is checked against the index, so a
                // duplicate header throws only after both columns are already in m_Columns.
                for ( int i = 0; i < iColCount; i++ )
                {
                    CsvColumn<T> col = new CsvColumn<T>( headers[i] );
                    m_Columns.Add( col );
                    if ( m_ColIndexes.ContainsKey( headers[i] ) )
                        throw new ECsvHasDuplicateColumn( headers[i] );

                    m_ColIndexes[headers[i]] = i;

                    col.SetHeight( iNonEmptyRecords );
                }

                List<String> values;
                bool isEmptyRecord;

                // irow counts every record after the header, empty ones included, and is the
                // number reported in errors. iValidRow counts only stored rows and is the target
                // row index.
                int irow = 1;
                int iValidRow = 0;
                while ( ReadNextRecord( out values, out isEmptyRecord ) )
                {
                    if ( !isEmptyRecord )
                    {
                        // Rows with more fields than headers are rejected. Shorter rows are padded
                        // with empty strings so that every column receives a value.
                        if ( values.Count > iColCount )
                            throw new ECsvRowMoreColumnsThanHeaders( irow.ToString() );

                        while ( values.Count < iColCount )
                            values.Add( "" );

                        for ( int iCol = 0; iCol < iColCount; iCol++ )
                            m_Columns[iCol].SetValue( iValidRow, (T)Convert.ChangeType( values[iCol], typeof( T ) ) );

                        iValidRow++;
                    }

                    irow++;
                }

                // The two passes must agree. A second pass that produces more rows than were
                // counted would already have thrown ECsvInvalidRowIndex from SetValue.
                if ( iValidRow != iNonEmptyRecords )
                    throw new ECsvException( "Internal error: iNonEmptyRecords != H values {0}, {1}", iValidRow, iNonEmptyRecords );
            }
            finally
            {
                // Runs on success and on every exception, so the read started by ReadFirstRecord
                // is ended either way.
                EndRead();
            }
        }



        public override void SaveToFile( string AFileName, CultureInfo ACultureInfo, Encoding AEncoding, char ACsvDelimiter, char AQuoteChar )
        {

            StreamWriter writer = null;

            try
            {
                // The file is opened and overwritten before the column check, so a table with no
                // columns still leaves an empty file.
                writer = new StreamWriter( AFileName, false, AEncoding );
            }
            catch ( Exception ex )
            {
                throw new ECsvCantOpenFile( AFileName );
            }

            try
            {
                if ( m_Columns.Count == 0 )
                    return;

                String[] split = new String[m_Columns.Count];
                // The row count comes from the first column only; a shorter later column makes
                // GetValue throw partway through the write.
                int recordsCount = m_Columns[0].Height;

                for ( int i = 0; i < m_Columns.Count; i++ )
                {
                    split[i] = m_Columns[i].Header;
                }
                writer.WriteLine( CsvUtils.ToCsvString( split, ACsvDelimiter, AQuoteChar ) );

                // Write all values
                for ( int i = 0; i < recordsCount; i++ )
                {
                    for ( int j = 0; j < m_Columns.Count; j++ )
                    {
                        // Each value is turned into text with the given culture, so numbers and
                        // dates follow that culture's formats.
                        String writeVal = Convert.ToString( m_Columns[j].GetValue( i ), ACultureInfo );
                        split[j] = writeVal;
                    }
                    writer.WriteLine( CsvUtils.ToCsvString( split, ACsvDelimiter, AQuoteChar ) );
                }
            }
            finally
            {
                if ( writer != null )
                {
                    writer.Close();
                    writer.Dispose();
                }
            }
        }

        public override string GetColumnNameAt( int ACol )
        {
            if ( ACol < 0 || ACol >= m_Columns.Count )
                throw new ECsvInvalidColumnIndex();
            return m_Columns[ACol].Header;
        }

        public override T GetValueAt( int ACol, int ARow )
        {
            if ( ACol < 0 || ACol >= m_Columns.Count )
                throw new ECsvInvalidColumnIndex();

            CsvColumn<T> col = m_Columns[ACol];
            if ( ARow < 0 || ARow >= col.Height )
                throw new ECsvInvalidRowIndex();

            return col.GetValue( ARow );
        }

        /// <summary>
        /// Appends the column and records its header at the new last index, which is also the value
        /// returned. A header that is already present throws ECsvHasDuplicateColumn. The column's
        /// height is not checked against the other columns.
        /// </summary>
        public int AddColumn( CsvColumn<T> AColumn )
        {
            if ( ContainsColumn( AColumn.Header ) )
                throw new ECsvHasDuplicateColumn( AColumn.Header );

            m_Columns.Add( AColumn );

            m_ColIndexes.Add( AColumn.Header, m_Columns.Count - 1 );
            return m_Columns.Count - 1;
        }

        /// <summary>
        /// Removes by position, then rebuilds the whole header index.
        /// </summary>
        public void DeleteColumn( int AColIndex )
        {
            m_Columns.RemoveAt( AColIndex );
            RebuildColumnIndexes();
        }

        /// <summary>
        /// Get a particular column
        /// </summary>
        /// <param name="ACol">The index of the column</param>
        /// <returns>The column</returns>
        public CsvColumn<T> GetColumn( int ACol )
        {
            if ( ACol < 0 || ACol >= m_Columns.Count )
                throw new ECsvInvalidColumnIndex();

            return m_Columns[ACol];
        }

        /// <summary>
        /// Looks the header up through the index, so case matching follows the table's case
        /// setting. An unknown header returns null rather than throwing.
        /// </summary>
        public CsvColumn<T> GetColumn(string AColName)
        {
            if ( !ContainsColumn( AColName ) )
                return null;

            return m_Columns[m_ColIndexes[AColName]];
        }

        /// <summary>
        /// Compares each column's height with the first one and throws ECsvCheckColumnsHeights
        /// naming the first column that differs. A table with no columns passes.
        /// </summary>
        public void CheckColumnsHeight()
        {
            if ( m_Columns.Count == 0 )
                return;

            int iRowCount = m_Columns[0].Height ;

            for ( int iCol = 1; iCol < m_Columns.Count; iCol++ )
                if ( m_Columns[iCol].Height != iRowCount )
                    throw new ECsvCheckColumnsHeights( m_Columns[iCol].Header );
        }

        /// <summary>
        /// Returns 0 when there are no columns; otherwise returns the common height after
        /// CheckColumnsHeight has confirmed that all columns agree.
        /// </summary>
        public int GetRowCount()
        {
            if ( m_Columns.Count == 0 )
                return 0;

            CheckColumnsHeight();
            int iRowCount = m_Columns[0].Height;
            return iRowCount;
        }

        /// <summary>
        /// Appends ACsv's rows below this table's rows, matching columns by header. Both heights
        /// are taken before anything changes, and either call throws if its table has uneven
        /// columns. Example: this table has A,B with 2 rows and ACsv has B,C with 3 rows. A gets 3
        /// ADefaultValue entries, B gets ACsv's 3 B values, and a new column C gets 2 defaults
        /// followed by ACsv's 3 values, so every column ends with 5 rows.
        /// </summary>
        public void UnionWith( CsvColumnOrganized<T> ACsv, T ADefaultValue )
        {
            int iOtherCsvHeight = ACsv.GetRowCount();
            int iThisCsvHeight = this.GetRowCount();

            HashSet<string> copied = new HashSet<string>();

            for ( int i = 0; i < m_Columns.Count; i++ )
            {
                CsvColumn<T> col = this.GetColumn( i );
                CsvColumn<T> otherCol = ACsv.GetColumn( col.Header );
                if ( otherCol == null )
                    col.AddValues( ADefaultValue, iOtherCsvHeight );
                else
                {
                    // Values are copied into a fresh array so the two tables do not share column
                    // storage.
                    T[] savedVals = new T[iOtherCsvHeight];
                    for ( int j = 0; j < iOtherCsvHeight; j++ )
                        savedVals[j] = otherCol.GetValue( j );
                    col.AddValues( savedVals );
                }
                copied.Add( col.Header );
            }

            // One buffer serves every new column; reusing it works because AddValues copies its
            // contents.
            T[] saveValues = new T[iOtherCsvHeight];
            for ( int i = 0; i < ACsv.m_Columns.Count; i++ )
            {
                CsvColumn<T> col = ACsv.GetColumn( i );
                if ( !copied.Contains( col.Header ) && !ContainsColumn( col.Header ) )
                {
                    CsvColumn<T> newCol = new CsvColumn<T>( col.Header );
                    newCol.Tag = col.Tag;
                    newCol.AddValues( ADefaultValue, iThisCsvHeight );

                    for ( int j = 0; j < iOtherCsvHeight; j++ )
                        saveValues[j] = col.GetValue( j );
                    newCol.AddValues( saveValues );

                    AddColumn( newCol );
                }
            }
        }

        /// <summary>
        /// Returns the live list. The header index is maintained only by AddColumn, DeleteColumn
        /// and LoadFromFile, so columns added or removed directly through this list are invisible
        /// to name lookups.
        /// </summary>
        public List<CsvColumn<T>> Columns
        {
            get { return m_Columns; }
        }
    }
}
