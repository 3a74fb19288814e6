/*
 * Maps a database server class name to the DB subclass type used for it, matching
 * case-insensitively by upper-casing the name and falling back to the base DB type for unknown
 * names. The mapping is filled lazily on the first GetDBClass call, under a lock, and several
 * version names share one type.
 */
using System;
using System.Collections.Generic;

namespace Soldebex.GT.Database
{
  /// <summary>
  /// Generic and singleton factory mapping a database server class name to the database class to use.
  /// </summary>
  public static class DBFactory
  {
    public const string SQLSERVER = "SQLSERVER";
    public const string POSTGRESQL = "POSTGRESQL";
    public const string FIREBIRD = "FIREBIRD";
    public const string ORACLE="ORACLE";
    public const string DB2="DB2";
    public const string SQLSERVER2008 = "SQLSERVER2008";
    public const string SQLSERVER2012 = "SQLSERVER2012";
    public const string SQLSERVER2014 = "SQLSERVER2014";
    public const string SQLSERVER2016 = "SQLSERVER2016";
    public const string SQLSERVER2017 = "SQLSERVER2017";

    public const string EMBFIREBIRD = "EMBFIREBIRD";

    /// <summary>
    /// Filled once by InitDBFactory and only read after that.
    /// </summary>
    private static readonly Dictionary<string, Type> m_DBClassesMapping=new Dictionary<string, Type>();
    private static bool m_Initialized = false;
    private static object thisLock=new object();

    private static void InitDBFactory()
    {
      // The flag is tested inside the lock, so racing first callers fill the map once; a second
      // fill would make Add throw on the duplicate keys.
      lock (thisLock) {
        if (m_Initialized)
          return;

        m_DBClassesMapping.Add(SQLSERVER, typeof(DBSQLServer));
        m_DBClassesMapping.Add(SQLSERVER2008, typeof(DBSQLServer2008));
        // SQL Server 2012 through 2017 all reuse DBSQLServer2008, and EMBFIREBIRD below reuses
        // DBFirebird.
        m_DBClassesMapping.Add(SQLSERVER2012, typeof(DBSQLServer2008));
        m_DBClassesMapping.Add(SQLSERVER2014, typeof(DBSQLServer2008));
        m_DBClassesMapping.Add(SQLSERVER2016, typeof(DBSQLServer2008));
        m_DBClassesMapping.Add(SQLSERVER2017, typeof(DBSQLServer2008));
        m_DBClassesMapping.Add(POSTGRESQL, typeof(DBPostgreSQL));
        m_DBClassesMapping.Add(FIREBIRD, typeof(DBFirebird));
        m_DBClassesMapping.Add(EMBFIREBIRD, typeof(DBFirebird));
        m_DBClassesMapping.Add(ORACLE, typeof(DBOracle));
        m_DBClassesMapping.Add(DB2,typeof(DBDB2));

        m_Initialized = true;
      }
    }

    public static Type GetDBClass(string ADatabaseServerClass)
    {
      InitDBFactory();

      Type ResultType;
      // "sqlserver2014" becomes "SQLSERVER2014" and yields DBSQLServer2008, and "MYSQL" yields
      // typeof(DB); a null name throws on ToUpperInvariant.
      if (!m_DBClassesMapping.TryGetValue(ADatabaseServerClass.ToUpperInvariant(), out ResultType))
        ResultType = typeof(DB);

      return ResultType;
    }

  } //DBFactory
} //namespace
