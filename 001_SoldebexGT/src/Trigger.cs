/*
 * Persists automation triggers and runs them. Every Trigger opens two database connections,
 * m_dbCli from cliDBParams and m_dbCal from calDBParams, in its constructor and releases them in
 * Dispose, so each instance should be disposed. InsertDB, UpdateDB, DeleteDB and TriggersByType
 * map the trigger table: the TGG_TYPE column is written from the subclass's Type() and, on read,
 * TriggerFactory uses it to choose the subclass. Execute parses the XML in m_Config into a
 * TriggerConfig and asks Accept whether the sent questionnaire matches the trigger. Holding
 * GTEnvironment.SynchMutex, it then runs each configured entry's action in ExecutionOrder,
 * narrowing each action's data with the filtering helpers. The three subclasses at the end differ
 * only in the TriggerType they report.
 */
using System;
using Soldebex.GT.Database;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Soldebex.GT.Actions;
using System.Threading;
using static Soldebex.GT.Logs;


namespace Soldebex.GT
{
	/******************************/
	/* T R I G G E R */
	/****************/


	public abstract class Trigger : GTNamedObject, IDisposable
	{
		#region Declaration

		/// <summary>
		/// Written to TGG_DESCRIPTION; starts as an empty string rather than null.
		/// </summary>
		protected string m_Desc = "";

		/// <summary>
		/// Model id. Accept rejects the trigger unless this equals the MDL_ID of the campaign the
		/// questionnaire was sent from.
		/// </summary>
		protected long m_MdlId = 0;

		/// <summary>
		/// While false, Accept and Execute both return false without touching the database.
		/// </summary>
		protected bool m_Activated;

		/// <summary>
		/// XML bytes of the TriggerConfig, stored in TGG_CONFIG and parsed again by GetConfig on
		/// every Execute; null disables execution.
		/// </summary>
		protected byte[] m_Config;

		/// <summary>
		/// Opened by the constructor and closed by Dispose; used to parse the config and to read
		/// values tables in FilterValuesTable.
		/// </summary>
		protected DB m_dbCli = null;
		/// <summary>
		/// Used for the trigger, action status and sent-questionnaire queries; opened and closed
		/// together with m_dbCli.
		/// </summary>
		protected DB m_dbCal = null;

		#endregion

		#region Trigger Abstract Class

		/// <summary>
		/// Its integer value is stored in TGG_TYPE and is what TriggersByType filters on.
		/// </summary>
		public abstract
		TriggerType
		Type();

		#endregion

		#region Constructors

		/// <summary>
		/// Opens both connections. If the second fails, the first is disconnected before throwing,
		/// so a failed construction does not leave the client connection open.
		/// </summary>
		public Trigger ()
		{
			string ErrMsg;
			m_dbCli = DB.CreateAndConnectDB (GTEnvironment.Instance.Config.cliDBParams, false, out ErrMsg);
			if(m_dbCli == null)
				throw new EGtCliDBConnection(ErrMsg);
			m_dbCal = DB.CreateAndConnectDB (GTEnvironment.Instance.Config.calDBParams, true, out ErrMsg);
			if (m_dbCal == null)
			{
				try
				{
					// Any disconnect error is swallowed so the caller receives the
					// EGtCalDBConnection carrying the real cause.
					m_dbCli.Disconnect ();
				}
				catch
				{
				}
				m_dbCli = null;
				throw new EGtCalDBConnection(ErrMsg);
			}
		}

		/// <summary>
		/// Chains to this(), so both connections exist before any field is set; a connection
		/// failure throws before any field is assigned.
		/// </summary>
		public Trigger(
			long id,
			string name,
			string desc,
			long mdlId,
			byte[] config,
			bool activated = false) : this ()
		{
			Id = id;
			Name = name;
			m_Desc = desc;
			m_MdlId = mdlId;
			m_Activated = activated;
			m_Config = config;
		}

		#endregion

		#region DB Access

		//---------------------------------------------------------------------------
		public long InsertDB(DB ADB, long usrIdCreate)
		{
			// Writing needs an automation licence: an nAuto count below 1 makes the call throw
			// before any database work.
			if (LicenceManager.GetLicence (GTEnvironment.Instance.EnvName).nAuto < 1)
				throw new EGtCommandRequireAutomationLicense ();

			// The id comes from the sequence before the insert and overwrites m_Id, so after the
			// call the object carries the stored row's id.
			m_Id = ADB.GetNextSequenceVal(Sequence());
			
			// Parameter indexes follow the order of the column array. The create and update stamps
			// both use the same user, and each reads DateTime.UtcNow separately.
			using (DBCommand lCmd = ADB.CreateInsertCommand(Table(), new string[]{"TGG_ID", "TGG_NAME", "TGG_DESCRIPTION", "MDL_ID", "TGG_TYPE", "TGG_ACTIVATED", "TGG_CONFIG", "TGG_CREATE_TIME", "USR_ID_CREATE", "TGG_UPDATE_TIME", "USR_ID_UPDATE"} ))
			{
				lCmd.Parameters[0].Value = m_Id;
				lCmd.Parameters[1].Value = Name;
				lCmd.Parameters [2].Value = m_Desc;
				lCmd.Parameters [3].Value = m_MdlId;
				lCmd.Parameters [4].Value = (int) Type ();
				lCmd.Parameters [5].Value = m_Activated;
				lCmd.Parameters [6].Value = m_Config;
				lCmd.Parameters [7].Value = DateTime.UtcNow;
				lCmd.Parameters [8].Value = usrIdCreate;
				lCmd.Parameters [9].Value = DateTime.UtcNow;
				lCmd.Parameters [10].Value = usrIdCreate;
				lCmd.ExecuteNonQuery();
			}
			return m_Id;
		}

		//---------------------------------------------------------------------------
		public void UpdateDB(DB ADB , long usrIdUpdate)
		{
			if (LicenceManager.GetLicence (GTEnvironment.Instance.EnvName).nAuto < 1)
				throw new EGtCommandRequireAutomationLicense ();

			// Checks that the row exists first, so updating a missing trigger raises
			// EGtCalDataNotFound instead of silently changing zero rows.
			using (DBCommand lCmd = ADB.CreateCommand (string.Format ("SELECT TGG_ID FROM {0} WHERE TGG_ID = {1}", ADB.GTTableName (Table()), Id)))
			{
				using (DbDataReader lDBReader = lCmd.ExecuteReader ()) {
					if (!lDBReader.Read ())
						throw new EGtCalDataNotFound("Cannot find trigger {0}", Id);
				}

			}


			// MDL_ID and the creation columns are not in the list, so an update never changes
			// them.
			using (DBCommand lCmd = ADB.CreateUpdateCommand(Table(), "TGG_ID", m_Id, new string[]{"TGG_NAME", "TGG_DESCRIPTION", "TGG_TYPE", "TGG_ACTIVATED", "TGG_CONFIG", "TGG_UPDATE_TIME", "USR_ID_UPDATE"}))
			{
				lCmd.Parameters[0].Value = Name;
				lCmd.Parameters [1].Value = m_Desc;
				lCmd.Parameters [2].Value = (int) Type ();
				lCmd.Parameters [3].Value = m_Activated;
				lCmd.Parameters [4].Value = m_Config;
				lCmd.Parameters[5].Value = DateTime.UtcNow;
				lCmd.Parameters[6].Value = usrIdUpdate;
				lCmd.ExecuteNonQuery();
			}
		}

		//---------------------------------------------------------------------------
		static public void DeleteDB(DB ADB, long AId)
		{
			// Same licence gate as InsertDB and UpdateDB; the method is static, so no instance or
			// connection is needed.
			if (LicenceManager.GetLicence (GTEnvironment.Instance.EnvName).nAuto < 1)
				throw new EGtCommandRequireAutomationLicense ();

			// Deleting an id that does not exist changes nothing and raises no error here.
			using (DBCommand lCmd = ADB.CreateCommand(string.Format ("DELETE FROM {0} WHERE TGG_ID = {1}", 
				ADB.GTTableName(GTDBConsts.GTTable.Trigger),
				AId )))
			{
				lCmd.ExecuteNonQuery();
			}
		}

		//---------------------------------------------------------------------------
		static public List<Trigger> TriggersByType (DB ADB, TriggerType type, long MId=0, bool activeOnly = false)
		{
			 List<Trigger> resList = new List<Trigger> ();
			// A model id of 0 or below leaves out the MDL_ID condition, returning triggers of this
			// type for every model.
			string lQry = string.Format("SELECT   TGG_NAME, TGG_ID, TGG_DESCRIPTION, TGG_ACTIVATED, TGG_CONFIG, MDL_ID FROM {0} WHERE TGG_TYPE = {1}",
				ADB.GTTableName( GTDBConsts.GTTable.Trigger ), (int) type);
			if(MId>0)
				lQry += string.Format(" AND MDL_ID = {0}" , MId);
			// The parameter name is always built but only bound when activeOnly is true, matching
			// the condition added just below.
			string BoolParam = ADB.SQLMakeParam ("BOOLEANPARAM");
			if (activeOnly)
				lQry += string.Format (" AND TGG_ACTIVATED = {0}", BoolParam);
			GTEnvironment.Instance.AddToLog (LogLevel.SQL, lQry);
			using (DBCommand lCmd = ADB.CreateCommand(lQry ))
			{
				if (activeOnly)
					lCmd.AddParameter (BoolParam, true);
				using (DbDataReader lDBReader = lCmd.ExecuteReader())
				{
					while(lDBReader.Read())
					{
						// Fields are set directly on the new subclass instance; this is allowed
						// because the code runs inside Trigger.
						Trigger resTrigger = TriggerFactory.FromType( type );
						resTrigger.Name = Convert.ToString(lDBReader.GetValue(0));
						resTrigger.Id = Convert.ToInt64(lDBReader.GetValue(1));
						resTrigger.m_Desc = Convert.ToString(lDBReader.GetValue(2));
						resTrigger.m_Activated = Convert.ToBoolean(lDBReader.GetValue(3));
						object configObj = lDBReader.GetValue (4);
						// A null config aborts the whole listing with an exception; rows read
						// before it are discarded, not returned.
						if (Convert.IsDBNull (configObj))
							throw new EGtCalDataNullBlob ("Invalid TGG_CONFIG for Id = {0}", resTrigger.Id);
						resTrigger.m_Config = (byte[])configObj;
						resTrigger.m_MdlId = Convert.ToInt64 (lDBReader.GetValue (5));
						resList.Add( resTrigger );
					}
				}
			}
			GTEnvironment.Instance.AddToLog (LogLevel.Debug, string.Format ("trigger count: {0}", resList.Count));
			return resList;
		}

		public override GTDBConsts.GTTable Table ()
		{
			return GTDBConsts.GTTable.Trigger;
		}
		public override GTDBConsts.GTSequence Sequence ()
		{
			return GTDBConsts.GTSequence.Trigger;
		}

		/// <summary>
		/// A configured TriggeredActionsUserId above 0 selects that user; 0 or a negative id falls
		/// back to the admin user.
		/// </summary>
		protected User GetUser(TriggerConfig config){
			if (config.TriggeredActionsUserId > 0)
				return User.FromId(m_dbCal, config.TriggeredActionsUserId);
			else
				return User.GetAdmin(m_dbCal);
		}

		/// <summary>
		/// For project pjtId, collects the diffusion axes chosen in the ACT_LAUNCH_CAMP and
		/// ACT_LAUNCH_RST actions of its models. Rows with a null config are skipped. Configs that
		/// fail in RelationAffectation are logged as warnings and left out.
		/// </summary>
		static public List<ActionDiffusionAxis> GetActionDiffusionAxes(DB calDB, DB cliDB, long pjtId)
		{
			List<ActionDiffusionAxis> resList = new List<ActionDiffusionAxis> ();
			string lQry = string.Format ("SELECT A.ACT_ID, A.ACT_CONFIG FROM {0} A, {1} M WHERE A.MDL_ID = M.MDL_ID AND M.PJT_ID = {2} AND A.ACT_TYPE IN ({3},{4})",
				               calDB.GTTableName (GTDBConsts.GTTable.Action),
				               calDB.GTTableName (GTDBConsts.GTTable.Modele),
				               pjtId,
				               GTAction.ACT_LAUNCH_CAMP, GTAction.ACT_LAUNCH_RST);
			using (DBCommand lCmd = calDB.CreateCommand(lQry))
			{
				using (DbDataReader lDBReader = lCmd.ExecuteReader())
				{
					while (lDBReader.Read ())
					{
						object configObj = lDBReader.GetValue (1);
						if (Convert.IsDBNull (configObj))
							continue;
						using (var memStream = new System.IO.MemoryStream((byte[])configObj))
						{
							using (var xmlReader = System.Xml.XmlReader.Create(memStream))
							{
								// The XML is parsed outside the try block, so a malformed blob
								// aborts the whole call rather than being skipped.
								XElement xmlConfig = XElement.Load (xmlReader);
								try
								{
									RelationAffectation ra = new RelationAffectation (cliDB, xmlConfig);
									ra.FetchColumns(true);
									ActionDiffusionAxis ad = new ActionDiffusionAxis ();
									// The action id is read only after the axes were resolved, so
									// a failed row adds nothing to the list.
									ad.ActionId = Convert.ToInt64 (lDBReader.GetValue (0));
									ad.SelectedDiffusionAxis = ra.AxesDiffusions;
									resList.Add (ad);
								}
								catch (Exception ex)
								{
									GTEnvironment.Instance.AddToLog (LogLevel.Warning, "Trigger - Error searching for diffusion axis columns: {0}", ex.Message);
								}
							}
						}
					}
				}
			}
			return resList;
		}

		/// <summary>
		/// The inner query finds the campaign that qstId belongs to, and the outer query lists
		/// every sent questionnaire of that campaign. If qstId is unknown, the subquery gives no
		/// value and the result is empty. The HashSet removes repeated ids.
		/// </summary>
		protected List<long> GetFilteredQstSentId(TriggerConfig config, long qstId, AxesValues filter){

			HashSet<long> filteredQstIds = new HashSet<long> ();
			string lQry = string.Format ("SELECT CSNT_ID FROM {0} WHERE QSNT_ID = {1}",
				m_dbCal.GTTableName (GTDBConsts.GTTable.QstSent), qstId);
			string valueQry = string.Format ("SELECT QSNT_ID, QSNT_KV_AXES_VALUES FROM {0} WHERE CSNT_ID = ({1})",
				                   m_dbCal.GTTableName (GTDBConsts.GTTable.QstSent),
				                   lQry);
			using (DBCommand lCmd = m_dbCal.CreateCommand(valueQry))
			{
				using (DbDataReader lDBReader = lCmd.ExecuteReader())
				{
					while (lDBReader.Read())
					{
						// Each row's axes blob is parsed and sorted by column name before
						// matching, the same normalisation GetFilteredAxesValuesFromQstSent
						// applies.
						AxesValues val = AxesValues.GetNewFromXml ((byte[])lDBReader.GetValue (1));
						val.SortByColumnNames ();
						if (filter.MatchColumns (val, config.SelectedDiffusionAxis)) {
							List<AxesValues> aList = new List<AxesValues> ();
							aList.Add (val);
							// The values-table test runs per row by wrapping that row in a
							// one-element list; a non-empty result means the row passed.
							if (string.IsNullOrEmpty(config.FilteringValuesTable) || FilterValuesTable (config.FilteringValuesTable, aList).Count>0)
								filteredQstIds.Add (lDBReader.GetInt64 (0));
						}
					}
				}
			}
			return filteredQstIds.ToList ();			
		}
		/// <summary>
		/// Uses the same campaign lookup as GetFilteredQstSentId but returns the axes values
		/// themselves. Rows are collected in a HashSet, then kept only if they match entity on the
		/// selected axes and, when one is configured, the values table.
		/// </summary>
		protected List<AxesValues> GetFilteredAxesValuesFromQstSent(TriggerConfig config, long qstId, AxesValues entity){

			HashSet<AxesValues> allAxesValues = new HashSet<AxesValues> ();
			string lQry = string.Format ("SELECT CSNT_ID FROM {0} WHERE QSNT_ID = {1}",
				m_dbCal.GTTableName (GTDBConsts.GTTable.QstSent), qstId);
			string valueQry = string.Format ("SELECT QSNT_ID, QSNT_KV_AXES_VALUES FROM {0} WHERE CSNT_ID = ({1})",
				                   m_dbCal.GTTableName (GTDBConsts.GTTable.QstSent),
				                   lQry);
			using (DBCommand lCmd = m_dbCal.CreateCommand(valueQry))
			{
				using (DbDataReader lDBReader = lCmd.ExecuteReader())
				{
					while (lDBReader.Read())
					{
						AxesValues val = AxesValues.GetNewFromXml ((byte[])lDBReader.GetValue (1));
						val.SortByColumnNames ();
						allAxesValues.Add (val);
					}
				}
			}
			List<AxesValues> filteredVals = FilterAxesValues (config, entity, allAxesValues.ToList ());
			if (!string.IsNullOrEmpty (config.FilteringValuesTable)) {
				return FilterValuesTable(config.FilteringValuesTable, filteredVals);
			}
			return filteredVals;
		}

		/// <summary>
		/// Gets the statement date for this questionary. From the campaign table
		/// </summary>
		/// <returns>The date arrete.</returns>
		/// <param name="qstId">Qst identifier.</param>
		protected DateTime GetStatementDateFromQstId(long qstId){
			DateTime ret;
			ret = new DateTime ();
			using (DBCommand lCmd = m_dbCal.CreateCommand(string.Format ("SELECT C.CSNT_DATEARRETE FROM {0} Q INNER JOIN {1} C ON C.CSNT_ID = Q.CSNT_ID WHERE Q.QSNT_ID = {2}",
				m_dbCal.GTTableName (GTDBConsts.GTTable.QstSent),
				m_dbCal.GTTableName (GTDBConsts.GTTable.CampagneSent),
				qstId)))
			{
				using(DbDataReader lDBReader = lCmd.ExecuteReader ()){
					if (lDBReader.Read ())
					{
						ret = Convert.ToDateTime (lDBReader.GetValue (0)).Date;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// The session carries whatever GetUser returned; Execute attaches it to an action only
		/// when that user is not null.
		/// </summary>
		protected Session GetFakeSession(TriggerConfig config){
			User usr = GetUser (config);
			Session session = new Session ("fake");
			session.User = usr;
			return session;
		}

		/// <summary>
		/// Keeps, in their original order, the entities that filter matches on
		/// config.SelectedDiffusionAxis. Each candidate is logged at debug level. Subclasses may
		/// override it.
		/// </summary>
		protected virtual List<AxesValues> FilterAxesValues(TriggerConfig config, AxesValues filter, List<AxesValues> entities){

			List<AxesValues> filteredAV = new List<AxesValues> ();
			GTEnvironment.Instance.AddToLog (LogLevel.Debug, "Axis filtering entity : ");
			GTEnvironment.Instance.AddToLog (LogLevel.Debug, filter.GetEntityString ());

			foreach (AxesValues av in entities)
			{
				GTEnvironment.Instance.AddToLog (LogLevel.Debug, av.GetEntityString());
				if (filter.MatchColumns (av, config.SelectedDiffusionAxis)) {
					filteredAV.Add (av);
					GTEnvironment.Instance.AddToLog (LogLevel.Debug, "Match");
				}
			}
			return filteredAV;
		}

		/// <summary>
		/// Opens a new client connection on each call, separate from m_dbCli; the returned
		/// connection belongs to the caller.
		/// </summary>
		protected DB GetCliConnection(){
			string ErrMsg;
			DB cliDB = DB.CreateAndConnectDB (GTEnvironment.Instance.Config.cliDBParams, false, out ErrMsg);
			if (null == cliDB)
				throw new EGtCliDBConnection (ErrMsg);
			return cliDB;
		}

		/// <summary>
		/// An entity passes when, for every axis column that also exists in the table, its value
		/// appears somewhere in that column. Columns the table lacks are ignored, so an entity with
		/// no shared column passes. Example: {REGION=North, SITE=12} against a table with only a
		/// REGION column holding North passes, and SITE is never checked.
		/// </summary>
		protected virtual List<AxesValues> FilterValuesTable(string table, List<AxesValues> entities){
			List<AxesValues> filteredAV = new List<AxesValues> ();
			GTEnvironment.Instance.AddToLog (LogLevel.Debug, "Values table filtering entity : ");
			DBTable tableToReadFrom = new DBTable (m_dbCli, table);
			tableToReadFrom.FetchColumns (true);
			foreach (AxesValues av in entities) {
				bool goodLine = true;
				foreach (AxisValue val in av) {
					DBColumn filterCol = tableToReadFrom.GetFromName (val.ColName);
					if (filterCol == null) {
						GTEnvironment.Instance.AddToLog (LogLevel.Info, "Table {0} does not contain Column {1}", tableToReadFrom.Name,val.ColName);
						continue;
					}
					// Both sides are compared as strings in IOCultureInfo; a null axis value
					// becomes "" and therefore matches an empty or NULL cell.
					string filterValue = val.Value == null ? "" : Convert.ToString (val.Value, GTEnvironment.Instance.IOCultureInfo);
					// Reads the whole column for each entity and column and scans it here,
					// stopping at the first equal value.
					using(DBCommand lCmd = m_dbCli.CreateCommand(string.Format("SELECT T.{0} FROM {1} T", filterCol.Name, tableToReadFrom.DDLTableName()))){
						using (var lDbReader = lCmd.ExecuteReader ()) {
							bool contains = false;
							while (lDbReader.Read ()) {
								var readValue = lDbReader.GetValue (0);
								string readValueString = "";
								if (readValue != null && !Convert.IsDBNull(readValue)) {
									 readValueString = Convert.ToString (readValue, GTEnvironment.Instance.IOCultureInfo);
								}
								GTEnvironment.Instance.AddToLog (LogLevel.Debug, "'{0}' == '{1}'", readValueString ,filterValue);
								if (readValueString == filterValue) {
									contains = true;
									break;
								}
							}
							// One missing value rejects the entity and skips its remaining
							// columns.
							if (!contains) {
								GTEnvironment.Instance.AddToLog (LogLevel.Warning, "Table {0} Column {1} does not contain value {2}", tableToReadFrom.Name, filterCol.Name, filterValue);
								goodLine = false;
								break;
							}
						}
					}
				}
				if (goodLine) {
					filteredAV.Add (av);
					GTEnvironment.Instance.AddToLog (LogLevel.Debug, "Entity filtered: {0}",av.GetEntityString());
				}
			}
			GTEnvironment.Instance.AddToLog (LogLevel.Debug, "filtered entity count {0}", filteredAV.Count);
			return filteredAV;
		}
		/// <summary>
		/// Rejects the trigger when it is inactive, has no config, or the environment has no
		/// automation licence. It also rejects when qstId's campaign came from a different model
		/// or, if one is set, a different source action, or when a configured statement-date filter
		/// disagrees. Otherwise only the values-table test on the triggering entity remains.
		/// </summary>
		protected virtual bool Accept(TriggerConfig config, long qstId, AxesValues entity)
		{
			if (m_Activated == false || m_Config == null)
				return false;
			// Check if licence OK
			if (LicenceManager.GetLicence (GTEnvironment.Instance.EnvName).nAuto < 1)
			{
				return false;
			}
			// get source action id
			long sourceActionId = 0L;
			// If qstId has no campaign row these stay 0 and the date stays default, so the model
			// check fails unless m_MdlId is also 0.
			long sourceMdlId = 0L;
			DateTime statementDate = new DateTime();
			using (DBCommand lCmd = m_dbCal.CreateCommand(string.Format ("SELECT C.ACT_ID, C.MDL_ID, C.CSNT_DATEARRETE FROM {0} Q INNER JOIN {1} C ON C.CSNT_ID = Q.CSNT_ID WHERE Q.QSNT_ID = {2}",
				                         m_dbCal.GTTableName (GTDBConsts.GTTable.QstSent),
				                         m_dbCal.GTTableName (GTDBConsts.GTTable.CampagneSent),
				                         qstId)))
			{
				using (DbDataReader lDBReader = lCmd.ExecuteReader ())
				{
					if (lDBReader.Read ()) {
						sourceActionId = Convert.ToInt64 (lDBReader.GetValue (0));
						sourceMdlId = Convert.ToInt64 (lDBReader.GetValue (1));
						statementDate = Convert.ToDateTime (lDBReader.GetValue (2)).Date;
					}
				}
			}
			// A SourceActionId of 0 accepts any source action; the model must always match.
			if ((config.SourceActionId != 0 && config.SourceActionId != sourceActionId) || m_MdlId != sourceMdlId)
				return false;
			// The date filter applies only when a table is configured for it; its date is compared
			// with the campaign date without its time part.
			if (config.FilteringStatmentDate.Table != null && config.FilteringStatmentDate.ReadDateArrete () != statementDate)
				return false;
			// The axes match against other rows is not done here. With no axes selected, or no
			// values table configured, the trigger is accepted.
			if (config.SelectedDiffusionAxis.Count == 0)
				return true;
			if (string.IsNullOrEmpty(config.FilteringValuesTable))
				return true;
			var filteredAV = new List<AxesValues> ();
			filteredAV.Add (entity);
			return FilterValuesTable (config.FilteringValuesTable, filteredAV).Count > 0;
		}

		/// <summary>
		/// Loads every line of the kernel. Only when the entry is marked Filtered are lines
		/// narrowed to those matching entity and, when configured, the values table.
		/// </summary>
		private List<AxesValues> getFilteredKernel(DiffusionKernel kernel, SequenceEntry entry, AxesValues entity, TriggerConfig config){
			List<AxesValues> kernelDatapool = ActionHelper.AxesValuesListFromKernel (m_dbCal, kernel);
			GTEnvironment.Instance.AddToLog (LogLevel.Debug, "number of line in kernel : {0}", kernelDatapool.Count ());
			if (entry.Entry.Filtered) {
				kernelDatapool = FilterAxesValues (config, entity, kernelDatapool);
				if (!string.IsNullOrEmpty (config.FilteringValuesTable)) {
					kernelDatapool = FilterValuesTable (config.FilteringValuesTable, kernelDatapool);
				}
			}
			GTEnvironment.Instance.AddToLog (LogLevel.Debug, "number of line in kernel after filtering : {0}", kernelDatapool.Count ());
			return kernelDatapool;
		}
		/// <summary>
		/// Returns false when inactive, when there is no config, or when Accept rejects; otherwise
		/// true once the entry loop ends, including entries skipped for empty data. An exception in
		/// one entry stops the remaining entries and propagates.
		/// </summary>
		public virtual bool Execute(long qstId, AxesValues entity, DateTime SourceStatementDate)
		{
			if (m_Activated == false || m_Config == null)
				return false;

			TriggerConfig config = GetConfig ();

			GTEnvironment.Instance.AddToLog (LogLevel.Debug, "EntityString : {0}", entity.GetEntityString ());
			if (!Accept (config, qstId, entity)) {
				GTEnvironment.Instance.AddToLog (LogLevel.Info, "Trigger rejected");
				return false;
			}
			GTEnvironment.Instance.AddToLog (LogLevel.Info, "Trigger Accepted");
			GTEnvironment.Instance.AddToLog (LogLevel.Info, "Aquire Mutex");


			// The mutex is shared through GTEnvironment, so trigger executions run one at a time;
			// the outer finally always releases it.
			GTEnvironment.SynchMutex.WaitOne ();

			try {

				// The last execution time is stamped before any entry runs, so it changes even if
				// every entry is skipped or fails.
				using (DBCommand lCmd = m_dbCal.CreateUpdateCommand (Table(), "TGG_ID", m_Id, new string[] { "TGG_LAST_EXEC_TIME" })) {
					lCmd.Parameters [0].Value = DateTime.UtcNow;
					lCmd.ExecuteNonQuery ();
				}

				GTEnvironment.Instance.AddToLog (LogLevel.Debug, "Entity : {0}", entity.GetEntityString ());
				Session fakeSession = GetFakeSession (config);
				// The config was parsed for this call, so sorting its entries in place affects no
				// other caller.
				config.Entries.Sort ((left, right) => {
					return left.Entry.ExecutionOrder.CompareTo (right.Entry.ExecutionOrder);
				});
				DateTime statementDate = DateTime.MaxValue;
				foreach (SequenceEntry entry in config.Entries) {
					// Log capture starts here if it is not already running; the text length of the
					// log builder marks where each action's log begins and ends.
					if (GTEnvironment.Instance.CurrentLogStringBuilder () == null)
						GTEnvironment.Instance.StartLogLogging ();
					GTEnvironment.Instance.AddToLog (LogLevel.Info, "start trigger entry {0}", entry.Entry.ExecutionOrder);
					// A configured output date source takes precedence over the date passed in by
					// the caller; the choice is remade for every entry.
					if (config.OutStatmentDate.Table != null) {
						// filter axis contains a date -> we use it
						statementDate = config.OutStatmentDate.ReadDateArrete ();
					} else {
						// we use the statment date from the previously found qst_sent
						statementDate = SourceStatementDate;
					}
					GTAction action = null;
					int actionLogBeginPoint = GTEnvironment.Instance.CurrentLogStringBuilder ().Builder.ToString ().Count ();
					try {
						GTEnvironment.Instance.AddToLog (LogLevel.Debug, "Get Action");
						// A fresh action is built for each entry from the connection parameters,
						// and the finally block disposes it.
						action = GTActionFactory.GetAction (GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, entry.Entry.ActionId);
						if (fakeSession.User != null)
							action.Session = fakeSession;
						GTEnvironment.Instance.AddToLog (LogLevel.Debug, "Prepare Action");
						ActionHelper.PrepareAction (ref action, statementDate);
						string exeParams = "";
						GTEnvironment.Instance.AddToLog (LogLevel.Debug, "Action Execution param");
						switch (action.ActionType ()) {
						case GTAction.ACT_CLOSE_CAMP:
							exeParams = ActionHelper.CloseCampExecutionParams (statementDate);
							break;
						case GTAction.ACT_INTEGR_CAMP:
							List<long> filteredIds = GetFilteredQstSentId (config, qstId, entity);
							// continue inside the try leaves this entry with no status row and no
							// end log, but the finally still disposes the action.
							if (filteredIds.Count == 0)
								continue;
							exeParams = ActionHelper.IntegrateCampExecutionParams (statementDate, filteredIds, entry.Entry.Filtered);
							break;
						case GTAction.ACT_RELANCE_CAMP:
							List<AxesValues> filteredAV = GetFilteredAxesValuesFromQstSent (config, qstId, entity);
							if (filteredAV.Count == 0)
								continue;
							exeParams = ActionHelper.RelanceExecutionParams (entry, action, statementDate, qstId, filteredAV);
							break;
						case GTAction.ACT_EXEC_SQL:
							exeParams = ActionHelper.SQLExecutionParams ();
							break;
						case GTAction.ACT_RESTITUTION_QST:
						case GTAction.ACT_LAUNCH_CAMP:
						case GTAction.ACT_LAUNCH_RST:
							// All three action types are handled through GTActionQstOrXLSX and its
							// Kernel.
							GTActionQstOrXLSX QXAction = (GTActionQstOrXLSX)action;
							List<AxesValues> kernelDatapool = getFilteredKernel (QXAction.Kernel, entry, entity, config);
							if (kernelDatapool.Count == 0)
								continue;
							// The action's own statement date source wins over the trigger's date
							// when the action has one.
							if (QXAction.StatmentDateSrc.Table != null) {
								exeParams = ActionHelper.ActionWithKernel (entry, kernelDatapool, QXAction.StatmentDateSrc);
							} else {
								exeParams = ActionHelper.ActionWithKernel (entry, kernelDatapool, statementDate);
							}
							break;
						case GTAction.ACT_OPEN_CLOSE_QST:
							GTActionOpenCloseQst ocqAction = (GTActionOpenCloseQst)action;
							List<AxesValues> ocqKernelDatapool = getFilteredKernel (ocqAction.Kernel, entry, entity, config);
							if (ocqKernelDatapool.Count == 0)
								continue;
							if (ocqAction.StatmentDateSrc.Table != null) {
								exeParams = ActionHelper.ActionOpenCloseQst (ocqKernelDatapool, ocqAction.StatmentDateSrc);
							} else {
								exeParams = ActionHelper.ActionOpenCloseQst (ocqKernelDatapool, statementDate);
							}
							break;
						case GTAction.ACT_XLCAL_SIMPLE:
							GTActionXlCalSimple XSCAction = (GTActionXlCalSimple)action;
							List<AxesValues> XSCkernelDatapool = getFilteredKernel (XSCAction.Kernel, entry, entity, config);
							if (XSCkernelDatapool.Count == 0)
								continue;
							exeParams = ActionHelper.ActionWithKernel (entry, XSCkernelDatapool, statementDate);
							break;
						}
						GTEnvironment.Instance.AddToLog (LogLevel.Debug, "insert action status");
						// The status row is committed in its own transaction; a positive AcsId
						// later tells the catch block that a status exists to mark as an error.
						m_dbCal.BeginTransaction ();
						action.AcsId = GTAction.InsertActionStatus (m_dbCal, entry.Entry.ActionId);
						m_dbCal.CommitTransaction ();

						GTEnvironment.Instance.AddToLog (LogLevel.Debug, "update action status");
						DateTime execTime = DateTime.MaxValue;
						// The in-progress result and execution time returned here are passed
						// straight into action.Execute.
						string execRes = GTAction.UpdateActionStatusInProgress (action, out execTime);

						GTEnvironment.Instance.AddToLog (LogLevel.Debug, "exec action");
						action.Execute (execRes, exeParams, execTime);

						GTEnvironment.Instance.AddToLog (LogLevel.Debug, "end subaction log");
						int actionLogEndPoint = GTEnvironment.Instance.CurrentLogStringBuilder ().Builder.ToString ().Count ();
						GTEnvironment.Instance.AddToLog (LogLevel.Debug, "update action status");
						GTAction.UpdateActionStatus (action, GTAction.Status.Terminated, null, actionLogBeginPoint, actionLogEndPoint, config.TriggeredActionsUserId);
					} catch (Exception ex) {
						GTEnvironment.Instance.AddToLog (LogLevel.Error, "Trigger Action Exception");
						int actionLogEndPoint = GTEnvironment.Instance.CurrentLogStringBuilder ().Builder.ToString ().Count ();
						if (action != null && action.AcsId > 0)
							GTAction.UpdateActionStatus (action, GTAction.Status.Error, ex, actionLogBeginPoint, actionLogEndPoint, config.TriggeredActionsUserId);
						GTEnvironment.Instance.AddToLog (LogLevel.Error, ActionHelper.GetAllFootprints (ex));
						throw ex;
					} finally {
						if (action != null)
							action.Dispose ();
					}
					GTEnvironment.Instance.AddToLog (LogLevel.Info, "end trigger entry {0}", entry.Entry.ExecutionOrder);
				}
			} finally {
				GTEnvironment.Instance.AddToLog (LogLevel.Info, "Release Mutex");
				GTEnvironment.SynchMutex.ReleaseMutex ();
			}
			return true;
		}

		public bool Activated(){
			return m_Activated;
		}
		/// <summary>
		/// Parses m_Config with the client connection; callers check for null first, because a null
		/// array makes the MemoryStream constructor throw.
		/// </summary>
		protected TriggerConfig GetConfig()
		{
			return GetConfig (m_dbCli, m_Config);
		}
		/// <summary>
		/// The config bytes are read as XML and filled through TriggerConfig.FromXml, which
		/// receives cliDB.
		/// </summary>
		static public TriggerConfig GetConfig (DB cliDB, byte[] config){
			TriggerConfig resConfig = new TriggerConfig ();
			using (var memStream = new System.IO.MemoryStream(config))
			{
				using (var xmlReader = System.Xml.XmlReader.Create(memStream))
				{
					XElement xmlConfig = XElement.Load (xmlReader);
					resConfig.FromXml (xmlConfig, cliDB);
				}
			}
			return resConfig;
		}
		#region IDisposable implementation

		/// <summary>
		/// The nested finally blocks make the client disconnect run even if the other one throws,
		/// and both fields are always nulled, so a second Dispose does nothing.
		/// </summary>
		public void Dispose ()
		{
			try{
				try{
					if(m_dbCal!=null)
						m_dbCal.Disconnect();
				}finally{
					if(m_dbCli!=null)
						m_dbCli.Disconnect ();
				}
			}finally{
				m_dbCal=null;
				m_dbCli = null;
			}
		}

		#endregion

		#endregion
	}

	//---------------------------------------------------------------------------
public class OnAnswerTrigger : Trigger
{
		/// <summary>
		/// The base default constructor still runs, so this constructor also opens both
		/// connections.
		/// </summary>
		public OnAnswerTrigger ()
        {
        }

        public OnAnswerTrigger (
            long id,
			string name,
			string desc,
			long mdlId,
			byte[] config,
			bool activated = false) : base(id,name, desc, mdlId, config, activated) {}

		/// <summary>
		/// Stored as TGG_TYPE when this trigger is inserted or updated.
		/// </summary>
		public override
		TriggerType
		Type()
		{
			return TriggerType.ON_ANSWER;
		}


	}
public class OnValidationTrigger : Trigger
{
		public OnValidationTrigger ()
        {
        }

        public OnValidationTrigger (
            long id,
			string name,
			string desc,
			long mdlId,
			byte[] config,
			bool activated = false) : base(id,name, desc, mdlId, config, activated) {}

		/// <summary>
		/// Distinguishes validation triggers in TGG_TYPE from the other two subclasses.
		/// </summary>
		public override
		TriggerType
		Type()
		{
			return TriggerType.ON_VALIDATION;
		}
	}

	public class OnInvalidationTrigger : Trigger
	{
		public OnInvalidationTrigger ()
		{
		}

		public OnInvalidationTrigger (
			long id,
			string name,
			string desc,
			long mdlId,
			byte[] config,
			bool activated = false) : base(id,name, desc, mdlId, config, activated) {}

		public override
		TriggerType
		Type()
		{
			// Distinguishes invalidation triggers in TGG_TYPE from the other two subclasses.
			return TriggerType.ON_INVALIDATION;
		}
	}
}
