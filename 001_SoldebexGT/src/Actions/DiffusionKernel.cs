/*
 * Builds a diffusion kernel: address-book rows inner-joined with a relation table on one link
 * column, each row keyed by the link value and its diffusion-axis values. DiffusionKernel.Init
 * must run first to merge and tag both tables' columns. Then ToXml, GetKernelLinesAndSQL or
 * InitializeSQL builds the kernel SELECT, which a user's item filter can narrow, and the first two
 * also load its rows. DoLeftOuterJoin wraps that SELECT as subquery K and joins another table to
 * it on shared diffusion axes, optionally for one kernel row. SmallKernel carries the built SQL
 * and column data to run the same join without rows.
 */
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Xml;

namespace Soldebex.GT.Actions
{
    /// <summary>
    /// Describes the affectation rule table from the AffectationRuleTable element: its TableName,
    /// the column linking it to the address book, and one diffusion axis per DiffusionAxis child,
    /// in document order.
    /// </summary>
    public class RelationAffectation : DBTable
    {
        private string m_AxeLinkAddrbook;
        /// <summary>
        /// The field is readonly, but AxesDiffusions hands out this same list, so callers can
        /// change its contents.
        /// </summary>
        private readonly List<string> m_AxesDiffusions = new List<string>();

        public List<string> AxesDiffusions
        {
            get
            {
                return m_AxesDiffusions;
            }
        }

        public RelationAffectation(DB ADB, System.Xml.Linq.XElement ARoot):base(ADB)
        {
            System.Xml.Linq.XElement xRelAff = ARoot.Element("AffectationRuleTable");
            if (xRelAff == null)
            {
                throw new EGtActionInvalidConfig("No AffectationRule found.");
            }
            m_Name = xRelAff.Element("TableName").Value;
            m_AxeLinkAddrbook = xRelAff.Element("AxeLinkAddrBook").Value;
            // No DiffusionAxis elements leave the list empty; repeated values are kept as given.
            foreach(System.Xml.Linq.XElement xDiffAxis in xRelAff.Elements("DiffusionAxis"))
            {
                m_AxesDiffusions.Add(xDiffAxis.Value);
            }
        }
        public string AxeLinkAddrbook
        {
            get
            {
                return m_AxeLinkAddrbook;
            }
        }

        /// <summary>
        /// Asks DB.IsTablePrimaryKey whether the link column followed by all diffusion axes is the
        /// table's primary key, and throws EGtCliDataWrongRefAffPrimaryKey with the returned
        /// message if not; DoLeftOuterJoin selects kernel rows by these same columns.
        /// </summary>
        public void CheckKey()
        {
            string ErrMsg;
            List<string> ACols = new List<string>();
            ACols.Add(m_AxeLinkAddrbook);
            ACols.AddRange(m_AxesDiffusions);
            if (!DB.IsTablePrimaryKey(this.Name, ACols, true, out ErrMsg))
            {
                throw new EGtCliDataWrongRefAffPrimaryKey(ErrMsg);
            }
        }
        
    }

    /// <summary>
    /// Holds what DoLeftOuterJoin needs from a DiffusionKernel: the relation description, the
    /// kernel columns and their name set, the kernel SQL and its user parameter name; no kernel
    /// rows are kept, so only passed-in axis values can restrict the join.
    /// </summary>
    public class SmallKernel
    {
        private RelationAffectation relationAffectation;
        private DBColumnList tableColumns;
        private HashSet<string> tableColumnHash;
        private string sql;
        private string paramIdent;
        private const string KERNEL_ALIAS = "K";

        /// <summary>
        /// Takes whatever the kernel's properties return at that moment, so the kernel should
        /// already be initialized and have its SQL built; otherwise the columns or Sql are null.
        /// </summary>
        public static SmallKernel FromDiffusionKernel(DiffusionKernel kernel)
        {
            return new SmallKernel
            {
                relationAffectation = kernel.RelAff,
                tableColumns = kernel.TableColumns,
                tableColumnHash = kernel.TableColumnsHash,
                sql = kernel.Sql,
                paramIdent = kernel.ParamIdent,
            };
        }

        /// <summary>
        /// Builds the same query as DiffusionKernel.DoLeftOuterJoin, with AKVValues as the only row
        /// selector and ADB used for every name, parameter and command; a null AKVValues gives no
        /// WHERE and no ORDER BY.
        /// </summary>
        public DbDataReader DoLeftOuterJoin(
            DBTable ASrcTable,
            DB.OrderInfo[] AOrders,
            User AUser,
            AxesValues AKVValues,
            DB ADB,
            out bool AHasNoRows)
        {
            string strWhere = "";
            string strKernelWhere = "";
            List<object> prms = new List<object>();
            if (AKVValues != null)
            {
                List<string> colNames = AKVValues.GetColumns().ToList();
                List<object> row = AKVValues.GetValues().ToList();
                int iCol = 0;
                // Key columns are visited in kernel column order; one missing from AKVValues is
                // skipped without taking an index, so iCol always equals its value's position in
                // prms.
                for(int i = 0; i < this.tableColumns.Count; i++)
                {
                    DBColumn col = this.tableColumns[i];
                    if (col.Name == this.relationAffectation.AxeLinkAddrbook || this.relationAffectation.AxesDiffusions.Contains(col.Name))
                    {
                        int v = colNames.IndexOf(col.Name);
                        if (v >= 0)
                        {
                            prms.Add(row[v]);
                            if (!Convert.IsDBNull(row[v]))
                            {
                                strWhere += ADB.DDLColName(KERNEL_ALIAS, col.Name, true) + "=" + ADB.SQLMakeParam("SOLDEBEX_PARAM" + iCol.ToString())
                                    + " AND ";
                            }
                            else
                            {
                                strWhere += ADB.DDLColName(KERNEL_ALIAS, col.Name, true) + " is null  AND ";
                            }
                            iCol++;
                        }
                    }
                }
                strWhere = " WHERE " + strWhere.RemoveLastStr(" AND ");
                strKernelWhere = strWhere;
                // ORDER BY is only appended when a WHERE clause exists; the fallback query reuses
                // strKernelWhere without ordering.
                strWhere += " " + ADB.SQLGetOrderBy(AOrders);
            }
            DbDataReader reader = null;
            DBCommand cmd = null;
            AHasNoRows = false;
            try
            {
                string strSQLNoNull;
                string strSQLFull = "";
                string strSelCols = this.tableColumns.DDLQuotedColNames(ADB, KERNEL_ALIAS, true)
                    + "," + ASrcTable.DDLColNames(this.tableColumnHash);
                strSelCols = strSelCols.RemoveLastChar(',');
                // Source columns sharing a name with a diffusion axis, ignoring case, decide
                // between the outer join and the cross join.
                IEnumerable<string> interCols = ASrcTable.Columns.ToStrings().Intersect(this.relationAffectation.AxesDiffusions, StringComparer.InvariantCultureIgnoreCase);
                if (interCols.Count() > 0)
                {
                    strSQLNoNull = string.Format("SELECT {0} FROM ({1}) {2} LEFT OUTER JOIN {3} ON {4} {5}",
                        strSelCols,
                        this.sql,
                        KERNEL_ALIAS,
                        ASrcTable.DDLTableName(),
                        ADB.SQLWhereClause(KERNEL_ALIAS, true, ASrcTable.Name, false, interCols),
                        strWhere);
                }
                else
                {
                    strSQLNoNull = string.Format("SELECT {0} FROM ({1}) {2}, {3} {4}",
                        strSelCols,
                        this.sql,
                        KERNEL_ALIAS,
                        ASrcTable.DDLTableName(),
                        strWhere);
                    StringBuilder strSelColsFull = new StringBuilder(this.tableColumns.DDLQuotedColNames(ADB, KERNEL_ALIAS, true));
                    foreach (DBColumn col in ASrcTable.Columns)
                    {
                        if (!this.tableColumnHash.Contains(col.Name))
                        {
                            strSelColsFull.Append(", NULL AS " + ADB.DDLName(col.Name));
                        }
                    }
                    strSQLFull = string.Format("SELECT {0} FROM ({1}) {2} {3}", strSelColsFull.ToString(), this.sql, KERNEL_ALIAS, strKernelWhere);
                }
                cmd = ADB.CreateCommand(strSQLNoNull);
                if (!string.IsNullOrEmpty(this.paramIdent))
                {
                    // The kernel SQL has a user parameter only when it was built for a filtered
                    // user, so a user identifier must be supplied to bind it.
                    if (AUser == null)
                    {
                        throw new EGtException("AUser == null");
                    }
                    cmd.AddParameter(this.paramIdent, AUser.Identifier);
                }
                KernelUtils.CreateParameters(ADB, cmd, prms);
                reader = cmd.ExecuteReader();
                // The fallback runs only in the cross-join case and sets AHasNoRows so the caller
                // knows the source columns are all NULL.
                if (!reader.HasRows && !string.IsNullOrEmpty(strSQLFull))
                {
                    reader.Dispose();
                    cmd.Dispose();
                    cmd = ADB.CreateCommand(strSQLFull);
                    if (!string.IsNullOrEmpty(this.paramIdent))
                    {
                        cmd.AddParameter(this.paramIdent, AUser.Identifier);
                    }
                    KernelUtils.CreateParameters(ADB, cmd, prms);
                    reader = cmd.ExecuteReader();
                    AHasNoRows = true;
                }
                return reader;
            }
            catch (Exception e)
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
                throw e;
            }
            finally
            {
                if(cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Binds values under "SOLDEBEX_PARAM" plus their list index. DBNull entries are skipped,
    /// matching the "is null" tests built for them.
    /// </summary>
    public class KernelUtils
    {
        /// <summary>
        /// List indices must match the iCol numbers used when the WHERE text was built, since each
        /// index becomes the parameter suffix; a null list adds nothing.
        /// </summary>
        public static void CreateParameters(DB ADB, DBCommand ACmd, List<object> ALine)
        {
            if (ALine == null)
            {
                return;
            }
            for (int i = 0; i < ALine.Count; i++)
            {
                if (!Convert.IsDBNull(ALine[i]))
                {
                    ACmd.AddParameter(ADB.SQLMakeParam("SOLDEBEX_PARAM" + i.ToString()), ALine[i]);
                }
            }
        }
    }

    /// <summary>
    /// Owns the merged kernel columns, their usage flags, the loaded rows and the built SQL; Init
    /// must run before any SQL or row method, and a SQL build must come before DoLeftOuterJoin.
    /// </summary>
    public class DiffusionKernel
    {

        #region Fields
        private readonly AddressBook m_AddrBook;
        private readonly RelationAffectation m_RelAff;
        private DB m_DB;
        private DBColumnList m_TableColumns;
        /// <summary>
        /// Parallel to m_TableColumns: one ColumnUsage per column at the same index.
        /// </summary>
        private List<ColumnUsage> m_TableUsage;
        /// <summary>
        /// Each row holds one value per m_TableColumns entry in the same order; null until a query
        /// has loaded rows.
        /// </summary>
        private List<Object[]> m_Lines;
        private HashSet<string> m_TableColumnsHash;
        /// <summary>
        /// -1 when no kernel column matches the address book's email axis.
        /// </summary>
        private int m_IdxEMail;
        /// <summary>
        /// Kernel SELECT last built by ToXml, GetKernelLinesAndSQL or InitializeSQL;
        /// DoLeftOuterJoin uses it as the K subquery.
        /// </summary>
        private string m_SQL;
        /// <summary>
        /// Name of the parameter in m_SQL that takes the user identifier, or empty when the SQL has
        /// no user filter.
        /// </summary>
        private string m_ParamIdent;
        private bool m_Initialized;
        /// <summary>
        /// Set by GetKernelSelect; DoLeftOuterJoin refuses to run until it is true.
        /// </summary>
        private bool m_SQLInitialized;
        private Modele m_Modele;
        private const string KERNEL_ALIAS = "K";
        #endregion

        #region Constructor
        /// <summary>
        /// Constrcuteur du noyau de diffusion
        /// </summary>
        /// <param name="ADB">BD à utiliser pour les requêtes</param>
        /// <param name="AAddrBook">Description de la table NDD</param>
        /// <param name="ARelAff">Description de la table des regles d'affectation</param>
        /// <param name="AModele">Description du modele</param>
        public DiffusionKernel(DB ADB, AddressBook AAddrBook, RelationAffectation ARelAff, Modele AModele)
        {
            // Both tables' column lists are fetched here so Init can read Columns; no kernel query
            // runs yet.
            this.m_DB = ADB;
            this.m_AddrBook = AAddrBook;
            this.m_AddrBook.FetchColumns(true);
            this.m_RelAff = ARelAff;
            this.m_RelAff.FetchColumns(true);
            this.m_Modele = AModele;
        }
        #endregion
        #region Methods
        private void CreateParameters(DBCommand ACmd, List<object> ALine)
        {
            KernelUtils.CreateParameters(this.m_DB, ACmd, ALine);
        }

        /// <summary>
        /// Replaces m_Lines with every row the command returns and reads values by ordinal, so the
        /// SELECT must list columns in m_TableColumns order, as GetKernelSelect does.
        /// </summary>
        private void FillKernelLines(DBCommand ACmd)
        {
            using (DbDataReader reader = ACmd.ExecuteReader())
            {
                m_Lines = new List<object[]>();
                // Indices of the link column and the diffusion axes; only these are checked, and
                // the first string value holding a carriage return throws
                // EGtCliDataCannotContainCR, leaving m_Lines partly filled.
                HashSet<int> hashColsWithCR = new HashSet<int>();
                for (int i = 0; i < m_TableColumns.Count; i++)
                {
                    string strName = m_TableColumns[i].Name;
                    if (strName == this.m_RelAff.AxeLinkAddrbook || this.m_RelAff.AxesDiffusions.Contains(strName))
                    {
                        hashColsWithCR.Add(i);
                    }
                }
                while (reader.Read())
                {
                    Object[] l = new Object[m_TableColumns.Count];
                    for (int i = 0; i < this.m_TableColumns.Count; i++)
                    {
                        l[i] = reader.GetValue(i);
                        if (hashColsWithCR.Contains(i))
                        {
                            object oValue = l[i];
                            if (oValue != null)
                            {
                                if (oValue is string)
                                {
                                    string val = (string)oValue;
                                    if (val.IndexOf('\r') >= 0)
                                    {
                                        throw new EGtCliDataCannotContainCR("Table {0}, column {1} cannot contains a CR, Value: \n{2}", m_RelAff.Name, m_TableColumns[i].Name, val);
                                    }
                                }
                            }
                        }
                    }
                    this.m_Lines.Add(l);
                }
            }
        }

        /// <summary>
        /// Builds the kernel SELECT with the merged columns in m_TableColumns order; AParamIdent
        /// stays empty unless a user filter is added.
        /// </summary>
        private string GetKernelSelect(DB ACalDB, User AUser, int ABit, out string AParamIdent)
        {
            if (!this.m_Initialized)
            {
                throw new EGtException("Not initialized");
            }
            AParamIdent = "";
            const string strALIAS = "A";
            const string strRALIAS = "R";
            // Init puts the address book's own columns first and the relation's columns last, so
            // the first iJoinCount columns come from alias A and the rest from R. Example: address
            // book Id, Mail, Name and relation Id, Axe1 give Mail, Name, Id, Axe1, with iJoinCount
            // 4 - 2 = 2.
            int iJoinCount = m_TableColumns.Count - this.m_RelAff.Columns.Count;
            StringBuilder strSelect = new StringBuilder();
            for (int i = 0; i < m_TableColumns.Count; i++)
            {
                string strAlias;
                if (i < iJoinCount)
                {
                    strAlias = strALIAS;
                }
                else
                {
                    strAlias = strRALIAS;
                }
                if (i > 0)
                {
                    strSelect.Append(',');
                }
                strSelect.Append(this.m_DB.DDLColName(strAlias, m_TableColumns[i].Name, true));
            }
            // The join condition covers only the link column, built by SQLWhereClause between R
            // and A.
            string strSQL = string.Format("SELECT {0} FROM {1} {2} INNER JOIN {3} {4} ON {5}",
                    strSelect,
                    this.m_RelAff.DDLTableName(),
                    strRALIAS,
                    this.m_AddrBook.DDLTableName(),
                    strALIAS,
                    this.m_DB.SQLWhereClause(strRALIAS, true, strALIAS, true,
                        new List<string> { this.m_RelAff.AxeLinkAddrbook }
                    ));
            if (AUser != null)
            {
                // A filter for this model and bit keeps only relation rows that have a matching
                // row in the filter table for this user's identifier.
                ItemFilter IF = AUser.GetFilterForModelAndBit(ACalDB, this.m_Modele.Id, ABit);
                if (IF != null)
                {
                    AParamIdent = this.m_DB.SQLMakeParam("PARAMIDENT1");

                    strSQL += string.Format(" WHERE EXISTS (SELECT * FROM {0} W WHERE W.{1} = {2} AND ",
                        this.m_DB.DDLTableName(IF.TableName),
                        this.m_DB.DDLName(IF.AxeIdent),
                        AParamIdent
                        );
                    // With filtering axes X and Y the clause reads WHERE EXISTS (SELECT * FROM
                    // table W WHERE W.ident = param AND R.X = W.X AND R.Y = W.Y); with no axes
                    // only the identifier test remains once the trailing AND is removed.
                    foreach (string strAxe in IF.AxesFiltrants)
                    {
                        strSQL += string.Format("R.{0} = W.{0} AND ", this.m_DB.DDLName(strAxe));
                    }
                    strSQL = strSQL.RemoveLastStr(" AND ") + ")";
                }
            }
            // Marks the SQL as built, though callers store the returned text in m_SQL themselves.
            this.m_SQLInitialized = true;
            return strSQL;
        }

        /// <summary>
        /// Does its work only once; later calls return at once, even if the tables' columns have
        /// since changed.
        /// </summary>
        public void Init()
        {
            if (this.m_Initialized)
            {
                return;
            }

            this.m_TableColumns = new DBColumnList();
            this.m_TableUsage = new List<ColumnUsage>();
            this.m_IdxEMail = -1;
            // Relation columns win over address book columns of the same name, so the link column
            // appears once and is taken from the relation.
            HashSet<string> hashRelAffCols = this.m_RelAff.Columns.GetColumnsHashSet();
            foreach (DBColumn col in this.m_AddrBook.Columns)
            {
                //On enlève les colonnes de la table RelAff afin qu'elles ne soient pas dupliquées!
                if (!hashRelAffCols.Contains(col.Name))
                {
                    this.m_TableColumns.Add(col);
                }
            }
            foreach (DBColumn col in m_RelAff.Columns)
            {
                this.m_TableColumns.Add(col);
            }

            m_TableColumnsHash = this.m_TableColumns.GetColumnsHashSet();

            for (int i = 0; i < m_TableColumns.Count; i++)
            {
                ColumnUsage usage = ColumnUsage.cuNone;
                DBColumn kCol = this.m_TableColumns[i];
                // The email column is matched ignoring case, and only the first match counts; a
                // column that is both email and diffusion axis gets usage 3.
                if ((this.m_IdxEMail < 0) && String.Compare(kCol.Name, this.m_AddrBook.AxeEMail, true) == 0)
                {
                    this.m_IdxEMail = i;
                    usage |= ColumnUsage.cuEMail;
                }
                // List.Contains compares names case-sensitively, unlike the email match above.
                if (this.m_RelAff.AxesDiffusions.Contains(kCol.Name))
                {
                    usage |= ColumnUsage.cuAxeDiffusion;
                }
                this.m_TableUsage.Add(usage);
            }
            this.m_Initialized = true;
        }

        /// <summary>
        /// Copies every column of one loaded row with its name, type and usage; ARow must be a
        /// valid index into Lines, and DoSortCols has SortByColumnNames reorder the entries.
        /// </summary>
        public AxesValues LineToAxesValues(int ARow, bool DoSortCols)
        {
            AxesValues kv = new AxesValues();
            for (int iCol = 0; iCol < TableColumns.Count; iCol++)
            {
                AxisValue av = new AxisValue();
                av.ColName = TableColumns[iCol].Name;
                av.ColType = TableColumns[iCol].Type;
                av.ColUsage = ColumnsUsage[iCol];
                av.Value = Lines[ARow][iCol];
                kv.Add(av);
            }
            if (DoSortCols)
            {
                kv.SortByColumnNames(true);
            }
            return kv;
        }

        /// <summary>
        /// Keeps only the link column and columns flagged cuAxeDiffusion, always sorted; a
        /// diffusion flag added later through AddColumnUsage counts too.
        /// </summary>
        public AxesValues LineToKeyAxesValues(int ARow)
        {
            AxesValues kv = new AxesValues();
            for (int iCol = 0; iCol < TableColumns.Count; iCol++)
            {
                AxisValue av = new AxisValue();
                if (TableColumns[iCol].Name == this.m_RelAff.AxeLinkAddrbook ||
                    (ColumnsUsage[iCol] & ColumnUsage.cuAxeDiffusion) != 0)
                {
                    av.ColName = TableColumns[iCol].Name;
                    av.ColType = TableColumns[iCol].Type;
                    av.ColUsage = ColumnsUsage[iCol];
                    av.Value = Lines[ARow][iCol];
                    kv.Add(av);
                }
            }
            kv.SortByColumnNames(true);
            return kv;
        }

        /// <summary>
        /// Same shape as LineToAxesValues but with values left unset, so it needs no loaded row.
        /// </summary>
        public AxesValues ColumnsToEmptyAxesValues(bool DoSortCols)
        {
            AxesValues kv = new AxesValues();
            for (int iCol = 0; iCol < TableColumns.Count; iCol++)
            {
                AxisValue av = new AxisValue();
                av.ColName = TableColumns[iCol].Name;
                av.ColType = TableColumns[iCol].Type;
                av.ColUsage = ColumnsUsage[iCol];
                kv.Add(av);
            }
            if (DoSortCols)
            {
                kv.SortByColumnNames(true);
            }
            return kv;

        }

        /// <summary>
        /// Builds the kernel SQL for this user and bit, stores it for DoLeftOuterJoin, loads and
        /// checks the rows, then writes a Kernel element holding a Columns header and one VS
        /// element per row.
        /// </summary>
        public void ToXml(
            XmlWriter AWriter,
            DB ACalDB,
            User AUser,
            int ABit,
            bool AAddHasAccount = false)
        {
            if (!this.m_Initialized)
            {
                throw new EGtException("Not initialized");
            }
            string strParamIdent;
            string strSQLDL = GetKernelSelect(ACalDB, AUser, ABit, out strParamIdent);
            this.m_SQL = strSQLDL;
            this.m_ParamIdent = strParamIdent;
            using (DBCommand cmd = this.m_DB.CreateCommand(strSQLDL))
            {
                if (!string.IsNullOrEmpty(strParamIdent) && (AUser != null))
                {
                    cmd.AddParameter(strParamIdent, AUser.Identifier);
                }
                FillKernelLines(cmd);
                // An empty or invalid recipient email on any row aborts here, before any XML is
                // written.
                CheckEMailAddresses();
                HashSet<string> hashUsersEmail = new HashSet<string>();
                if (AAddHasAccount)
                {
                    // Only on request, the emails of the users from User.GetUsers are gathered; a
                    // row is flagged when its email matches one exactly, as the set compares
                    // case-sensitively.
                    hashUsersEmail = new HashSet<string>(User.GetUsers(ACalDB, false).ConvertAll<string>(user => user.EMail));
                }
                AWriter.WriteStartElement("Kernel");
                AWriter.WriteStartElement("Columns");
                // Headers come from the first row sorted by name, so an empty kernel writes an
                // empty Columns element; U is the usage flags as an integer and T the column type.
                if (this.m_Lines.Count > 0)
                {
                    AxesValues lstCols = LineToAxesValues(0, true);
                    for (int iCol = 0; iCol < lstCols.Count; iCol++)
                    {
                        AxisValue av = lstCols[iCol];
                        AWriter.WriteStartElement("Column");
                        AWriter.WriteAttributeString("U", ((int)av.ColUsage).ToString());
                        AWriter.WriteAttributeString("T", av.ColType.ToString());
                        AWriter.WriteString(av.ColName);
                        AWriter.WriteFullEndElement();
                    }
                }
                AWriter.WriteFullEndElement();
                for (int iRow = 0; iRow < m_Lines.Count; iRow++)
                {
                    // Rows use the same sorted order as the headers; Idx is the row's position in
                    // Lines, the value DoLeftOuterJoin takes as ARow.
                    AxesValues kv = LineToAxesValues(iRow, true);
                    kv.SaveToXml(AWriter, "VS", "Idx", iRow, hashUsersEmail.Contains(kv.GetEMail()));
                }
                AWriter.WriteFullEndElement();
            }
        }
        
        /// <summary>
        /// Rebuilds the SQL for this user and bit and reloads Lines, without the email check or XML
        /// output.
        /// </summary>
        public void GetKernelLinesAndSQL(
            DB ACalDB,
            User AUser,
            int ABit)
        {
            if (!this.m_Initialized)
            {
                throw new EGtException("Not initialized");
            }
            m_SQL = GetKernelSelect(ACalDB, AUser, ABit, out m_ParamIdent);
            using (DBCommand cmd = this.m_DB.CreateCommand(m_SQL))
            {
                // m_ParamIdent is only non-empty when AUser was non-null in GetKernelSelect, so
                // AUser is only used when it was given.
                if (!string.IsNullOrEmpty(m_ParamIdent))
                {
                    cmd.AddParameter(m_ParamIdent, AUser.Identifier);
                }
                FillKernelLines(cmd);
            }
        }

        /// <summary>
        /// Builds the kernel SQL with no user and bit 0, so DoLeftOuterJoin can run without loading
        /// rows; Lines are left as they were.
        /// </summary>
        public void InitializeSQL(DB ACalDB)
        {
            if (!this.m_Initialized)
            {
                throw new EGtException("Not initialized");
            }
            string strUselessParamIdent;
            m_SQL = GetKernelSelect(ACalDB, null, 0, out strUselessParamIdent);
        }

        /// <param name="ARow">if ARow &lt; 0, we use AKVValues instead</param>
        /// <param name="AKVValues">if AKVValues == null, we use ARow instead</param>
        /// <param name="AHasNoRows">AHasNoRows == true if this.tableColumns don't have rows</param>
        /// <returns>Extract of ASrcTable and KVValue</returns>
        public DbDataReader DoLeftOuterJoin(
            DBTable ASrcTable,
            DB.OrderInfo[] AOrders,
            User AUser,
            int ARow,
            AxesValues AKVValues,
            out bool AHasNoRows,
            DB aDb = null)
        {
            // aDb replaces the kernel's own DB for the names, parameters and commands of this call
            // only.
            var db = this.m_DB;
            if (aDb != null)
            {
                db = aDb;
            }

            if (!this.m_Initialized)
            {
                throw new EGtException("Not initialized");
            }
            if (!this.m_SQLInitialized)
            {
                throw new EGtException("SQL not initialized");
            }
            string strWhere = "";
            string strKernelWhere = "";
            List<object> prms = new List<object>();
            // ARow takes precedence over AKVValues; with ARow negative and AKVValues null the
            // whole kernel is joined with no WHERE or ORDER BY.
            if ((ARow >= 0) || (AKVValues != null))
            {
                int iCol = 0;
                if (ARow >= 0)
                {
                    // A loaded row gives a value for every key column, so the indices run from 0
                    // to the key count minus one; ARow must index rows loaded by ToXml or
                    // GetKernelLinesAndSQL.
                    object[] row = this.m_Lines[ARow];
                    for (int i = 0; i < this.m_TableColumns.Count; i++)
                    {
                        DBColumn col = this.m_TableColumns[i];
                        if (col.Name == this.m_RelAff.AxeLinkAddrbook || this.m_RelAff.AxesDiffusions.Contains(col.Name))
                        {
                            prms.Add(row[i]);
                            if (!Convert.IsDBNull(row[i]))
                            {
                                strWhere += db.DDLColName(KERNEL_ALIAS, col.Name, true) + "=" + db.SQLMakeParam("SOLDEBEX_PARAM" + iCol.ToString())
                                    + " AND ";
                            }
                            else
                            {
                                strWhere += db.DDLColName(KERNEL_ALIAS, col.Name, true) + " is null  AND ";
                            }
                            iCol++;
                        }
                    }
                }
                else
                {
                    List<string> colNames = AKVValues.GetColumns().ToList();
                    List<object> row = AKVValues.GetValues().ToList();
                    // Only the key columns named in AKVValues are used, matched by exact name;
                    // iCol advances only for them, which keeps it aligned with prms.
                    for(int i = 0; i < this.m_TableColumns.Count; i++)
                    {
                        DBColumn col = this.m_TableColumns[i];
                        if (col.Name == this.m_RelAff.AxeLinkAddrbook || this.m_RelAff.AxesDiffusions.Contains(col.Name))
                        {
                            int v = colNames.IndexOf(col.Name);
                            if (v >= 0)
                            {
                                prms.Add(row[v]);
                                if (!Convert.IsDBNull(row[v]))
                                {
                                    strWhere += db.DDLColName(KERNEL_ALIAS, col.Name, true) + "=" + db.SQLMakeParam("SOLDEBEX_PARAM" + iCol.ToString())
                                        + " AND ";
                                }
                                else
                                {
                                    strWhere += db.DDLColName(KERNEL_ALIAS, col.Name, true) + " is null  AND ";
                                }
                                iCol++;
                            }
                        }
                    }
                }
                // Example: for key columns L, A1, A2 where A1 is DBNull, this gives WHERE K.L =
                // SOLDEBEX_PARAM0 AND K.A1 is null AND K.A2 = SOLDEBEX_PARAM2, and prms holds
                // three values of which CreateParameters binds indices 0 and 2.
                strWhere = " WHERE " + strWhere.RemoveLastStr(" AND ");
                strKernelWhere = strWhere;
                strWhere += " " + db.SQLGetOrderBy(AOrders);
            }
            DbDataReader reader = null;
            DBCommand cmd = null;
            AHasNoRows = false;
            try
            {
                string strSQLNoNull;
                string strSQLFull = "";
                // Kernel columns come first under alias K, then the source columns not already in
                // the kernel; when the source adds none the text ends in a comma, which
                // RemoveLastChar drops.
                string strSelCols = this.m_TableColumns.DDLQuotedColNames(db, KERNEL_ALIAS, true)
                    + "," + ASrcTable.DDLColNames(this.m_TableColumnsHash);
                strSelCols = strSelCols.RemoveLastChar(',');
                IEnumerable<string> interCols = ASrcTable.Columns.ToStrings().Intersect(this.m_RelAff.AxesDiffusions, StringComparer.InvariantCultureIgnoreCase);
                if (interCols.Count() > 0)
                {
                    // Every kernel row is kept even when no source row matches, with NULLs in the
                    // source columns.
                    strSQLNoNull = string.Format("SELECT {0} FROM ({1}) {2} LEFT OUTER JOIN {3} ON {4} {5}",
                        strSelCols,
                        this.m_SQL,
                        KERNEL_ALIAS,
                        ASrcTable.DDLTableName(),
                        db.SQLWhereClause(KERNEL_ALIAS, true, ASrcTable.Name, false, interCols),
                        strWhere);
                }
                else
                {
                    // With no shared axis every kernel row is paired with every source row, which
                    // returns nothing when the source table is empty.
                    strSQLNoNull = string.Format("SELECT {0} FROM ({1}) {2}, {3} {4}",
                        strSelCols,
                        this.m_SQL,
                        KERNEL_ALIAS,
                        ASrcTable.DDLTableName(),
                        strWhere);
                    // Fallback query giving the kernel rows alone, plus a NULL column for each
                    // extra source column, so the caller still finds those column names.
                    StringBuilder strSelColsFull = new StringBuilder(this.m_TableColumns.DDLQuotedColNames(db, KERNEL_ALIAS, true));
                    foreach (DBColumn col in ASrcTable.Columns)
                    {
                        if (!this.m_TableColumnsHash.Contains(col.Name))
                        {
                            strSelColsFull.Append(", NULL AS "+db.DDLName(col.Name));
                        }
                    }
                    strSQLFull = string.Format("SELECT {0} FROM ({1}) {2} {3}", strSelColsFull.ToString(), this.m_SQL, KERNEL_ALIAS, strKernelWhere);
                }
                cmd = db.CreateCommand(strSQLNoNull);
                // The user parameter is bound whenever the kernel SQL holds one.
                if (!string.IsNullOrEmpty(this.m_ParamIdent))
                {
                    // A user is required whenever the kernel SQL was built with a user filter.
                    if (AUser == null)
                    {
                        throw new EGtException("AUser == null");
                    }
                    cmd.AddParameter(this.m_ParamIdent, AUser.Identifier);
                }
                CreateParameters(cmd, prms);
                reader = cmd.ExecuteReader();
                // The empty cross-join reader is replaced by the fallback, and AHasNoRows tells
                // the caller the source values are absent.
                if (!reader.HasRows && !string.IsNullOrEmpty(strSQLFull))
                {
                    reader.Dispose();
                    cmd.Dispose();
                    cmd = db.CreateCommand(strSQLFull);
                    if (!string.IsNullOrEmpty(this.m_ParamIdent))
                    {
                        cmd.AddParameter(this.m_ParamIdent, AUser.Identifier);
                    }
                    CreateParameters(cmd, prms);
                    reader = cmd.ExecuteReader();
                    AHasNoRows = true;
                }
                // The caller owns the returned reader and must dispose it; the command is disposed
                // in finally as the method returns.
                return reader;
            }
            catch (Exception e)
            {
                // Releases what was opened before the exception propagates to the caller.
                if (reader != null)
                {
                    reader.Dispose();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
                throw e;
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Lists the columns whose usage includes cuAxeDiffusion, in kernel order. Example: Region
        /// North and Site 12 give (Region:North),(Site:12), and a DBNull value prints as an empty
        /// string.
        /// </summary>
        public string GetEntityString(int ARow)
        {
            object[] line = this.m_Lines[ARow];
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                if ((this.ColumnsUsage[i] & ColumnUsage.cuAxeDiffusion) != 0)
                {
                    sb.Append(string.Format("({0}:{1}),", TableColumns[i].Name, Convert.ToString(line[i])));
                }
            }
            return sb.ToString().RemoveLastChar(',');
        }

        /// <summary>
        /// Returns false, with ErrMsg naming the row's diffusion-axis values, when the address is
        /// null or empty or cannot be parsed.
        /// </summary>
        public bool CheckEMailAddress(string AEMailAddress, int ARow, out string ErrMsg)
        {
            ErrMsg = "";
            System.Net.Mail.MailAddressCollection AEMailAddressCollection = new System.Net.Mail.MailAddressCollection();
            try
            {
                if (string.IsNullOrEmpty(AEMailAddress))
                {
                    ErrMsg = string.Format("Entity: {0} empty email", GetEntityString(ARow));
                    return false;
                }
                // Semicolons become commas so that a semicolon-separated list is parsed as several
                // addresses by MailAddressCollection.Add, which throws on malformed input.
                AEMailAddressCollection.Add(AEMailAddress.Replace(';', ','));
                return true;
            }
            catch
            {
                ErrMsg = string.Format("Entity: {0}  Invalid email: {1}", GetEntityString(ARow), AEMailAddress);
                return false;
            }
        }

        /// <summary>
        /// Checks every loaded row and throws one EGtCliDataInvalidEMailFromCA listing each failing
        /// row on its own line, so all bad addresses are reported at once.
        /// </summary>
        public void CheckEMailAddresses()
        {
            bool bDoRaise = false;
            bool first = true;
            StringBuilder message = new StringBuilder("");
            for (int i = 0; i < this.m_Lines.Count; i++)
            {
                string strErrMsg;
                string strEMail = this.GetMailRecipientEMail(i);
                if (!this.CheckEMailAddress(strEMail, i, out strErrMsg))
                {
                    bDoRaise = true;
                    if (!first)
                    {
                        message.Append("\n");
                    }
                    message.Append(strErrMsg);
                    first = false;
                }
            }
            if (bDoRaise)
            {
                throw new EGtCliDataInvalidEMailFromCA(message.ToString());
            }
        }

        /// <summary>
        /// Returns null when there is no email column, the value is DBNull, or its text is empty;
        /// otherwise it returns the value as a string.
        /// </summary>
        public string GetMailRecipientEMail(int Row)
        {
            object[] line = Lines[Row];
            string strRecipientEMail = "";
            if (IdxEMail >= 0)
            {
                if (!Convert.IsDBNull(line[IdxEMail]))
                {
                    strRecipientEMail = line[IdxEMail].ToString();
                }
            }
            if (string.IsNullOrEmpty(strRecipientEMail))
            {
                return null;
            }
            return strRecipientEMail;
        }

        /// <summary>
        /// Adds flags with bitwise OR and keeps those already set; Col indexes TableColumns.
        /// </summary>
        public void AddColumnUsage(int Col, ColumnUsage AUsage)
        {
            this.m_TableUsage[Col] |= AUsage;
        }

        /// <summary>
        /// Compares the whole usage with cuAxeDiffusion, so a diffusion axis that also carries
        /// another flag, such as the email column or an added usage, is left out.
        /// </summary>
        public List<string> GetDiffusionAxis()
        {
            List<string> Axis = new List<string>();
            for (int i = 0; i < this.m_TableColumns.Count; i++)
            {
                if (m_TableUsage[i] == ColumnUsage.cuAxeDiffusion)
                {
                    Axis.Add(m_TableColumns[i].Name);
                }
            }
            return Axis;
        }

        #endregion

        #region Properties
        public AddressBook AddrBook
        {
            get
            {
                return m_AddrBook;
            }
        }
        public RelationAffectation RelAff
        {
            get
            {
                return m_RelAff;
            }
        }
        /// <summary>
        /// Null until Init runs.
        /// </summary>
        public DBColumnList TableColumns
        {
            get
            {
                return m_TableColumns;
            }
        }
        public HashSet<string> TableColumnsHash
        {
            get
            {
                return m_TableColumnsHash;
            }
        }
        public List<ColumnUsage> ColumnsUsage
        {
            get
            {
                return m_TableUsage;
            }
        }
        /// <summary>
        /// Null until a query has loaded rows.
        /// </summary>
        public List<Object[]> Lines
        {
            get
            {
                return m_Lines;
            }
        }
        public int IdxEMail
        {
            get
            {
                return m_IdxEMail;
            }
        }
        public string Sql
        {
            get
            {
                return m_SQL;
            }
        }
        public string ParamIdent
        {
            get
            {
                return m_ParamIdent;
            }
        }
        #endregion

	
        /// <summary>
        /// Later queries use ADB, while the column lists and SQL already built are kept.
        /// </summary>
        public void changeDB(DB ADB)
        {
            m_DB=ADB;
        }
    }
}
