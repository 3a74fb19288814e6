/*
 * Reports, for one sent questionnaire id, two flags for the current user plus the questionnaire's
 * model id and date-arrete. The admin flag is set for ADMIN privilege, for bit 20 of the user's
 * rights on the model, or when User.EmailIsInEntity finds the user's email for that questionnaire.
 * That last case also sets the entity flag. The lookup runs in one transaction on the connection
 * from GetCalConnection, which is disconnected on every exit.
 */
using System;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandUserIsInEntity : GtCommand
    {
        class CmdParams
        {
            public Int64 QId;

            /// <summary>
            /// Logs the raw parameters at debug level, then requires exactly one field that parses
            /// as a 64-bit integer; anything else yields null.
            /// </summary>
            public static CmdParams FromParams(string AParams)
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "UserIsInEntity params {0}", AParams);
                var lParams = AParams.Split('\t');
                var result = new CmdParams();

                if (lParams.Length != 1)
                    return null;

                if (!Int64.TryParse(lParams[0], out result.QId))
                    return null;

                return result;
            }
        }




        /// <summary>
        /// Reads the questionnaire joined to its campaign. No row, or a null axis-values column,
        /// throws EGtInvalidParams. The date-arrete keeps only its date part.
        /// </summary>
        private void PreExecute(DB ADB, Int64 QId, out Int64 MId, out DateTime DateArrete, out byte[]  KVvaluesXML )
        {
            // open campaign
            using (var dataReader = ADB.CreateCommand(String.Format(
                    "SELECT MDL_ID, CSNT_DATEARRETE, QSNT_KV_AXES_VALUES FROM {0} S, {1} C WHERE S.CSNT_ID = C.CSNT_ID AND QSNT_ID = {2}",
                    ADB.GTTableName(GTDBConsts.GTTable.QstSent), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), QId)).ExecuteReader())
            {
                if (!dataReader.Read())
                    throw new EGtInvalidParams();

                MId = Convert.ToInt64(dataReader.GetValue(0));
                DateArrete = dataReader.GetDateTime(1).Date;
                var o = dataReader.GetValue(2);
                if (Convert.IsDBNull(o))
                    throw new EGtInvalidParams();
                KVvaluesXML = (byte[])o;
            }
        }

        public override string Execute(string AParams)
        {
            bool isAdmin = false;
            bool isInEntity = false;

            CmdParams Params = CmdParams.FromParams(RemoveSession(AParams));
            if (Params == null)
                throw new EGtInvalidParams();

            DB db = GetCalConnection();
            try
            {
                db.BeginTransaction();

                Int64 MId;
                DateTime DateArrete;
                byte[] KVvaluesXML;

                PreExecute(db, Params.QId, out MId, out DateArrete, out KVvaluesXML);

                var asSended = AxesValues.GetNewFromXml(KVvaluesXML, ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
                asSended.SortByColumnNames();

                // check in admin
                if (this.Session.User.Privilege >= UserPrivilege.ADMIN)
                {
                    isAdmin = true;
                }
                else
                {
                    Rights right;
                    // A user with no entry for this model keeps the flag false unless the entity
                    // check below succeeds.
                    if (this.Session.User.ModeleTotalRights.TryGetValue(MId, out right))
                    {
                        // analysis publication (right bit20)
                        if (right[20])
                           isAdmin = true;
                    }
                }

                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "EmailIsInEntity {0}", this.Session.User.EMail);
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "QId {0}", Params.QId);
                // Entity membership alone grants both flags; for example, a non-admin without bit
                // 20 whose email is in the entity gets 1 and 1.
                if (User.EmailIsInEntity(db, Params.QId, this.Session.User.EMail))
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "true");
                    isInEntity = true;
                    isAdmin = true;
                }


                // The flags are sent as 1 or 0, in the order admin flag, entity flag, model id,
                // date-arrete.
                var retParams = new string[] {
                    isAdmin ? "1" : "0", isInEntity ? "1" : "0", Convert.ToString(MId), ConvertUtils.ToDateArreteFmt(DateArrete,/*excludeSeparator=*/false) };

                db.CommitTransaction();

                return BuildResponse(GtCommandConsts.S_OK, retParams);
            }
            finally
            {
                db.RollbackTransaction();
                db.Disconnect();
            }
        }
    }
}
