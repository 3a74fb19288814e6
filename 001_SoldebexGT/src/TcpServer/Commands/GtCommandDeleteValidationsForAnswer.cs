/*
 * Resets the validation status of one answer, and of the answers FilterByValidationAxes picks from
 * its related list, to None, clearing the comment, time and validator. Init must run first: it
 * locates the sent campaign and sets m_MdlId, which drives the rights and filter checks.
 * GetAllAnswerInfos then loads the answers along with the target. Both connections hold a
 * transaction, and after both commit the ids of the reset answers are passed to
 * MigrationRequest.MigrationDeleteValidation.
 */
using System.Collections.Generic;
using Soldebex.GT.Database;
using Soldebex.GT.TcpServer;
using Soldebex.GT.Actions;
using static Soldebex.GT.Logs;
using Soldebex.GT.GtOnline;
using System.Linq;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandDeleteValidationsForAnswer : GtCommandAnswerValidationStatus
    {
        private void ResetStatus(DB ADB, List<AnswerInfo> AList)
        {
            // One prepared UPDATE is rerun with each answer id in turn.
            string vAIdParam = ADB.SQLMakeParam("QANS_ID");
            using (var vCmd = ADB.CreateCommand(string.Format("UPDATE {0} SET QANS_VALIDATIONSTATUS = {1}, QANS_VALIDATIONCOMMENT = null, QANS_VALIDATIONTIME = null, QANS_VALIDATOR = null WHERE QANS_ID = {2}",
                                                ADB.GTTableName(GTDBConsts.GTTable.Answer), (int)AnswerValidationStatus.None, vAIdParam)))
            {
                var vParamAId = vCmd.AddParameter(vAIdParam);

                foreach (var vValAnswer in AList)
                {
                    vParamAId.Value = vValAnswer.AId;
                    vCmd.ExecuteNonQuery();
                }
            }
        }

        protected override AnswerValidationStatus Status()
        {
            return AnswerValidationStatus.None;
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Campaigns };
        }
        public override string Execute(string AParams)
        {
            long vValAId;
            if (!long.TryParse(RemoveSession(AParams), out vValAId))
            {
                throw new EGtInvalidParams();
            }

            DB vCalDB, vCliDB;
            GetBothConnection(out vCalDB, out vCliDB);

            try
            {
                vCalDB.BeginTransaction();
                vCliDB.BeginTransaction();

                // A false result means no sent campaign exists for the answer; this call must come
                // first because m_MdlId is read just after it.
                if (!Init(vCalDB, vValAId))
                {
                    throw new EGtCalDataNotFound("Cannot find campagne sent for answer {0}", vValAId);
                }

                CheckRights(m_MdlId, GetCommandBit());

                ItemFilter vItemFilter = Session.User.GetFilterForModelAndBit(vCalDB, m_MdlId, GetCommandBit());

                AnswerInfo vValAnswer;
                var vList = GetAllAnswerInfos(vCalDB, vValAId, out vValAnswer);
                if (vList == null)
                {
                    throw new EGtCalDataNotFound("Cannot find answer {0}", vValAId);
                }

                // Only the target answer's values are checked against the item filter.
                if (vItemFilter != null)
                {
                    // Check on all deleted
                    vItemFilter.CheckRightsForKVValues(vCliDB, Session.User.Identifier, vValAnswer.Values);
                }

                var vAListForFilter = FilterByValidationAxes(vCalDB, vList, vValAnswer);
                // The target answer is appended so that it is reset together with the filtered
                // ones.
                vAListForFilter.Add(vValAnswer);


                ResetStatus(vCalDB, vAListForFilter);
                vCalDB.CommitTransaction();
                // Both commits come before the MigrationRequest call, so the reset stays in place
                // even if that call throws; finally still disconnects both connections.
                vCliDB.CommitTransaction();

                // Sur Online - suppression validations
                MigrationRequest.MigrationDeleteValidation(vAListForFilter.Aggregate(new List<long>(), (acc, answer) => { acc.Add(answer.AId); return acc; }).ToArray(), null);
                

                return "OK";
            }
            finally
            {
                DisconnectBoth(vCalDB, vCliDB);
            }
        }
    }
}
