/*
 * Handles two kinds of database work: turning a data reader's result set into an in-memory object
 * table, and writing CREATE TABLE scripts for a tree of Compartment objects. Each compartment
 * becomes one flat table that holds its own columns plus those inherited along its parent chain.
 * The DB object supplies the names, types and separators. GenerateFlatDatabase walks the tree from
 * the root and writes all the scripts to one UTF-8 file, overwriting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Soldebex.GT.Database;
using Soldebex.GT.QstX;

namespace Soldebex.GT
{
    public static class DBUtils
    {
        #region Read DB

        /// <summary>
        /// A sort of fast bulk data read
        /// </summary>
        /// <param name="AReader"></param>
        /// <param name="ADoQuoteStringValue">Prefixes string values not starting with '=' with a quote</param>
        /// <returns></returns>
        public static CsvLineOrganized<object> ReaderToObjectCsv( System.Data.Common.DbDataReader AReader, bool ADoQuoteStringValue )
        {
            List<string> headers = new List<string>();
            for ( int i = 0; i < AReader.FieldCount; i++ )
            {
                string colName = AReader.GetName( i );
                headers.Add( colName );
            }

            // Headers come from the reader's field names; a repeated field name throws
            // ECsvHasDuplicateColumn here.
            CsvLineOrganized<object> result = new CsvLineOrganized<object>( headers, false );

            while ( AReader.Read() )
            {
                List<object> line = new List<object>();

                for ( int i = 0; i < AReader.FieldCount; i++ )
                {
                    object value = AReader.GetValue( i );
                    // With quoting on, empty strings and strings not starting with '=' get a
                    // leading apostrophe: abc becomes 'abc, an empty string becomes a lone
                    // apostrophe, and =1+1 stays unchanged. DBNull and non-string values are
                    // stored as read.
                    if ( ADoQuoteStringValue && !Convert.IsDBNull( value ) && value is string )
                    {
                        string strVal = (string)value;
                        if ( strVal.Length == 0 || strVal[0] != '=' )
                            strVal = "'" + strVal;
                        line.Add( strVal );
                    }
                    else
                        line.Add( value );
                }

                // The line already holds FieldCount values, so the null default is never used for
                // padding.
                result.AddLine( line, null );
            }

            return result;
        }

        #endregion

        #region Flat DDL
        /// <summary>
        /// Describes one column line of a generated table, including the compartment it came from.
        /// </summary>
        private class SQLCol
        {
            public string ColName;
            public string ColDDL;
            public bool DDLOK;
            public Compartment SrcComp;
        }

        /// <summary>
        /// Recurses to the parent first, so the topmost ancestor's columns are collected before any
        /// descendant's. When two columns map to the same DDL name, only the first one collected is
        /// kept.
        /// </summary>
        private static void AddColumns( Compartment AComp, DB ADB, List<SQLCol> ACols, HashSet<string> AHash )
        {
            if ( AComp.Parent != null )
                AddColumns( AComp.Parent, ADB, ACols, AHash );

            foreach ( Column col in AComp.Columns )
            {
                SQLCol ddlCol = new SQLCol();
                ddlCol.ColName = ADB.DDLName( col.Name );
                ddlCol.ColDDL = ADB.DDLDataType( col );
                ddlCol.DDLOK = col.TypeOK;
                ddlCol.SrcComp = AComp;

                if ( !AHash.Contains( ddlCol.ColName ) )
                {
                    AHash.Add( ddlCol.ColName );
                    ACols.Add( ddlCol );
                }
            }
        }

        public static List<string> CreateFlatTable( Compartment AComp, DB ADB )
        {
            List<SQLCol> ddlCols = new List<SQLCol>();
            HashSet<string> hash = new HashSet<string>();


            AddColumns( AComp, ADB, ddlCols, hash );

            int maxColNameLen = 0;
            foreach ( SQLCol item in ddlCols )
                if ( item.ColName.Length > maxColNameLen )
                    maxColNameLen = item.ColName.Length;

            // pushes the create table command
            List<String> ddlStatements = new List<String>();
            string create_table;
            create_table = "CREATE TABLE " + ADB.DDLTableName( AComp.GetDefaultTableName() );
            ddlStatements.Add( create_table );
            ddlStatements.Add( "(" );

            // Columns of the same compartment are sorted by name. Columns from different
            // compartments are ordered by the compartment's MOName, then PBName, then TranspoName.
            ddlCols.Sort( delegate( SQLCol c1, SQLCol c2 ) 
            {
                if ( c1.SrcComp == c2.SrcComp )
                    return String.Compare( c1.ColName, c2.ColName );
                int diff = String.Compare( c1.SrcComp.MOName, c2.SrcComp.MOName );
                if ( diff == 0 )
                {
                    diff = String.Compare( c1.SrcComp.PBName, c2.SrcComp.PBName );

                    if ( diff == 0 )
                        diff = String.Compare( c1.SrcComp.TranspoName, c2.SrcComp.TranspoName );

                }

                return diff;
            }
            );

            for ( int i = 0; i < ddlCols.Count; ++i )
            {
                string sColName = ddlCols[i].ColName;
                // Names are padded to the longest name plus 4 so the types line up: with a longest
                // name of 8 characters, ID is followed by 10 spaces.
                string sColSep = "    " + sColName.PadRight( maxColNameLen + 4, ' ' );
                string sColMiddle = ddlCols[i].ColDDL;
                string sCol = sColSep + sColMiddle;
                // The comma is placed before the trailing SQL comment so the comment cannot
                // swallow it; the last column gets no comma.
                if ( i != ddlCols.Count - 1 )
                    sCol += ",";

                sCol += " -- source: " + ddlCols[i].SrcComp?.ToString();

                if ( !ddlCols[i].DDLOK )
                    sCol += "  -- types incohérents";

                ddlStatements.Add( sCol );
            }

            ddlStatements.Add( ")" );
            ddlStatements.Add( ADB.DDLStatementSeparator() );

            return ddlStatements;
        }

        public static void GenerateFlatDatabase( Questionnaire AQst, DB ADB, string AFileName )
        {

            // compile the whole db
            List<string> all_db = new List<string>();
            // Preorder walk: each compartment's table comes before its children's tables and is
            // followed by a blank line. A null root writes an empty file.
            RecursiveGenerateFlatDatabase( AQst.Tree.Root, ADB, all_db );

            // write the file
            using ( StreamWriter writer = new StreamWriter( AFileName, false, Encoding.UTF8 ) )
            {
                for ( int i = 0; i < all_db.Count; i++ )
                {
                    writer.WriteLine( all_db[i] );
                }

                writer.Flush();
            }
        }

        private static void RecursiveGenerateFlatDatabase(Compartment AComp, DB ADB, List<String> AList)
        {
            if ( AComp == null )
                return;

            List<string> table = CreateFlatTable( AComp, ADB );
            for ( int j = 0; j < table.Count; ++j )
            {
                AList.Add( table[j] );
            }
            AList.Add( "" );

            foreach(var c in AComp.Childs )
            {
                RecursiveGenerateFlatDatabase( c, ADB, AList );
            }

        }
        #endregion


    }


}
