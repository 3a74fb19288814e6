/*
 * Holds CSV data as a list of records. Each record is a list of values whose positions line up
 * with m_ColumnNames, and the inherited m_ColIndexes maps names to those positions.
 * CsvLineOrganized<T> supports building and saving in memory but not loading.
 * StringCsvLineOrganized adds loading from a file, a relational-style join of two tables on shared
 * columns, and a check that chosen key columns are unique. Adding a column appends a value to
 * every record so that record lengths keep matching the header count. The name index must be
 * rebuilt whenever m_ColumnNames is replaced or filled directly, as after loading or after
 * building a join result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Soldebex.GT
{
    public class CsvLineOrganized<T> : Csv<T>
    {
        /// <summary>
        /// The outer list holds rows, and each inner list holds one row's values in column order.
        /// Rows are stored by reference, so the lists passed to AddLine or returned by GetLine are
        /// the stored rows themselves.
        /// </summary>
        protected List<List<T>> m_Records = new List<List<T>>();

        protected List<string> m_ColumnNames;

        public CsvLineOrganized( bool AColumnCaseSensitive ) : base( AColumnCaseSensitive )
        {
            m_ColumnNames = new List<string>();
        }

        /// <summary>
        /// Copies the header list and indexes it; duplicate headers throw ECsvHasDuplicateColumn
        /// here.
        /// </summary>
        public CsvLineOrganized( List<string> AHeaders, bool AColumnCaseSensitive ) : base( AColumnCaseSensitive )
        {
            m_ColumnNames = new List<string>( AHeaders );
            RebuildColIndexes();
        }

        /// <summary>
        /// Maps each name to its position from scratch and throws on the first repeated name. It
        /// must run after m_ColumnNames is filled or replaced.
        /// </summary>
        protected void RebuildColIndexes()
        {
            int iColCount = m_ColumnNames.Count;

            m_ColIndexes.Clear();
            for ( int iCol = 0; iCol < iColCount; iCol++ )
            {
                if ( m_ColIndexes.ContainsKey( m_ColumnNames[iCol] ) )
                    throw new ECsvHasDuplicateColumn( m_ColumnNames[iCol] );
                m_ColIndexes[m_ColumnNames[iCol]] = iCol;                 // Très rapide
            }
        }

        public override void Clear()
        {
            base.Clear();
            m_ColumnNames.Clear();
            m_Records.Clear();
        }

        /// <summary>
        /// Generic tables cannot be loaded; StringCsvLineOrganized overrides this for string
        /// tables.
        /// </summary>
        public override void LoadFromFile( string AFileName, char ACsvDelimiter, char AQuoteChar )
        {
            throw new NotSupportedException();
        }

        public override void SaveToFile( string AFileName, CultureInfo ACultureInfo, Encoding AEncoding, char ACsvDelimiter, char AQuoteChar )
        {
            StreamWriter writer = null;

            try
            {
                writer = new StreamWriter( AFileName, false, AEncoding );
            }
            catch ( Exception ex )
            {
                throw new ECsvCantOpenFile( AFileName );
            }

            try
            {

                // Writes the header line first, then one line per record.
                writer.WriteLine( CsvUtils.ToCsvString( m_ColumnNames.ToArray(), ACsvDelimiter, AQuoteChar ) );

                for ( int iRecord = 0; iRecord < m_Records.Count; iRecord++ )
                {
                    List<T> values = m_Records[iRecord];
                    string[] split = new string[m_ColumnNames.Count];
                    // Only the first ColCount values of each record are written, and each is
                    // converted to text with the given culture.
                    for ( int iValue = 0; iValue < m_ColumnNames.Count; iValue++ )
                    {
                        split[iValue] = Convert.ToString( values[iValue], ACultureInfo );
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
            if ( ACol < 0 || ACol >= m_ColumnNames.Count )
                throw new ECsvInvalidColumnIndex();
            return m_ColumnNames[ACol];
        }

        public override T GetValueAt( int ACol, int ARow )
        {
            if ( ARow < 0 || ARow >= m_Records.Count )
                throw new ECsvInvalidRowIndex();

            if ( ACol < 0 || ACol >= m_ColumnNames.Count )
                throw new ECsvInvalidColumnIndex();

            return m_Records[ARow][ACol];
        }

        /// <summary>
        /// Resolves the name through the index and defers to the positional overload. An unknown
        /// name throws ECsvInvalidColumnName.
        /// </summary>
        public void SetValueAt( string AColName, int ARow, T AValue )
        {
            int iCol;

            if ( !m_ColIndexes.TryGetValue( AColName, out iCol ) )
                throw new ECsvInvalidColumnName( AColName );
            SetValueAt( iCol, ARow, AValue );
        }

        public void SetValueAt( int ACol, int ARow, T AValue )
        {
            if ( ARow < 0 || ARow >= m_Records.Count )
                throw new ECsvInvalidRowIndex();

            if ( ACol < 0 || ACol >= m_ColumnNames.Count )
                throw new ECsvInvalidColumnIndex();

            m_Records[ARow][ACol] = AValue;
        }

        /// <summary>
        /// A line contains all the values of a record.
        /// </summary>
        /// <param name="ARow"></param>
        /// <returns></returns>
        public List<T> GetLine( int ARow )
        {
            // Returns the stored row list itself, so any edits made to it change the table.
            if ( ARow < 0 || ARow >= m_Records.Count )
                throw new ECsvInvalidRowIndex();
            return m_Records[ARow];
        }

        /// <summary>
        /// Pads ALine in place with ADefValue up to ColCount and stores that same list, so the
        /// caller's list becomes the table row. A line longer than ColCount throws. Example: with 3
        /// columns, a 1-value line gets two ADefValue entries.
        /// </summary>
        public void AddLine( List<T> ALine, T ADefValue )
        {
            while ( ALine.Count > ColCount )
                throw new ECsvException( "More data than columns." );

            while ( ALine.Count < ColCount )
                ALine.Add( ADefValue );       // Fill it with the default value if it hasn't enough columns

            m_Records.Add( ALine );
        }

        /// <summary>
        /// Appends a row of ColCount copies of ADefValue.
        /// </summary>
        public void AddLine( T ADefValue )
        {
            List<T> line = new List<T>();

            for ( int i = 0; i < m_ColumnNames.Count; i++ )
                line.Add( ADefValue );

            m_Records.Add( line );
        }

        /// <summary>
        /// Adds the name at the end and appends ADefValue to every existing row, so each row stays
        /// as long as the header list.
        /// </summary>
        public void AddColumn( string AColName, T ADefValue )
        {
            if ( ContainsColumn( AColName ) )
                throw new ECsvHasDuplicateColumn( AColName );

            m_ColumnNames.Add( AColName );
            m_ColIndexes.Add( AColName, m_ColumnNames.Count - 1 );

            for ( int i = 0; i < m_Records.Count; i++ )
                m_Records[i].Add( ADefValue );
        }

        /// <summary>
        /// Overwrites the named column in every row with AValue; an unknown name throws
        /// ECsvInvalidColumnName.
        /// </summary>
        public void SetColumnValue( string AColName, T AValue )
        {
            int iCol;
            if ( !m_ColIndexes.TryGetValue( AColName, out iCol ) )
                throw new ECsvInvalidColumnName( AColName );
            for ( int i = 0; i < m_Records.Count; i++ )
                m_Records[i][iCol] = AValue;
        }

        public int ColCount
        {
            get { return m_ColumnNames.Count; }
        }

        public int RecordCount
        {
            get { return m_Records.Count; }
        }

        /// <summary>
        /// Returns the live list. Names added or removed through it do not reach the index until
        /// RebuildColIndexes runs.
        /// </summary>
        public List<string> ColumnNames
        {
            get { return m_ColumnNames; }
        }
    }

    public class StringCsvLineOrganized : CsvLineOrganized<string>
    {
        public StringCsvLineOrganized( bool AColumnCaseSensitive ) : base( AColumnCaseSensitive ) { }

        public StringCsvLineOrganized( List<string> AHeaders, bool AColumnCaseSensitive ) : base( AHeaders, AColumnCaseSensitive ) { }

        /// <summary>
        /// Clear empties the table first. ReadFirstRecord then supplies the header list that
        /// replaces m_ColumnNames, and RebuildColIndexes rejects duplicate headers before any
        /// record is read.
        /// </summary>
        public override void LoadFromFile( string AFileName, char ACsvDelimiter, char AQuoteChar )
        {
            Clear();
            m_Records = new List<List<string>>();
            try
            {
                if ( !ReadFirstRecord( AFileName, ACsvDelimiter, AQuoteChar, out m_ColumnNames ) )
                    throw new ECsvEmptyFile( AFileName );
                int iColCount = m_ColumnNames.Count;

                RebuildColIndexes();

                List<string> values;
                bool isEmptyRecord;

                // Starts at 1 for the first record after the header and is used in the
                // too-many-fields error.
                int irow = 1;

                // Records flagged as empty are skipped but still counted.
                while ( ReadNextRecord( out values, out isEmptyRecord ) )
                {
                    if ( !isEmptyRecord )
                    {
                        if ( values.Count > iColCount )
                            throw new ECsvRowMoreColumnsThanHeaders( irow.ToString() );

                        // Short records are padded with empty strings so every stored row has one
                        // value per column.
                        while ( values.Count < iColCount )
                            values.Add( "" );

                        m_Records.Add( values );
                    }

                    irow++;
                }
            }
            finally
            {
                // Ends the read on success and on any exception thrown while loading.
                EndRead();
            }
        }

        public override void SaveToFile( string AFileName, CultureInfo ACultureInfo, Encoding AEncoding, char ACsvDelimiter, char AQuoteChar )
        {
            StreamWriter writer = null;

            try
            {
                writer = new StreamWriter( AFileName, false, AEncoding );
            }
            catch ( Exception ex )
            {
                throw new ECsvCantOpenFile( AFileName );
            }

            try
            {

                // Stored strings are written directly, with no conversion step.
                writer.WriteLine( CsvUtils.ToCsvString( m_ColumnNames.ToArray(), ACsvDelimiter, AQuoteChar ) );

                for ( int i = 0; i < m_Records.Count; i++ )
                {
                    writer.WriteLine( CsvUtils.ToCsvString( m_Records[i].ToArray(), ACsvDelimiter, AQuoteChar ) );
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

        /// <summary>
        /// Joins on every column name the two tables share. Intersect keeps this table's column
        /// order and drops repeats; if there are no shared names, the other overload throws
        /// ECsvJoinError.
        /// </summary>
        public StringCsvLineOrganized JoinWith( StringCsvLineOrganized ACsv, JoinType AType )
        {
            return JoinWith( ACsv, new List<string>( this.m_ColumnNames.Intersect( ACsv.m_ColumnNames ) ), AType );
        }

        /// <summary>
        /// Joins with ACsv on the given columns, according to the join type
        /// </summary>
        public StringCsvLineOrganized JoinWith( StringCsvLineOrganized ACsv, List<string> AJoinCols, JoinType AType )
        {
            if ( AJoinCols.Count == 0 )
                throw new ECsvJoinError( "Empty join cols" );

            // S'assure que les colonnes du List existent bien dans l'objet (pour ne pas chopper des exceptions apres)
            List<string> firstJoinCols = new List<string>( this.m_ColumnNames.Intersect( AJoinCols ) );
            List<string> secondJoinCols = new List<string>( ACsv.m_ColumnNames.Intersect( AJoinCols ) );

            // Every join column must exist in both tables. Intersect yields distinct names, so a
            // join list that repeats a name also fails this count check.
            if ( firstJoinCols.Count != AJoinCols.Count || secondJoinCols.Count != AJoinCols.Count )
                throw new ECsvJoinError( "A Csv does not contains all join cols" );

            // Full outer sets both flags. Inner sets neither, so unmatched rows from both sides
            // are dropped.
            bool isLeftOuter = AType == JoinType.jtLeftOuter || AType == JoinType.jtFullOuter;
            bool isRightOuter = AType == JoinType.jtRightOuter || AType == JoinType.jtFullOuter;

            // The result is built with AColumnCaseSensitive set to false, whatever the inputs use.
            StringCsvLineOrganized result = new StringCsvLineOrganized( false );

            // Copie les ColumnNames de l'objet this 
            for ( int i = 0; i < this.m_ColumnNames.Count; i++ )
                result.m_ColumnNames.Add( this.m_ColumnNames[i] );

            // Rajoute les ColumnNames qui ne sont pas dans les AJoinCols
            IEnumerable<string> excepted = ACsv.m_ColumnNames.Except( AJoinCols );
            // Result columns are all of this table's columns followed by ACsv's non-join columns.
            // Example: this table with A,B and ACsv with A,C, joined on A, give A,B,C.
            foreach ( string item in excepted )
                result.m_ColumnNames.Add( item );

            // Crée un dictionnaire des AJoinCols de l'objet ACsv
            // La clé est une string[] dont la longueur est le nombre de AJoinCols
            // La valeur est la liste des records
            Dictionary<string[], List<int>> lookupDic = new Dictionary<string[], List<int>>( ComparerUtils.StringArrayComparer );
            // Indexes ACsv so that each distinct tuple of join values maps to the list of ACsv
            // rows carrying it; a key shared by several rows therefore yields several matches.
            // Separately built arrays are matched only through ComparerUtils.StringArrayComparer.
            for ( int i = 0; i < ACsv.m_Records.Count; i++ )
            {
                string[] keys = new string[AJoinCols.Count];
                for ( int iKey = 0; iKey < AJoinCols.Count; iKey++ )
                    keys[iKey] = ACsv.GetValueAt( AJoinCols[iKey], i );

                List<int> recs;
                if ( lookupDic.TryGetValue( keys, out recs ) )
                    recs.Add( i );
                else
                {
                    recs = new List<int>();
                    recs.Add( i );
                    lookupDic.Add( keys, recs );
                }
            }

            // Collects every ACsv row that matched at least once, possibly more than once, so
            // unmatched rows can be found for the right outer part.
            List<int> lined = new List<int>();      // Rows that have been joined

            // Pour chaque record
            for ( int iCsv = 0; iCsv < m_Records.Count; iCsv++ )
            {
                // Construit le join des clés et check s'il existe dans le dictionnaire
                string[] keys = new string[AJoinCols.Count];
                for ( int iKey = 0; iKey < AJoinCols.Count; iKey++ )
                    keys[iKey] = GetValueAt( AJoinCols[iKey], iCsv );

                List<int> recs;
                // Unmatched rows of this table are kept only for left or full outer joins, padded
                // with one empty string per ACsv non-join column.
                if ( !lookupDic.TryGetValue( keys, out recs ) )
                {
                    // If it's a left outer join, and if it not exists, puts an empty line
                    if ( isLeftOuter )
                    {
                        // Crée un nouveau record
                        List<string> newRec = new List<string>( this.m_Records[iCsv] );

                        // Ajoute des champs vides au nouveau record
                        for ( int iCol = 0; iCol < excepted.Count() ; iCol++ )
                            newRec.Add( "" );

                        result.m_Records.Add( newRec );      // Ajoute le record au resultat
                    }
                }
                else
                {
                    // Pour chaque record de cettee valeur
                    for ( int iRec = 0; iRec < recs.Count; iRec++ )
                    {
                        // Recopie les valeurs de l'objet this
                        List<string> newRec = new List<string>( this.m_Records[iCsv] );
                        // Each matching ACsv row yields its own result row. Example: this row
                        // (1,x) against ACsv rows (1,p) and (1,q), joined on A, gives (1,x,p) and
                        // (1,x,q).
                        int iRef = recs[iRec];

                        lined.Add( iRef );

                        //Ajoute les valeurs de ACsv
                        foreach ( string item in excepted )
                            newRec.Add( ACsv.GetValueAt( item, iRef ) );

                        result.m_Records.Add( newRec );      // Ajoute le record au resultat
                    }
                }
            }

            // Si c'est un outer join aussi sur la droite
            if ( isRightOuter )
            {
                List<int> allIdx = new List<int>();
                for ( int iCsv = 0; iCsv < ACsv.m_Records.Count; iCsv++ )
                    allIdx.Add( iCsv );

                // ACsv rows that never matched are found as all indexes except the matched ones;
                // Except also removes the repeats in lined.
                List<int> droppedIdx = new List<int>( allIdx.Except( lined ) );

                for ( int i = 0; i < droppedIdx.Count; i++ )
                {
                    int iRef = droppedIdx[i];
                    List<string> newLine = new List<string>();

                    // Unmatched ACsv rows get empty strings for all of this table's columns, join
                    // columns included, followed by their own non-join values.
                    for ( int j = 0; j < m_ColumnNames.Count; j++ )
                        newLine.Add( "" );

                    foreach ( string item in excepted )
                        newLine.Add( ACsv.GetValueAt( item, iRef ) );

                    result.m_Records.Add( newLine );      // Ajoute le record au resultat
                }
            }

            // The result's names were added directly to m_ColumnNames, so its index is built once
            // here. If a non-join ACsv column shares a name with one of this table's columns, this
            // throws ECsvHasDuplicateColumn.
            result.RebuildColIndexes();

            return result;
        }

        /// <summary>
        /// Reports whether the given key columns exist and identify each record uniquely; ErrMsg
        /// describes any failure.
        /// </summary>
        public bool CheckKey( List<string> AKeyCols, out string ErrMsg )
        {
            ErrMsg = "";

            // Missing key columns stop the check early. Their names are joined with trailing
            // commas, and the text is passed through StringUtils.RemoveLastChar with ','.
            if ( m_ColumnNames.Intersect( AKeyCols ).ToList().Count != AKeyCols.Count )
            {
                IEnumerable<string> dropped = AKeyCols.Except( m_ColumnNames );
                StringBuilder strBuild = new StringBuilder( "Missing column(s) in table: " );
                foreach ( string item in dropped )
                {
                    strBuild.Append( item );
                    strBuild.Append( "," );
                }
                ErrMsg = StringUtils.RemoveLastChar( strBuild.ToString(), ',' );
                return false;
            }

            // Holds the positions of the key columns in this table, in AKeyCols order, so each
            // record's key tuple is built in that order.
            List<int> mapIdx = new List<int>();

            for ( int i = 0; i < AKeyCols.Count; i++ )
            {
                int idx = m_ColumnNames.IndexOf( AKeyCols[i] ) ;
                if ( idx < 0 )
                    throw new ECsvException( "Internal error: idx < 0" );
                mapIdx.Add( idx);
            }

            HashSet<string[]> keySet = new HashSet<string[]>( ComparerUtils.StringArrayComparer );
            StringBuilder sb = new StringBuilder( "Duplicate keys: \n" );
            bool retVal = true;
            // Each record after the first that holds a given key tuple is listed in ErrMsg, one
            // per line with comma-separated values. Three records with key (1,a) add two lines of
            // 1,a.
            for ( int i = 0; i < m_Records.Count; i++ )
            {
                string[] keys = new string[mapIdx.Count];
                for ( int j = 0; j < mapIdx.Count; j++ )
                    keys[j] = m_Records[i][mapIdx[j]];

                if ( keySet.Contains( keys ) )
                {
                    retVal = false;
                    for ( int j = 0; j < keys.Length; j++ )
                    {
                        if ( j > 0 )
                            sb.Append( "," );
                        sb.Append( keys[j] );
                    }
                    sb.Append( "\n" );
                }
                else
                    keySet.Add( keys );
            }

            // ErrMsg always receives this text, which starts with the duplicate-keys heading even
            // when the method returns true.
            ErrMsg = sb.ToString();

            return retVal;
        }
    }
}
