/*
 * Resets validation status to None for every answer of one model and cutoff date. Execute parses
 * the model id and date, checks rights, and uses FilteredAnswers with a values filter and a
 * validation filter to collect accepted answers. If the filters excluded any value, the request is
 * refused. After both transactions commit, one UPDATE clears status, comment, time and validator
 * for all answers in the matching campaigns. The non-zero answer ids gathered earlier are then
 * passed to MigrationRequest.MigrationDeleteValidation.
 */
using System;
using System.Collections.Generic;

using Soldebex.GT.Database;

using Soldebex.GT.TcpServer;

using Soldebex.GT.GtOnline;
using System.Linq;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandDeleteValidationsForCamp : GtCommand
    {
        class CmdParams
        {
            public Modele Model;
            public DateTime DateArrete;
        }

        /// <summary>
        /// Splits at the first tab only: the text before it must be a 64-bit model id and the text
        /// after it a date. A missing tab or an unparsable part returns null, and the model is read
        /// from the database before the date is checked.
        /// </summary>
        CmdParams ParseParams(DB ADB, string AParams)
        {
            var vCmdParams = new CmdParams();
            var vPos = AParams.IndexOf('\t');
            if (vPos < 0)
            {
                return null;
            }
            long vMdlId;
            if (!long.TryParse(AParams.Remove(vPos), out vMdlId))
            {
                return null;
            }
            vCmdParams.Model = new Modele();
            vCmdParams.Model.FromDB(ADB, vMdlId, false, true, false);

            if (!DateTime.TryParse(AParams.Substring(vPos + 1), out vCmdParams.DateArrete))
            {
                return null;
            }

            return vCmdParams;
        }

        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_VALIDATION;
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Campaigns };
        }

        public override string Execute(string AParams)
        {
            DB vCalDB, vCliDB;
            GetBothConnection(out vCalDB, out vCliDB);

            try
            {
                // The transactions open before parsing because ParseParams loads the model through
                // the first connection.
                vCalDB.BeginTransaction();
                vCliDB.BeginTransaction();

                CmdParams vCommandParams = ParseParams(vCalDB, RemoveSession(AParams));
                if (vCommandParams == null)
                {
                    throw new EGtInvalidParams();
                }

                CheckRights(vCommandParams.Model.Id,GetCommandBit());

                FilteredAnswers vFilteredAnswers = new FilteredAnswers(Session, vCalDB, vCliDB, vCommandParams.Model);
                vFilteredAnswers.AddFilterHash(FilteredAnswers.FilterHashType.Values, GetCommandBit());
                vFilteredAnswers.AddFilterHash(FilteredAnswers.FilterHashType.Validation, GtCommandConsts.BIT_VALIDATION); // Filtre "Synthèse : Validation par items" pour validations
                // Later on, this list is used only for its answer ids, so its order after SortByKV
                // does not affect the final call.
                var vList = vFilteredAnswers.GetAnswerDatas(vCommandParams.DateArrete, FilteredAnswers.FilterStatus.Accepted, false, false, true, false);
                
                
                FilteredAnswers.SortByKV(vList);

                // NoValueExcluded is false when the filters dropped any value, so the user must
                // hold rights over every answer of the campaign.
                if (!vFilteredAnswers.NoValueExcluded)
                {
                    throw new EGtCommandNotAllItemsRights("You must have validation rights on all answers in this campaign.");
                }

                vCalDB.CommitTransaction();
                vCliDB.CommitTransaction();

                // The date is bound as a parameter with its time removed, while the model id is
                // written directly into the SQL.
                string vCpDateArrete = vCalDB.SQLMakeParam("CSNT_DATEARRETE");

                // The subquery matches answers through the sent-question and sent-campaign joins,
                // so every answer of that model and date is reset whatever its accepted status.
                using (var vCmd = vCalDB.CreateCommand(string.Format("UPDATE {0} SET QANS_VALIDATIONSTATUS = {1}, QANS_VALIDATIONCOMMENT = null, QANS_VALIDATIONTIME = null, QANS_VALIDATOR = null WHERE QANS_ID IN (SELECT A.QANS_ID FROM {0} A INNER JOIN {2} Q ON Q.QSNT_ID = A.QSNT_ID INNER JOIN {3} C ON C.CSNT_ID = Q.CSNT_ID WHERE C.MDL_ID = {4} AND C.CSNT_DATEARRETE = {5})",
                                                                        vCalDB.GTTableName(GTDBConsts.GTTable.Answer), (int)AnswerValidationStatus.None, /*_{0/1}*/vCalDB.GTTableName(GTDBConsts.GTTable.QstSent), /*_{2}*/vCalDB.GTTableName(GTDBConsts.GTTable.CampagneSent), vCommandParams.Model.Id, /*_{3/4/5}*/vCpDateArrete)))
                {
                    vCmd.AddParameter(vCpDateArrete, vCommandParams.DateArrete.Date);
                    vCmd.ExecuteNonQuery();
                }

                // Sur Online - suppression validations
                MigrationRequest.MigrationDeleteValidation(vList.Aggregate(new List<long>(), (acc, answer) => { if(answer.AId==0) { return acc; } acc.Add(answer.AId); return acc; }).ToArray(), null);

                return "OK";
            }
            finally
            {
                DisconnectBoth(vCalDB, vCliDB);
            }
        }
    }
}
