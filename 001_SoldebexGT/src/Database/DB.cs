using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Text;
using Soldebex.GT.QstX;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.Database
{
    /// <summary>
    /// Classe de base abstraite des accès en base de données
    /// </summary>
    public abstract partial class DB
    {
        #region GetTables options
        private const string SCHEMA_COLUMNS = "Columns";
        private const string SCHEMA_TABLES = "Tables";
        private const string SCHEMA_VIEWS = "Views";
        
        private const string SCHEMA_COLUMN_NAME = "COLUMN_NAME";
        private const string SCHEMA_COLUMNS_DATA_TYPE = "DATA_TYPE";
        private const string SCHEMA_SCHEMA_NAME = "TABLE_SCHEMA";
        private const string SCHEMA_TABLE_NAME = "TABLE_NAME";
        private const string SCHEMA_VIEW_NAME = "VIEW_NAME";
        private const string SCHEMA_TABLE_TYPE = "TABLE_TYPE";
        #endregion

        // invariant name of built-in OLEDB provider
        private const string ProviderInvariantNameOLEDB = "System.Data.OleDb";

        // default type definitions for DDL (can be overrided in subclasses)
        // VARCHAR usually has an additional limit specification
        private const string DDL_VARCHAR_DEFAULT = "VARCHAR";

        private const string DDL_TEXT_DEFAULT = "TEXT";

        private const string DDL_DATE_DEFAULT = "DATE";
        private const string DDL_TIME_DEFAULT = "TIME";
        private const string DDL_DATETIME_DEFAULT = "DATETIME";
        private const string DDL_INTEGER_DEFAULT = "INTEGER";
        private const string DDL_DOUBLE_DEFAULT = "DOUBLE PRECISION";

        public class DBParams
        {
            public string ConnectionString;
            public string AddConnectionString;
            public string TypeName;
            public string Password;
            public bool IntegratedSecurity;
            public bool DDLCaseSensitive;
            public string Schema;
            private bool m_SQLLogging;
            public DBParams(bool ASQLLogging)
                : base()
            {
                m_SQLLogging = ASQLLogging;
            }
            public DBParams()
                : this(false)
            {
            }
            public void CopyTo(DBParams ADest)
            {
                ADest.ConnectionString = this.ConnectionString;
                ADest.AddConnectionString = this.AddConnectionString;
                ADest.TypeName = this.TypeName;
                ADest.Password = this.Password;
                ADest.IntegratedSecurity = this.IntegratedSecurity;
                ADest.DDLCaseSensitive = this.DDLCaseSensitive;
                ADest.Schema = this.Schema;
                // The private logging flag is copied too, because it has no setter.
                ADest.m_SQLLogging = this.m_SQLLogging;
            }
            public bool SQLLogging
            {
                get { return m_SQLLogging; }
            }
        }

        public const int DEFAULT_MIN_COMMAND_TIMEOUT = 600;

        public const int DEFAULT_COMMAND_TIMEOUT = 600;

        public const int DEFAULT_MAX_COMMAND_TIMEOUT = 21600;

        public enum OrderDirection { Asc, Desc }

        public class OrderInfo
        {
            public DBTable Table;

            public string Alias;

            public string FieldName;

            public OrderDirection Direction;

            public OrderInfo()
                : base()
            {
            }

            public OrderInfo(DBTable ATable, string AAlias, string AFieldName, OrderDirection ADirection)
                : base()
            {
                this.Table = ATable;
                this.Alias = AAlias;
                this.FieldName = AFieldName;
                this.Direction = ADirection;
            }
        }

        public DB(DBParams AParams)
        {
            // The parameters are copied, so later changes to the caller's object do not affect
            // this connection.
            m_Params = new DBParams();
            AParams.CopyTo(m_Params);
            m_CommandTimeout = DEFAULT_COMMAND_TIMEOUT;
        }

        /// <summary>
        /// Factory method pour créer une classe DB spécifique au SGBD utilisé. Créée une connexion à la base.
        /// </summary>
        /// <param name="AParams">Paramètres de connexion</param>
        /// <param name="Errmsg">Message d'erreur éventuel</param>
        /// <returns>Objet de la classe DB de connexion correspondante au SGBD utilisé.</returns>
        public static DB CreateAndConnectDB(DBParams AParams, bool AIsCAlDB, out string Errmsg)
        {
            // The concrete DB subclass is chosen by TypeName and built through its constructor
            // that takes a DBParams.
            DB LDB = (DB)Activator.CreateInstance(DBFactory.GetDBClass(AParams.TypeName), new object[] { AParams });
            LDB.m_SQLLogging = AParams.SQLLogging;
            // On failure null is returned and Errmsg holds the provider message. The connection
            // string is logged, not the password, which is added only inside FullConnectionString.
            if (!LDB.Connect(out Errmsg))
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Connection to {0} failed", LDB.Params.ConnectionString);
                return null;
            }
            // The CalDB flag is set only on a successful connection.
            LDB.m_IsCalDB = AIsCAlDB;
            return LDB;
        }

        /// <summary>
        /// Retourne le nom invariant du provider utilisé (Implémenté en version de base pour le provider OLEDB), peut être surchargé pour le SGBD spécifique.
        /// </summary>
        /// <returns>Nom invariant du provider utilisé</returns>
        public virtual string ProviderInvariantName()
        {
            return ProviderInvariantNameOLEDB;
        }

        /// <summary>
        /// Retourne le nom du Password en fonction du SGBD. (Password par défaut de type OLEDB)
        /// </summary>
        /// <returns>Nom du Password</returns>
        protected virtual string GetPasswordConnectionString()
        {
            return "Password";
        }

        /// <summary>
        /// La chaîne de connexion complête
        /// </summary>
        /// <returns>Chaîne de connexion à la base de données complète</returns>
        private string FullConnectionString()
        {
            // Trailing ';' is dropped so each appended part adds exactly one separator. Example:
            // "Data Source=x;" becomes "Data Source=x;Password=…" and then ";Opt=1" when
            // AddConnectionString is ";;Opt=1".
            string LConnectionString = StringUtils.RemoveLastChar(m_Params.ConnectionString, ';');
            if (!m_Params.IntegratedSecurity)
            {
                // The stored password is decrypted only here, at connection time. With integrated
                // security no password key is added at all.
                LConnectionString += string.Format(";{0}={1}", this.GetPasswordConnectionString(), EncryptionHelper.Decrypt(m_Params.Password));
            }
            if (!string.IsNullOrEmpty(m_Params.AddConnectionString))
            {
                string LConn = m_Params.AddConnectionString;
                // Leading semicolons are removed one by one so the join never produces an empty
                // ";;" entry.
                while (LConn.StartsWith(";"))
                {
                    LConn = LConn.Remove(0, 1);
                }
                LConnectionString += ";" + LConn;
            }
            return LConnectionString;
        }

        public string Name
        {
            get { return m_Connection.Database; }
        }

        /// <summary>
        /// Etablit la connection avec la base de données. Si une connection antérieure est en cours d'utilisation, elle est fermée
        /// </summary>
        /// <returns></returns>
        public bool Connect(out string Errmsg)
        {
            Errmsg = "";
            // Any earlier connection is closed first, and its open transaction is rolled back.
            Disconnect();
            try
            {
                DbProviderFactory LFactory = DbProviderFactories.GetFactory(ProviderInvariantName());
                m_Connection = LFactory.CreateConnection();
                m_Connection.ConnectionString = FullConnectionString();
                // The handler is attached before Open, so the opening state change is also raised.
                m_Connection.StateChange += new StateChangeEventHandler(this.StateChangeHandler);
                m_Connection.Open();
            }
            catch (Exception LException)
            {
                // A half-built connection is disposed and the transaction reference dropped, which
                // leaves the object in the "not connected" state.
                if (m_Connection != null)
                {
                    m_Connection.Dispose();
                    m_Connection = null;
                    m_CurrentTransaction = null;
                }
                GTEnvironment.Instance.AddToLog(LogLevel.Error, LException.Message);
                Errmsg = LException.Message;
                return false;
            }
            return true;
        }

        private void StateChangeHandler(object sender, StateChangeEventArgs e)
        {
        }

        /// <summary>
        /// Permet de savoir si la connection à la base de données est encore en cours d'utilisation
        /// </summary>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public bool CheckConnection(out string ErrMsg)
        {
            ErrMsg = "";
            if (m_Connection == null)
            {
                ErrMsg = "not connected";
                return false;
            }
            if (m_Connection.State == ConnectionState.Closed)
            {
                ErrMsg = "connection closed";
                return false;
            }
            if (m_Connection.State == ConnectionState.Broken)
            {
                ErrMsg = "broken connection";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Force la déconnexion avec la base de données et libère immédiatement les ressources associées.
        /// </summary>
        public void Disconnect()
        {
            if (m_Connection != null)
            {
                // A pending transaction is rolled back, never committed, before the connection is
                // closed.
                RollbackTransaction();
                m_Connection.Close();
                m_Connection.Dispose();
                m_Connection = null;
            }
        }


        /// <summary>
        /// Remplace tout objet NULL par DBNull dans une collection de paramètres
        /// </summary>
        /// <param name="AParams"></param>
        public virtual void ProcessParameters(DbParameterCollection AParams)
        {
            // Providers reject a null parameter value, so null is replaced with DBNull to send SQL
            // NULL.
            foreach (DbParameter LParam in AParams)
            {
                if (LParam.Value == null)
                {
                    LParam.Value = DBNull.Value;
                }
            }
        }

        /// <summary>
        /// Créée une commande seulement à partir du connecteur
        /// </summary>
        /// <returns></returns>
        public DbCommand CreateSimpleCommand()
        {
            return m_Connection.CreateCommand();
        }

        /// <summary>
        /// Créée une commande à partir du SQL fourni
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public DBCommand CreateCommand(string SQL)
        {
            return CreateCommand(SQL, true);
        }

        /// <summary>
        /// Créée une commande avec la requête formatée.
        /// </summary>
        /// <param name="SQL">Requête SQL à formater.</param>
        /// <param name="args">Liste d'Objets au format indéterminé.</param>
        public DBCommand CreateCommand(string SQL, params object[] args)
        {
            // The arguments are formatted straight into the SQL text, so any braces in SQL must be
            // doubled.
            return CreateCommand(string.Format(SQL, args));
        }

        /// <summary>
        /// Créée une commande à partir du SQL fourni
        /// </summary>
        /// <param name="SQL"></param>
        /// <param name="AUseTransaction"></param>
        /// <returns></returns>
        public DBCommand CreateCommand(string SQL, bool AUseTransaction)
        {
            // Null is returned when there is no connection or it cannot be brought to the Open
            // state, so callers must check the result.
            if (m_Connection == null)
            {
                return null;
            }
            if (m_Connection.State != ConnectionState.Open)
            {
                m_Connection.Open();
            }
            if (m_Connection.State != ConnectionState.Open)
            {
                return null;
            }
            DbCommand LCommand = m_Connection.CreateCommand();
            if (AUseTransaction)
            {
                // Without AUseTransaction the command runs outside the current transaction. With
                // it, the command may still have no transaction when none is active.
                LCommand.Transaction = m_CurrentTransaction;
            }
            LCommand.CommandText = SQL;
            if (SQLLogging)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.SQL, SQL);
            }
            return new DBCommand(this, LCommand);
        }

        #region Command Update/Insert
        public DBCommand CreateInsertCommand(GTDBConsts.GTTable ATable, params string[] AFields)
        {
            return CreateInsertCommand(ATable, true, AFields);
        }
        public DBCommand CreateInsertCommand(GTDBConsts.GTTable ATable, bool AUseTransaction, params string[] AFields)
        {
            return CreateInsertCommand(this.GTTableName(ATable, false), AUseTransaction, AFields);
        }
        public DBCommand CreateInsertCommand(string ATableName, params string[] AFields)
        {
            return CreateInsertCommand(ATableName, true, AFields);
        }
        public DBCommand CreateInsertCommand(string ATableName, bool AUseTransaction, params string[] AFields)
        {
            // At least one field is required, because an empty column list would produce invalid
            // SQL.
            if (AFields.Length == 0)
            {
                throw new EGtException("Invalid params");
            }

            // Forge de la commande
            StringBuilder LSQLFields = new StringBuilder();
            StringBuilder LSQLValues = new StringBuilder();
            for (int i = 0; i < AFields.Length; i++)
            {
                if (i > 0)
                {
                    LSQLFields.Append(',');
                    LSQLValues.Append(',');
                }
                string LField = DDLName(AFields[i]);
                LSQLFields.Append(LField);
                if (DDLCaseSensitive)
                {
                    // In case-sensitive mode field names are quoted, and a quoted name cannot form
                    // a parameter name. Parameters are therefore numbered by field position
                    // instead, for example SOLDEBEX_PARAM0 and SOLDEBEX_PARAM1.
                    LSQLValues.Append(SQLMakeParam(S_SOLDEBEX_PARAM + i.ToString()));
                }
                else
                {
                    // In the other mode the parameter is named after the field. Giving the same
                    // field twice yields two parameters with the same name.
                    LSQLValues.Append(SQLMakeParam(LField));
                }
            }
            LSQLFields.Insert(0, '(');
            LSQLFields.Append(')');
            LSQLValues.Insert(0, " VALUES (");
            LSQLValues.Append(')');
            LSQLFields.Append(LSQLValues);
            DBCommand LCommand = this.CreateCommand("INSERT INTO " + this.DDLTableName(ATableName) + LSQLFields.ToString(), AUseTransaction);

            // Ajout des paramètres
            for (int i = 0; i < AFields.Length; i++)
            {
                string LField = this.DDLName(AFields[i]);
                string LPName;
                if (DDLCaseSensitive)
                {
                    LPName = SQLMakeParam(S_SOLDEBEX_PARAM + i.ToString());
                }
                else
                {
                    LPName = SQLMakeParam(LField);
                }
                DbParameter LParam = LCommand.AddParameter(LPName);
                LParam.Direction = ParameterDirection.Input;
                // SourceColumn holds the processed field name, quoted when DDLCaseSensitive is
                // set, not the raw name that was passed in.
                LParam.SourceColumn = LField;
            }

            return LCommand;
        }

        public DBCommand CreateUpdateCommand(GTDBConsts.GTTable ATable, string AFieldId, long AId, params string[] AFields)
        {
            return CreateUpdateCommand(ATable, AFieldId, AId, true, AFields);
        }

        public DBCommand CreateUpdateCommand(GTDBConsts.GTTable ATable, string AFieldId, long AId, bool AUseTransaction, params string[] AFields)
        {
            return CreateUpdateCommand(this.GTTableName(ATable, false), AFieldId, AId, AUseTransaction, AFields);
        }

        public DBCommand CreateUpdateCommand(string ATableName, string AFieldId, long AId, params string[] AFields)
        {
            return CreateUpdateCommand(ATableName, AFieldId, AId, true, AFields);
        }

        public DBCommand CreateUpdateCommand(string ATableName, string AFieldId, long AId, bool AUseTransaction, params string[] AFields)
        {
            if (AFields.Length == 0)
            {
                throw new EGtException("Invalid params");
            }

            // Forge de la commande
            StringBuilder LSQL = new StringBuilder("UPDATE " + this.DDLTableName(ATableName) + " SET ");
            for (int i = 0; i < AFields.Length; i++)
            {
                if (i > 0)
                {
                    LSQL.Append(',');
                }
                string LField = DDLName(AFields[i]);
                LSQL.Append(LField);
                LSQL.Append(" = ");
                if (DDLCaseSensitive)
                {
                    LSQL.Append(SQLMakeParam(S_SOLDEBEX_PARAM + i.ToString()));
                }
                else
                {
                    LSQL.Append(SQLMakeParam(LField));
                }
            }
            LSQL.Append(" WHERE ");
            LSQL.Append(DDLName(AFieldId));
            LSQL.Append(" = ");
            // The key is a long and is written into the SQL text as a number, not passed as a
            // parameter.
            LSQL.Append(AId.ToString());
            DBCommand LCommand = CreateCommand(LSQL.ToString(), AUseTransaction);

            // Ajout des paramètres
            for (int i = 0; i < AFields.Length; i++)
            {
                string LField = DDLName(AFields[i]);
                string LPName;
                if (DDLCaseSensitive)
                {
                    LPName = SQLMakeParam(S_SOLDEBEX_PARAM + i.ToString());
                }
                else
                {
                    LPName = SQLMakeParam(LField);
                }
                DbParameter LParam = LCommand.AddParameter(LPName);
                LParam.Direction = ParameterDirection.Input;
                LParam.SourceColumn = LField;
            }

            return LCommand;
        }

        //-----------UPDATE2-----------//
        public DBCommand CreateUpdate2Command(GTDBConsts.GTTable ATable, string AFieldId, long AId, string AFieldId2, long AId2, params string[] AFields)
        {
            return CreateUpdate2Command(ATable, AFieldId, AId, AFieldId2, AId2, true, AFields);
        }

        public DBCommand CreateUpdate2Command(GTDBConsts.GTTable ATable, string AFieldId, long AId, string AFieldId2, long AId2, bool AUseTransaction, params string[] AFields)
        {
            return CreateUpdate2Command(this.GTTableName(ATable, false), AFieldId, AId, AFieldId2, AId2, AUseTransaction, AFields);
        }

        public DBCommand CreateUpdate2Command(string ATableName, string AFieldId, long AId, string AFieldId2, long AId2, params string[] AFields)
        {
            return CreateUpdate2Command(ATableName, AFieldId, AId, AFieldId2, AId2, true, AFields);
        }

        public DBCommand CreateUpdate2Command(string ATableName, string AFieldId, long AId, string AFieldId2, long AId2, bool AUseTransaction, params string[] AFields)
        {
            if (AFields.Length == 0)
            {
                throw new EGtException("Invalid params");
            }

            // Forge de la commande
            StringBuilder LSQL = new StringBuilder("UPDATE " + this.DDLTableName(ATableName) + " SET ");
            for (int i = 0; i < AFields.Length; i++)
            {
                if (i > 0)
                {
                    LSQL.Append(',');
                }
                string LField = DDLName(AFields[i]);
                LSQL.Append(LField);
                LSQL.Append(" = ");
                if (DDLCaseSensitive)
                {
                    LSQL.Append(SQLMakeParam(S_SOLDEBEX_PARAM + i.ToString()));
                }
                else
                {
                    LSQL.Append(SQLMakeParam(LField));
                }
            }
            LSQL.Append(" WHERE ");
            LSQL.Append(DDLName(AFieldId));
            LSQL.Append(" = ");
            // The first key is formatted inline as a number, as in the single-key update.
            LSQL.Append(AId.ToString());
            LSQL.Append(" AND ");
            LSQL.Append(DDLName(AFieldId2));
            LSQL.Append(" = ");
            // The second key condition is ANDed, so only rows matching both keys are updated.
            LSQL.Append(AId2.ToString());
            DBCommand LCommand = CreateCommand(LSQL.ToString(), AUseTransaction);

            // Ajout des paramètres
            for (int i = 0; i < AFields.Length; i++)
            {
                string LField = DDLName(AFields[i]);
                string LPName;
                if (DDLCaseSensitive)
                {
                    LPName = SQLMakeParam(S_SOLDEBEX_PARAM + i.ToString());
                }
                else
                {
                    LPName = SQLMakeParam(LField);
                }
                DbParameter LParam = LCommand.AddParameter(LPName);
                LParam.Direction = ParameterDirection.Input;
                LParam.SourceColumn = LField;
            }

            return LCommand;
        }
        #endregion

        /// <summary>
        /// Execute une commande DROP TABLE
        /// </summary>
        /// <param name="ATableName"></param>
        public void ExecDropTable(string ATableName)
        {
            ExecDropTable(ATableName, true);
        }

        /// <summary>
        /// Execute une commande DROP TABLE
        /// </summary>
        /// <param name="ATableName"></param>
        public void ExecDropTable(string ATableName, bool AUseTransaction)
        {
            using (DBCommand LCommand = CreateCommand(SQLDropTable(ATableName), AUseTransaction))
            {
                LCommand.ExecuteNonQuery();
            }
        }

        #region DDL

        /// <summary>
        /// Caractére de protection pour les noms de tables et colonnes
        /// </summary>
        /// <returns></returns>
        public virtual string DDLQuoteChar()
        {
            return "\"";
        }

        /// <summary>
        /// Type VARCHAR avec limite de longueur
        /// </summary>
        /// <param name="Length"></param>
        /// <returns></returns>
        public virtual string DDLVarchar(int Length)
        {
            return string.Format("{0}({1})", DDL_VARCHAR_DEFAULT, Length);
        }

        /// <summary>
        /// Type Text pour les champs sans limite de longueur
        /// </summary>
        /// <returns></returns>
        public virtual string DDLText()
        {
            return DDL_TEXT_DEFAULT;
        }

        /// <summary>
        /// Type Date
        /// </summary>
        /// <returns></returns>
        public virtual string DDLDate()
        {
            return DDL_DATE_DEFAULT;
        }

        /// <summary>
        /// Type Time
        /// </summary>
        /// <returns></returns>
        public virtual string DDLTime()
        {
            return DDL_TIME_DEFAULT;
        }

        /// <summary>
        /// Type DateTime
        /// </summary>
        /// <returns></returns>
        public virtual string DDLDateTime()
        {
            return DDL_DATETIME_DEFAULT;
        }

        /// <summary>
        /// Type Integer
        /// </summary>
        /// <returns></returns>
        public virtual string DDLInteger()
        {
            return DDL_INTEGER_DEFAULT;
        }

        /// <summary>
        /// Type Double
        /// </summary>
        /// <returns></returns>
        public virtual string DDLDouble()
        {
            return DDL_DOUBLE_DEFAULT;
        }

        /// <summary>
        /// Caractère servant de séparateur entre deux commandes SQL
        /// </summary>
        /// <returns></returns>
        public virtual string DDLStatementSeparator()
        {
            return ";";
        }

        /// <summary>
        /// Forge un nom de table à partir du nom du schéma (si spécifié) et du nom de table, en prenant en compte les ""
        /// </summary>
        /// <param name="ATableName"></param>
        /// <returns></returns>
        public string DDLTableName(string ATableName)
        {
            if (string.IsNullOrEmpty(Params.Schema))
            {
                return DDLName(ATableName);
            }
            else
            {
                // The schema and the table are quoted separately, for example "S"."T".
                return DDLName(Params.Schema) + '.' + DDLName(ATableName);
            }
        }

        /// <summary>
        /// Prend en compte le DDLCaseSensitive pour gérer si on doit mettre le nom de la DDL entre quote ou non
        /// </summary>
        /// <param name="DDLName"></param>
        /// <returns></returns>
        public string DDLName(string DDLName)
        {
            // Names are quoted only in case-sensitive mode, and a name already wrapped in the
            // quote char is left as is. Example: Foo becomes "Foo", while "Foo" stays unchanged.
            if (DDLCaseSensitive && !StringUtils.IsQuotedString(DDLName, DDLQuoteChar()))
            {
                return DDLQuoteChar() + DDLName + DDLQuoteChar();
            }
            else
            {
                return DDLName;
            }
        }

        /// <summary>
        /// Prépend le préfixe de table si nécessaire au nom de la colonne, en prenant en compte les ""
        /// </summary>
        /// <param name="ATableName"></param>
        /// <param name="AColName"></param>
        /// <returns></returns>
        public string DDLColName(string ATableName, string AColName)
        {
            return this.DDLColName(ATableName, AColName, false);
        }

        /// <summary>
        /// Prépend le préfixe de table si nécessaire au nom de la colonne, en prenant en compte les ""
        /// </summary>
        /// <param name="ATableName"></param>
        /// <param name="AColName"></param>
        /// <returns></returns>
        public string DDLColName(string ATableName, string AColName, bool ATableNameIsAlias)
        {
            if (string.IsNullOrEmpty(ATableName))
            {
                return DDLName(AColName);
            }
            else
            {
                if (ATableNameIsAlias)
                {
                    // An alias is used exactly as given, without quoting or schema prefix.
                    return ATableName + '.' + DDLName(AColName);
                }
                else
                {
                    return DDLTableName(ATableName) + '.' + DDLName(AColName);
                }
            }
        }

        /// <summary>
        /// Transforme une liste de noms de colonnes en liste séparée par des virgules, en utilisant DDLColName
        /// </summary>
        /// <param name="ATableName">Table à utiliser en préfixe de chaque colonne</param>
        /// <param name="AColNames">Liste des colonnes</param>
        /// <param name="ATableNameIsAlias">Indique si ATableName est un alias et pas un nom commençant par _N</param>
        /// <output>Chaîne avec liste de colonnes séparées par des virgules</output>
        public string DDLColNameList(string ATableName, IEnumerable<string> AColNames, bool ATableNameIsAlias)
        {
            StringBuilder LList = new StringBuilder();
            foreach (string LColName in AColNames)
            {
                LList.Append(DDLColName(ATableName, LColName, ATableNameIsAlias));
                LList.Append(',');
            }
            // With no columns the result is an empty string.
            return StringUtils.RemoveLastChar(LList.ToString(), ',');
        }

        /// <summary>
        /// Transforme une liste de noms de colonnes en liste séparée par des virgules, en utilisant DDLColName
        /// </summary>
        /// <param name="ATableName">Table à utiliser en préfixe de chaque colonne</param>
        /// <param name="AColNames">Liste des colonnes</param>
        /// <output>Chaîne avec liste de colonnes séparées par des virgules</output>
        public string DDLColNameList(string ATableName, IEnumerable<string> AColNames)
        {
            return DDLColNameList(ATableName, AColNames, false);
        }

        public string DDLColNameList(IEnumerable<string> AColNames)
        {
            return DDLColNameList("", AColNames);
        }

        /// <summary>
        /// Convertit un type Qust en type SGBD
        /// </summary>
        /// <param name="AColumn">Colonne du fichier Qst</param>
        /// <returns>Chaîne de caractères représentant le type à utiliser dans la commande CREATE TABLE</returns>
        public string DDLDataType(Soldebex.GT.QstX.Column AColumn)
        {
            switch (AColumn.ColType)
            {
                case ColumnType.ctVarChar:
                    // A length of 0 or less means no limit, and TEXT is used.
                    if (AColumn.Length > 0)
                    {
                        return DDLVarchar(AColumn.Length);
                    }
                    else
                    {
                        return DDLText();
                    }

                case ColumnType.ctDate:
                    return DDLDate();

                case ColumnType.ctTime:
                    return DDLTime();

                case ColumnType.ctDateTime:
                    return DDLDateTime();

                case ColumnType.ctDouble:
                    return DDLDouble();

                case ColumnType.ctInteger:
                    return DDLInteger();

                default:
                    // Types that are not mapped fall back to VARCHAR(256).
                    return this.DDLVarchar(256);
            }
        }
        #endregion

        #region GT operations
        #region Commands


        #region GetNextSeqVal

        public virtual long GetNextSequenceVal(GTDBConsts.GTSequence ASequence)
        {
            return GetNextSequenceVal(ASequence, m_CurrentTransaction);
        }
        public virtual long GetNextSequenceVal(GTDBConsts.GTSequence ASequence, DbTransaction ATransaction)
        {
            // The sequence query is kept out of the SQL log. It runs on the transaction passed in,
            // which may differ from the current one.
            bool LSQLLog = SetSQLLogging(false);
            try
            {
                using (DBCommand LCommand = CreateCommand(GetNextSequenceValSQL(ASequence), false))
                {
                    LCommand.Transaction = ATransaction;
                    return Convert.ToInt64(LCommand.ExecuteScalar());
                }
            }
            finally
            {
                SetSQLLogging(LSQLLog);
            }
        }
        public string GTSequenceName(GTDBConsts.GTSequence ASequence)
        {
            return DDLTableName(GTDBConsts.GetSequenceName(ASequence));
        }
        #endregion

        #region GTTables

        public string GTTableName(GTDBConsts.GTTable ATable)
        {
            return GTTableName(ATable, true);
        }
        public string GTTableName(GTDBConsts.GTTable ATable, bool AFullName)
        {
            if (AFullName)
            {
                return DDLTableName(GTDBConsts.GetTableName(ATable));
            }
            else
            {
                return DDLName(GTDBConsts.GetTableName(ATable));
            }
        }

        public virtual void GTDropTable(GTDBConsts.GTTable ATable)
        {
            try
            {
                using (DBCommand LCommand = CreateCommand(SQLDropTable(GTDBConsts.GetTableName(ATable))))
                {
                    // Errors are ignored, so dropping a table that does not exist is harmless.
                    LCommand.ExecuteNonQuery();
                }
            }
            catch
            {
                // fail silently
            }
        }
        #endregion

        #region Repo info
        /// <summary>
        /// This method may write, so it refuses to run inside a transaction. That way its update is
        /// never rolled back or committed along with the caller's work.
        /// </summary>
        public string GetRepoGUID()
        {
            if (InTransaction())
            {
                throw new EGtException("GetRepoGUID called within transaction.");
            }
            // Fetch REPO_GUID for an existing repository, or generate one for a new repository
            string LRepoGUID;
            using (DBCommand LCommand = CreateCommand(string.Format("SELECT VER_REPO_GUID FROM {0}", GTTableName(GTDBConsts.GTTable.Version))))
            {
                // A non-NULL value means the repository already has its GUID, and that value is
                // reused.
                object LObj = LCommand.ExecuteScalar();
                if (!Convert.IsDBNull(LObj))
                {
                    return LObj.ToString();
                }
            }
            LRepoGUID = SQLMakeParam("VER_REPO_GUID");
            // This update has no WHERE clause, so every row of the Version table receives the same
            // new GUID.
            using (DBCommand LCommand = CreateCommand(string
                .Format("UPDATE {0} SET VER_REPO_GUID = {1}", GTTableName(GTDBConsts.GTTable.Version), LRepoGUID)))
            {
                Guid LGuid = Guid.NewGuid();
                string LGuidValue = LGuid.ToString();
                LCommand.AddParameter(LRepoGUID, LGuidValue);
                LCommand.ExecuteNonQuery();
                return LGuidValue;
            }
        }
        #endregion

        #region SQL
        #region SQL helper routines
        /// <summary>
        /// Returns the select list between the leading "SELECT " and the first " FROM " found at
        /// parenthesis depth 0, so FROMs in subqueries are skipped. pS is the position of SELECT
        /// and pF the position of that FROM. Returns null, with pF left at -1, when no such FROM
        /// exists. Example: "SELECT a, (SELECT b FROM t) AS c FROM u" returns "a, (SELECT b FROM t)
        /// AS c".
        /// </summary>
        public static string SQLExtractSelect(string ASQL, out int pS, out int pF)
        {
            pS = ASQL.IndexOf(SELECT, StringComparison.InvariantCultureIgnoreCase);
            StringBuilder LBuffer = new StringBuilder();
            int LParCount = 0;
            pF = -1; // pFrom
            // The scan stops FROM.Length characters before the end, because a match needs that
            // many characters left.
            for (int i = pS + SELECT.Length; i < ASQL.Length - FROM.Length; i++)
            {
                char c = ASQL[i];
                if (c == '(')
                {
                    LParCount++;
                    LBuffer.Append(c);
                }
                else if (c == ')')
                {
                    LParCount--;
                    LBuffer.Append(c);
                }
                else
                {
                    // Matching is case-insensitive and needs the surrounding spaces held in FROM,
                    // so a line break before FROM is not recognised.
                    if ((LParCount == 0) && (ASQL.IndexOf(FROM, i, StringComparison.InvariantCultureIgnoreCase) == i))
                    {
                        pF = i; // from position
                        return LBuffer.ToString();
                    }
                    else
                    {
                        LBuffer.Append(c);
                    }
                }
            }
            return null;
        }
        #endregion

        #region Protected SQL
        protected const string SELECT = "SELECT ";
        protected const string FROM = " FROM ";
        #endregion

        #region Virtual SQL

        public virtual string SQLConcatOperator()
        {
            return "||";
        }

        public virtual string SQLCreateTableAsStatement(string ATableName, string ASelect)
        {
            return string.Format("CREATE TABLE {0} AS {1}", DDLTableName(ATableName), ASelect);
        }
        public virtual string SQLDropTable(string ATableName)
        {
            return string.Format("DROP TABLE {0}", DDLTableName(ATableName));
        }
        /// <summary>
        /// Renvoi la chaîne de requête de jointure entre deux clés
        /// </summary>
        /// <param name="ATable1">Nom de la table de gauche concernée</param>
        /// <param name="ATable1IsAlias">Si la table de gauche est un alias ou un vrai nom</param>
        /// <param name="ATable2">Nom de la table de droite concernée</param>
        /// <param name="ATable2IsAlias">Si la table de droite est un alias ou un vrai nom</param>
        /// <param name="joinColumns">Colonnes de jointure</param>
        /// <returns>WHERE X = Y</returns>
        public virtual string SQLWhereClause(string ATable1, bool ATable1IsAlias, string ATable2, bool ATable2IsAlias, IEnumerable<string> joinColumns)
        {
            StringBuilder LSQL = new StringBuilder();
            foreach (string LKeyCol in joinColumns)
            {
                LSQL.Append(String.Format("({0} = {1}){2}",
                                DDLColName(ATable1, LKeyCol, ATable1IsAlias), DDLColName(ATable2, LKeyCol, ATable2IsAlias), S_AND));
            }
            string LResult = LSQL.ToString();
            // Each pair reads "(a.K = b.K)" joined by AND. Keys A and B give "(t1.A = t2.A) AND
            // (t1.B = t2.B)", and an empty key list gives "".
            if (LResult.EndsWith(S_AND))
                return LResult.Remove(LResult.Length - (S_AND.Length));
            else
                return LResult;
        }

        public virtual string SQLMakeParam(string AColumn)
        {
            return "@" + AColumn;
        }
        public virtual string SQLCreateIndex(string ATableName, string AIndexName, List<string> AColumns, bool AUnique)
        {
            string LUnique = (AUnique ? " UNIQUE " : "");
            return string.Format("CREATE {0} INDEX {1} ON {2}({3})", LUnique, DDLName(AIndexName),
                                DDLTableName(ATableName), DDLColNameList(AColumns));
        }

        public virtual string SQLDirection(OrderDirection AOrder)
        {
            string LOrder;
            if (AOrder == OrderDirection.Asc)
            {
                LOrder = "ASC";
            }
            else
            {
                LOrder = "DESC";
            }
            return LOrder;
        }

        /// <summary>
        /// Construit la partie ORDER BY de la sélection
        /// </summary>
        /// <param name="AOrderInfos"></param>
        /// <returns></returns>
        public string SQLGetOrderBy(params OrderInfo[] AOrderInfos)
        {
            // Null or empty input gives an empty string, so callers can append the result
            // unconditionally.
            if (AOrderInfos == null || AOrderInfos.Length == 0)
            {
                return "";
            }
            StringBuilder LSQL = new StringBuilder("ORDER BY ");
            foreach (OrderInfo LOrderInfo in AOrderInfos)
            {
                string LField = DDLName(LOrderInfo.FieldName);
                // An alias takes precedence over the table. With neither, only the processed field
                // name is used.
                if (!string.IsNullOrEmpty(LOrderInfo.Alias))
                {
                    LField = LOrderInfo.Alias + '.' + LField;
                }
                else if (LOrderInfo.Table != null)
                {
                    LField = LOrderInfo.Table.DDLColName(LOrderInfo.FieldName);
                }
                LSQL.Append(LField);
                LSQL.Append(' ');
                LSQL.Append(this.SQLDirection(LOrderInfo.Direction));
                LSQL.Append(',');
            }
            return StringUtils.RemoveLastChar(LSQL.ToString(), ',');
        }

        /// <summary>
        /// Construit la partie ORDER BY de la sélection
        /// </summary>
        /// <param name="AOrderInfo"></param>
        /// <returns></returns>
        public string SQLGetOrderBy(OrderInfo AOrderInfo)
        {
            OrderInfo[] LOrderInfos = new OrderInfo[] { AOrderInfo };
            return SQLGetOrderBy(LOrderInfos);
        }

        /// <summary>
        /// Ajoute à la fin d'une requête un ORDER BY ou un LIMIT
        /// </summary>
        /// <param name="ASQL"></param>
        /// <param name="AOrderBy"></param>
        /// <param name="AOffset"></param>
        /// <param name="ACount"></param>
        /// <returns></returns>
        public virtual string SQLAddOrderByAndLimit(string ASQL, string AOrderBy, int AOffset, int ACount)
        {
            // With no offset and no count, the order clause is only appended and no paging wrapper
            // is built. AOrderBy may then be empty, which leaves a trailing space.
            if (AOffset == 0 && ACount == 0)
            {
                return ASQL + " " + AOrderBy;
            }
            int pS, pF;
            string LSelect = SQLExtractSelect(ASQL, out pS, out pF);
            string LFrom = ASQL.Substring(pF + FROM.Length);
            // The split is on every comma, so the select list must not hold commas inside
            // expressions or function calls.
            string[] LSelects = LSelect.Split(',');
            StringBuilder LNewSelect = new StringBuilder();
            int iAS;
            for (int i = 0; i < LSelects.Length; i++)
            {
                iAS = LSelects[i].IndexOf(" AS ");
                if (i > 0)
                {
                    LNewSelect.Append(',');
                }
                LNewSelect.Append(LSelects[i].Substring(iAS + 4));
            }
            string LColumnName = StringUtils.GetTmpName();
            // Some engines require an alias on a derived table and others reject one. The subclass
            // decides through SQLAddOrderByAndLimitUseAs.
            string LUseAs = SQLAddOrderByAndLimitUseAs() ? "AS " + StringUtils.GetTmpName() : "";
            // Paging wraps the query and numbers its rows with ROW_NUMBER over the given ORDER BY.
            // Rows are 1-based, so AOffset 20 with ACount 10 gives BETWEEN 21 AND 30. The outer
            // select repeats only the aliases, so each select item is expected to read "expr AS
            // alias".
            return string.Format("SELECT {0} FROM (SELECT {1}, ROW_NUMBER() OVER ({2}) AS {3} FROM {4}) {5} WHERE {6} BETWEEN {7} AND {8}",
                LNewSelect, LSelect, AOrderBy, LColumnName, LFrom, LUseAs,
                LColumnName, AOffset + 1, AOffset + ACount);
        }
        #endregion

        #region Static SQL
        /// <summary>
        /// Encadre la requête dans un SELECT COUNT(*) FROM (select)
        /// </summary>
        /// <param name="ASQL"></param>
        /// <returns></returns>
        public static string SQLTransformToCount(string ASQL)
        {
            // The derived table gets a generated alias because some engines require one.
            return string.Format("SELECT COUNT(*) FROM ({0}) {1}", ASQL, StringUtils.GetTmpName());
        }
        #endregion

        #region Public virtual SQL
        /// <summary>
        /// Encadre la requête pour récupérer uniquement le premier enregistrement
        /// </summary>
        /// <param name="ASelect"></param>
        /// <returns></returns>
        public string SQLTransformToFirstRow(string ASelect)
        {
            return SQLTransformToFirstRows(ASelect, 1);
        }

        #endregion


        public const string ID_SUFFIX = "_ID";
        public const string NAME_SUFFIX = "_NAME";

        /// <summary>
        /// Séparateur pour plusieurs critère de recherche.
        /// </summary>
        public const string S_AND = " AND ";

        public const string S_SOLDEBEX_PARAM = "SOLDEBEX_PARAM";

        #region Static SQL

        public static string DDLGetSuffix(GTDBConsts.GTTable ATable)
        {
            string LTableName = GTDBConsts.GetTableName(ATable);
            // The suffix is the text after the last underscore. A table named X_USER gives USER,
            // so the id field is USER_ID and the name field USER_NAME.
            int l = LTableName.LastIndexOf('_');
            if (l < 0)
            {
                // A table name without an underscore has no suffix and raises an error.
                throw new EGtException("No suffix for {0}", LTableName);
            }
            return LTableName.Substring(l + 1);
        }

        public static string DDLGetNameField(GTDBConsts.GTTable ATable)
        {
            return DDLGetSuffix(ATable) + NAME_SUFFIX;
        }

        public static string DDLGetIdField(GTDBConsts.GTTable ATable)
        {
            return DDLGetSuffix(ATable) + ID_SUFFIX;
        }

        #endregion

        #region public virtual SQL

        public virtual string SQLUserIsaGest(string ATABPREF)
        {
            return
            this.SQLSUBSTRING(ATABPREF + ".GRP_RIGHTS", 126, 3) + "!= '000' OR " +
            this.SQLSUBSTRING(ATABPREF + ".GRP_RIGHTS", 109, 13) + " != '0000000000000' OR " +
            this.SQLSUBSTRING(ATABPREF + ".GRP_RIGHTS", 106, 2) + " != '00' OR " +
            this.SQLSUBSTRING(ATABPREF + ".GRP_RIGHTS", 86, 19) + " != '0000000000000000000' OR " +
            this.SQLSUBSTRING(ATABPREF + ".GRP_RIGHTS", 69, 16) + " != '0000000000000000' OR " +
            this.SQLSUBSTRING(ATABPREF + ".GRP_RIGHTS", 65, 3) + " != '000' OR " +
            this.SQLSUBSTRING(ATABPREF + ".GRP_RIGHTS", 39, 25) + " != '0000000000000000000000000' OR " +
            this.SQLSUBSTRING(ATABPREF + ".GRP_RIGHTS", 1, 37) + " != '0000000000000000000000000000000000000'";
        }
        public virtual string SQLUpdateTableFrom(string ADestTable, string ASrcTable, List<string> AKeys, List<string> AUpdates)
        {
            // The same join condition serves each SET subquery and the EXISTS test, so only
            // destination rows with a matching source row change.
            string LwhereClause = SQLWhereClause(ASrcTable, false, ADestTable, false, AKeys);
            
            StringBuilder LSetClause = new StringBuilder();
            foreach (string LUpd in AUpdates)
            {
                string LSelect = string.Format("SELECT {0} FROM {1} WHERE {2}",
                    DDLName(LUpd), DDLTableName(ASrcTable), LwhereClause);
                // Each column takes the first matching source row, so several matches do not raise
                // an error.
                LSetClause.Append(string.Format("{0} = ({1}) ,", DDLName(LUpd), SQLTransformToFirstRow(LSelect)));
            }
            string LUpdates = StringUtils.RemoveLastChar(LSetClause.ToString(), ',');
            return string.Format("UPDATE {0} SET {1} WHERE EXISTS (SELECT * FROM {2} WHERE {3})",
                    DDLTableName(ADestTable), LUpdates, DDLTableName(ASrcTable), LwhereClause);
        }

        public virtual bool IsTablePrimaryKey(string ATable, List<string> AKeyColumns, bool getError, out string ErrMsg)
        {
            // The HashSet removes duplicate key columns. The resulting column order is not
            // guaranteed to follow the input.
            var LKeyCols = new List<string>(new HashSet<string>(AKeyColumns));
            var cols = new StringBuilder();
            for (int i = 0; i < LKeyCols.Count; i++)
            {
                cols.Append(DDLName(LKeyCols[i]));
                if (i < LKeyCols.Count - 1)
                    cols.Append(", ");
            }
            ErrMsg = string.Empty;
            // Any group of the key columns that occurs more than once proves they are not a key.
            // In GROUP BY, rows whose key is NULL are grouped together and count as duplicates.
            using (var LCommand = CreateCommand("SELECT COUNT(*), {0} FROM {1} GROUP BY {0} HAVING COUNT(*) > 1", cols.ToString(), DDLTableName(ATable)))
            using (DbDataReader reader = LCommand.ExecuteReader())
            {
                // The duplicate values are listed only when getError is set. Otherwise the result
                // is just whether any duplicate group exists.
                if (getError && reader.HasRows)
                {
                    StringBuilder strbld = new StringBuilder(string.Format("Columns '{0}' do not form a key for '{1}'\n", cols.ToString(), ATable));
                    strbld.Append("List of duplicate values: \n");
                    while (reader.Read())
                    {
                        StringBuilder line = new StringBuilder();
                        //1st item is count, we skip it
                        for (int i = reader.FieldCount, k = 1; k < i; k++)
                        {
                            object o = reader.GetValue(k);
                            if (Convert.IsDBNull(o))
                                line.Append("NULL");
                            else
                                line.Append(Convert.ToString(o));
                            if (k < i - 1)
                                line.Append('\t');
                        }
                        line.Append('\n');
                        strbld.Append(line.ToString());
                    }
                    ErrMsg = strbld.ToString();
                    return false;
                }
                // True only when the query returned no duplicate group.
                return !reader.HasRows;
            }
        }
        #endregion
        #endregion
        #endregion
        #endregion

        #region GetTables

        /// <summary>
        /// Renvoi la liste des noms des champs et types de données
        /// </summary>
        /// <param name="ATableName">Nom de la table dont il faut extraire les colonnes</param>
        /// <returns>Liste de colonnes avec un type .NET adapté au types SQL</returns>
        public virtual DBColumnList GetColumns(string ATableName, bool execption = true)
        {
            DbDataReader LDataReader = null;
            DBColumnList LColumns = new DBColumnList();
            // Metadata queries are kept out of the SQL log. The previous setting is restored in
            // finally.
            bool LLogSQL = SetSQLLogging(false);
            try
            {
                // Get DBColumns from DataReader Schema
                using (DBCommand LCommand = CreateCommand(string.Format("SELECT * FROM {0} WHERE 0=1", DDLTableName(ATableName))))
                {
                    try
                    {
                        // SchemaOnly asks the provider for metadata without fetching data. A
                        // failure here is taken to mean the table is missing.
                        LDataReader = LCommand.ExecuteReader(CommandBehavior.SchemaOnly);
                    }
                    catch
                    {
                        // When execption is false, a missing table yields an empty list instead of
                        // an exception.
                        if (execption)
                            throw new EGtCliDataCantFindTable(DDLTableName(ATableName));
                        else
                            return LColumns;
                    }
                    DataTable LSchemaTable = LDataReader.GetSchemaTable();
                    if (LSchemaTable == null)
                    {
                        return LColumns;
                    }
                    foreach (DataRow LRow in LSchemaTable.Rows)
                    {
                        string LColumnName = LRow["ColumnName"].ToString();
                        Type LClrType = (Type)LRow["DataType"];
                        // Size is kept only for string columns. It is 0 for all others.
                        int LColumnSize = (LClrType == typeof(string) ? Convert.ToInt32(LRow["ColumnSize"]) : 0);
                        string LSQLType = Convert.ToString(LRow["ProviderType"]);
                        // For SQL Server the provider type arrives as a number, which is turned
                        // into the name of the matching OleDbType member. Other engines keep the
                        // provider's text.
                        if (this is DBSQLServer)
                        {
                            int LDataType;
                            if (int.TryParse(LSQLType, out LDataType))
                            {
                                try
                                {
                                    LSQLType = ((OleDbType)LDataType).ToString();
                                }
                                catch
                                {
                                }
                            }
                        }
                        DBColumn LColumn = new DBColumn(LColumnName, LClrType, LColumnSize, LSQLType);
                        LColumns.Add(LColumn);
                    }
                    return LColumns;
                }
            }
            finally
            {
                // SQL logging is restored even when the call throws. The reader is disposed here
                // because it is created outside the using block.
                SetSQLLogging(LLogSQL);
                if (LDataReader != null)
                {
                    LDataReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Comme GetColumns mais seuls les noms des champs sont renvoyés.
        /// </summary>
        /// <param name="ASchemaName"></param>
        /// <param name="ATableName"></param>
        /// <returns></returns>
        public virtual DBColumnList GetSimpleColumns(string ASchemaName, string ATableName)
        {
            DBColumnList LColumns = new DBColumnList();
            bool LLogSQL = SetSQLLogging(false);
            try
            {
                if (string.IsNullOrEmpty(ASchemaName))
                {
                    ASchemaName = DefaultSchema();
                }
                // Oracle takes owner and table as restrictions. Other providers take catalog,
                // schema, table and column, with null meaning any.
                string[] LRestrictions = (this is DBOracle)
                    ? new string[] { ASchemaName, ATableName }
                    : new string[] { null, ASchemaName, ATableName, null};
                DataTable LDataTable = m_Connection.GetSchema(SCHEMA_COLUMNS, LRestrictions);
                if (LDataTable == null)
                {
                    throw new Exception(string.Format("Failed to get schema for {0}", this.DDLTableName(ATableName)));
                }
                foreach (DataRow LRow in LDataTable.Rows)
                {
                    string LColumnName = LRow[SCHEMA_COLUMN_NAME].ToString();
                    // Only names and provider type names come from the schema, so the CLR type is
                    // always string and the size 0.
                    Type LClrType = typeof(string);
                    int LColumnSize = 0;
                    // Oracle reports the type under "DATATYPE". The others use DATA_TYPE.
                    string LSQLType = Convert.ToString(LRow[(this is DBOracle) ? "DATATYPE" : SCHEMA_COLUMNS_DATA_TYPE]);
                    DBColumn LColumn = new DBColumn(LColumnName, LClrType, LColumnSize, LSQLType);
                    LColumns.Add(LColumn);
                }
                return LColumns;
            }
            finally
            {
                SetSQLLogging(LLogSQL);
            }
        }

        public virtual string SchemaTableName()
        {
            return "TABLE";
        }
        public virtual string SchemaViewName()
        {
            return "VIEW";
        }
        public virtual string DefaultSchema()
        {
            return null;
        }
        public class TableInfo : IComparable
        {
            //implements IComparable
            public int CompareTo(object obj)
            {
                // Comparison is by Name only, using the default string comparison.
                if (!(obj is TableInfo))
                    throw new ArgumentException("object is not a TableInfo");
                return this.Name.CompareTo(((TableInfo)obj).Name);
            }

            public string Name;
            public DBTableType TableType;
            public TableInfo() 
                : base()
            {
            }
            public TableInfo(string AName, DBTableType ATableType)
                : base()
            {
                this.Name = AName;
                this.TableType = ATableType;
            }
        }
        public virtual List<TableInfo> GetTableNames(string ASchemaName)
        {
            List<TableInfo> LList = new List<TableInfo>();

            // Récupération du nom du schéma par défaut
            if (string.IsNullOrEmpty(ASchemaName))
            {
                ASchemaName = this.DefaultSchema();
            }

            // Récupération de toutes les tables
            string[] LRestrictionValues = (this is DBOracle) ? new string[] { ASchemaName, null }
                : new string[] { null, ASchemaName, null, null };
            string LColumnName = (this is DBOracle) ? "TYPE" : SCHEMA_TABLE_TYPE;
            using (DataTable LSchema = m_Connection.GetSchema(SCHEMA_TABLES, LRestrictionValues))
            {
                foreach (DataRow LRow in LSchema.Rows)
                {
                    TableInfo LTableInfo = new TableInfo();
                    LTableInfo.Name = LRow[SCHEMA_TABLE_NAME].ToString();
                    string type = LRow[LColumnName].ToString();
                    // Only rows whose type equals the engine's table or view marker are kept.
                    // System or other object types are dropped.
                    bool isTable = type == this.SchemaTableName();
                    bool isView = type == this.SchemaViewName();

                    // On ne sélectionne que les vrais tables
                    if (isTable || isView)
                    {
                        LTableInfo.TableType = (isTable) ? DBTableType.Table : DBTableType.View;
                        LList.Add(LTableInfo);
                    }
                }
                // lister les vues
                if (this is DBOracle || this is DBPostgreSQL)
                {
                    string LColumnNameView = SCHEMA_TABLE_NAME;
                    if (this is DBOracle)
                    {
                        LColumnNameView = SCHEMA_VIEW_NAME;
                    }
                    using (DataTable LSchemaView = m_Connection.GetSchema(SCHEMA_VIEWS, LRestrictionValues))
                    {
                        foreach (DataRow LRow in LSchemaView.Rows)
                        {
                            string viewName = LRow[LColumnNameView].ToString();
                            LList.Add(new TableInfo(viewName, DBTableType.View));
                        }
                    }
                }
                // The list is sorted by Name through TableInfo.CompareTo.
                LList.Sort();
                return LList;
            }
        }

        /// <summary>
        /// Renvoi la liste des tables de la base avec les noms des colonnes et les types correspondants
        /// </summary>
        /// <param name="ASchemaName">Pour IPASE et PostgreSQL renvoi les tables de tous les schémas</param>
        /// <returns></returns>
        public virtual List<DBTable> GetTables(string ASchemaName)
        {
            List<TableInfo> LTableInfos = GetTableNames(ASchemaName);
            List<DBTable> LList = new List<DBTable>();
            foreach (TableInfo LTableInfo in LTableInfos)
            {
                DBTable LTableDB = new DBTable(this, LTableInfo.Name);
                LTableDB.TableType = LTableInfo.TableType;
                // A table whose columns cannot be read is logged and left out of the result
                // instead of failing the whole listing.
                try
                {
                    LTableDB.FetchSimpleColumns(ASchemaName);
                }
                catch (System.Exception ex)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "Skipping table {0}: {1}\n{2}", LTableDB.DDLTableName(), ex.Message, ex.StackTrace);
                    continue;
                }
                LList.Add(LTableDB);
            }
            return LList;
        }

        #endregion

        #region Translations

        public DBParams Params
        {
            get { return m_Params; }
        }

        public bool DDLCaseSensitive
        {
            get { return m_Params.DDLCaseSensitive;  }
        }
        #endregion


        #region Transactions

        public DbTransaction CurrentTransaction
        {
            get { return m_CurrentTransaction; }
        }

        /// <summary>
        /// Démarre une transaction
        /// </summary>
        public void BeginTransaction()
        {
            BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Démarre une transaction en précisant le niveau d'isolation voulu
        /// </summary>
        /// <param name="ALevel"></param>
        public void BeginTransaction(IsolationLevel ALevel)
        {
            // Starting a transaction silently rolls back any transaction still open.
            RollbackTransaction();
            m_CurrentTransaction = m_Connection.BeginTransaction(ALevel);
        }

        /// <summary>
        ///  Valide la transaction courante.
        /// </summary>
        public void CommitTransaction()
        {
            if (m_CurrentTransaction != null)
            {
                // The transaction is disposed and cleared even when Commit throws, so
                // InTransaction is false afterwards.
                try
                {
                    m_CurrentTransaction.Commit();
                }
                finally
                {
                    m_CurrentTransaction.Dispose();
                    m_CurrentTransaction = null;
                }
            }
        }

        /// <summary>
        /// Invalide les données de la transaction courante.
        /// </summary>
        public void RollbackTransaction()
        {
            if (m_CurrentTransaction != null)
            {
                // The transaction is cleared even when Rollback throws.
                try
                {
                    m_CurrentTransaction.Rollback();
                }
                finally
                {
                    m_CurrentTransaction.Dispose();
                    m_CurrentTransaction = null;
                }
            }
        }

        /// <summary>
        /// Permet de savoir si on se trouve à l'intérieur d'une transaction
        /// </summary>
        /// <returns></returns>
        public bool InTransaction()
        {
            return (m_CurrentTransaction != null);
        }
        #endregion

        #region SQLLogging

        public bool SQLLogging
        {
            get { return m_SQLLogging; }
        }

        /// <summary>
        /// Change le logging SQL de la connection
        /// </summary>
        /// <param name="ABool"></param>
        /// <returns></returns>
        protected bool SetSQLLogging(bool ABool)
        {
            // The previous value is returned so the caller can restore it in finally.
            bool LSQLLogging = m_SQLLogging;
            m_SQLLogging = ABool;
            return LSQLLogging;
        }
        #endregion

        /// <summary>
        /// Getter IsCalDB 
        /// </summary>
        public bool IsCalDB
        {
            get { return m_IsCalDB; }
        }

        internal int CommandTimeout
        {
            get { return m_CommandTimeout; }
            set { m_CommandTimeout = value; }
        }

        /// <summary>
        /// Connexion à la base de données
        /// </summary>
        private DbConnection m_Connection;

		/// <summary>
		/// Transaction en cours, si nécessaire
		/// </summary>
        private DbTransaction m_CurrentTransaction;

        /// <summary>
        /// Paramètres de connexion à la base
        /// </summary>
        readonly private DBParams m_Params;

        /// <summary>
        /// Indique si la connection est une CalDB 
        /// </summary>
        private bool m_IsCalDB;

        /// <summary>
        /// Durée d'une commande (en s)
        /// </summary>
        private int m_CommandTimeout;

		/// <summary>
		/// Permet de savoir si les requêtes SQL sont envoyées à GTEnvironment.AddToLog
		/// </summary>
        private bool m_SQLLogging = true;

    }
}
