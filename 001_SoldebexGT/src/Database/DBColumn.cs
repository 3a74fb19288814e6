/*
 * Describes table columns and turns a column list into names for SQL. DBColumnList keeps DBColumn
 * entries in order, and its quoting helpers hand the names from ToStrings to the DB object, which
 * builds the quoted list, optionally prefixed with a table name.
 */
using System;
using System.Collections.Generic;

namespace Soldebex.GT.Database
{
    public class DBColumn
    {
        public readonly string Name;
        public readonly Type Type;
        public readonly int MaxLength;
        public readonly string DBType;
        public DBColumn(string AName, Type AType, int AMaxLength, string ADBType)
        {
            Name = AName;
            Type = AType;
            MaxLength = AMaxLength;
            DBType = ADBType;
        }
    }

    public class DBColumnList : System.Collections.Generic.List<DBColumn>
    {
        public DBColumnList()
            : base()
        {
        }

        /// <summary>
        /// Duplicate names collapse into one entry, so the set can hold fewer items than the list.
        /// Lookups use the default case-sensitive string comparer.
        /// </summary>
        public HashSet<string> GetColumnsHashSet()
        {
            HashSet<string> Result = new HashSet<string>();
            foreach (DBColumn Col in this)
            {
                Result.Add(Col.Name);
            }
            return Result;
        }

        public string DDLQuotedColNames(DB ADB)
        {
            return DDLQuotedColNames(ADB, null);
        }

        /// <summary>
        /// A null table name is passed through unchanged, and the DB object decides how an
        /// unqualified list is written.
        /// </summary>
        public string DDLQuotedColNames(DB ADB, string ATableName)
        {
            return ADB.DDLColNameList(ATableName, ToStrings());
        }

        public string DDLQuotedColNames(DB ADB, string ATableName, bool ATableIsAlias)
        {
            return ADB.DDLColNameList(ATableName, ToStrings(), ATableIsAlias);
        }

        public List<string> ToStrings()
        {
            List<string> LStr = new List<string>();
            foreach (DBColumn Col in this)
            {
                LStr.Add(Col.Name);
            }
            return LStr;
        }
    }

}
