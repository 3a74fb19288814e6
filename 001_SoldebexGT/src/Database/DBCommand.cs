/*
 * Wraps a provider DbCommand so that every execution first runs the DB object's parameter
 * processing. Any failure is rethrown as ECalDBSQL or ECliDBSQL, chosen by the DB's IsCalDB flag
 * and carrying the command text. For DB2 connections, ExecuteNonQuery swaps in a temporary command
 * in which each null-valued parameter is written as a NULL literal in the SQL. It runs that
 * command, then restores the caller's command and disposes of the swap, so m_Command is the
 * caller's command again afterwards. Parameters are added by name through AddParameter before
 * execution.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;

namespace Soldebex.GT.Database
{
    public class DBCommand : IDisposable
    {
        private DbCommand m_Command;
        /// <summary>
        /// Holds the caller's command while a rebuilt DB2 command runs; it is null outside
        /// ExecuteNonQuery's swap.
        /// </summary>
        private DbCommand m_OldCommand;
        private DB m_DB;

        private readonly char[] AllowedCharsAfter = new[] { ',', ')', ' ', '\r', '\n', '\t' };
        private readonly char[] AllowedCharsBefore = new[] { ',', '(', ' ', '\r', '\n', '\t'};

        private DbCommand RebuidCommandWithoutNullParam()
        {
            bool lNull = false;
            foreach(DbParameter prm in m_Command.Parameters)
            {
                if (prm.Value == null || Convert.IsDBNull(prm.Value))
                {
                    lNull = true;
                    break;
                }
            }
            if (!lNull)
                return null;

            DbParameterCollection Lst = m_Command.Parameters;
            List<string> LstNullNames = new List<string>();
            List<string> LstNotNullNames = new List<string>();
            List<object> LstNotNullValues = new List<object>();
            foreach (DbParameter prm in Lst)
            {
                if (prm.Value == null || Convert.IsDBNull(prm.Value))
                {
                    LstNullNames.Add(prm.ParameterName);
                }else
                {
                    LstNotNullNames.Add(prm.ParameterName);
                    LstNotNullValues.Add(prm.Value);
                }
            }
            string s = m_Command.CommandText;
            foreach (string name in LstNullNames)
            {
                int i = name.Length > 0 ? s.IndexOf(name) : -1;
                // Only matches at index 2 or later are replaced, each occurrence in turn.
                while (i >= 0)
                {
                    int next = i + 1;
                    if (i > 1)
                    {
                        char x = s[i - 1];
                        if (i + name.Length < s.Length)
                        {
                            int o = i + name.Length;
                            char y = s[o];
                            if (AllowedCharsBefore.Contains(x) && AllowedCharsAfter.Contains(y))
                            {
                                s = s.Remove(i) + "NULL" + s.Substring(o);
                                // The search resumes just past the inserted NULL, because the text
                                // after it has shifted by the difference in length.
                                next = i + 4;
                            }
                        }
                        else
                        {
                            // At the end of the text there is no following character to check, so
                            // this last occurrence is replaced.
                            s = s.Remove(i) + "NULL";
                            break;
                        }
                    }
                    i = s.IndexOf(name, next);
                }
            }

            DbCommand cmd = m_DB.CreateSimpleCommand();
            cmd.Transaction = m_Command.Transaction;
            cmd.CommandText = s;
            for (int i = 0; i < LstNotNullNames.Count; i++)
            {
                DbParameter prm = cmd.CreateParameter();
                prm.ParameterName = LstNotNullNames[i];
                prm.Value = LstNotNullValues[i];
                cmd.Parameters.Add(prm);
            }
            return cmd;
        }

        public DBCommand(DB ADB, DbCommand ACommand)
		{
			m_Command = ACommand;
			// The DB's timeout is copied when the command is wrapped, so later changes to the DB
			// setting do not reach this command.
			m_Command.CommandTimeout = ADB.CommandTimeout;
			m_DB = ADB;
		}

		#region IDisposable Members

		public void Dispose()
		{
			if(m_Command != null)
          {
				m_Command.Dispose();
          }
		}

		#endregion

		public void Prepare()
		{
			if(m_Command != null)
          {
				m_Command.Prepare();
          }
		}

		public object ExecuteScalar()
		{
			try
			{
				m_DB.ProcessParameters(m_Command.Parameters);
                object obj = m_Command.ExecuteScalar();
                // A query that returns no row gives null from the provider; it is mapped to
                // DBNull.Value so callers see a single null form.
                if (obj == null)
                {
                    return DBNull.Value;
                }
                return obj;
			}
			catch(Exception E)
			{
				if(m_DB.IsCalDB)
					throw new ECalDBSQL(E.Message, m_Command.CommandText);
				else
                    throw new ECliDBSQL(E.Message, m_Command.CommandText);
			}
		}

        public DbDataReader ExecuteReader()
		{
			try
			{
				m_DB.ProcessParameters(m_Command.Parameters);
				return m_Command.ExecuteReader();
			}
			catch(Exception E)
			{
				if(m_DB.IsCalDB)
					throw new ECalDBSQL(E.Message, m_Command.CommandText);
				else
					throw new ECliDBSQL(E.Message, m_Command.CommandText);
			}
		}

		public DbDataReader ExecuteReader(CommandBehavior ABehavior)
		{
			try
			{
				m_DB.ProcessParameters(m_Command.Parameters);
				return m_Command.ExecuteReader(ABehavior);
			}
			catch(Exception E)
			{
				if(m_DB.IsCalDB)
					throw new ECalDBSQL(E.Message, m_Command.CommandText);
				else
                    throw new ECliDBSQL(E.Message, m_Command.CommandText);
			}
		}

		public int ExecuteNonQuery()
		{
			try
			{
                m_OldCommand = null;
                if (m_DB is DBDB2)
                {
                    DbCommand newCommand = RebuidCommandWithoutNullParam();
                    if (newCommand != null)
                    {
                        // The swap is recorded before execution so the finally block can restore
                        // the caller's command and dispose of the rebuilt one even when execution
                        // throws.
                        m_OldCommand = m_Command;
                        m_Command = newCommand;
                    }
                }
				m_DB.ProcessParameters(m_Command.Parameters);
				return m_Command.ExecuteNonQuery();
			}
			catch(Exception E)
			{
				if(m_DB.IsCalDB)
					throw new ECalDBSQL(E.Message, m_Command.CommandText);
				else
					throw new ECliDBSQL(E.Message, m_Command.CommandText);
			}
            finally
            {
                // Restores the caller's command, whose parameters still hold their null values, so
                // the wrapper can be reused; only the rebuilt command is disposed.
                if (m_OldCommand != null)
                {
                    DbCommand x = m_Command;
                    m_Command = m_OldCommand;
                    x.Dispose();
                }
            }
        }

		/// <summary>
		/// The parameter gets only a name here, and its value stays unset until it is assigned, as
		/// the two-argument overload does.
		/// </summary>
		public DbParameter AddParameter(string AParamName)
		{
			DbParameter prm = m_Command.CreateParameter();
			prm.ParameterName = AParamName;
			m_Command.Parameters.Add(prm);
			return prm;
		}

		public DbParameter AddParameter(string AParamName, object AValue)
		{
			DbParameter prm = AddParameter(AParamName);
			prm.Value = AValue;
			return prm;
		}

		public DbParameterCollection Parameters
		{
			get
			{
				return m_Command.Parameters;
			}
		}

        public DbTransaction Transaction
        {
            get
            {
                return m_Command.Transaction;
            }
            set
            {
                m_Command.Transaction = value;
            }
        }
    }
}
