using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;
using System;
using System.Security.Cryptography;

namespace Soldebex.GT
{
    /// <summary>
    /// Licence limits: a per-role user count and a count of questionnaire and spreadsheet models.
    /// </summary>
    public sealed class Licence
    {

        /// <summary>
        /// Nom du produit Soldebex.GT++
        /// </summary>
        public string Name { get; internal set; }
        /// <summary>
        /// Fingerprint sous forme de chaine CodedVersion
        /// </summary>
        public string FP { get; internal set; }
        /// <summary>
        /// Levels de log : Bit 0-7   = Licence - Bit 8-15  = Serveur - Bit 16-23 = Cal
        /// </summary>
        public int Logid { get; internal set; }
        /// <summary>
        /// n d'instance autorisées
        /// </summary>
        public int nInst { get; internal set; }
        /// <summary>
        /// Index aléatoire pour bien repérer DB/User <-> Licence 
        /// </summary>
        public int idxInst { get; internal set; }
        /// <summary>
        /// Description cliente
        /// </summary>
        public InstLim[] InstLimits { get; internal set; }
        /// <summary>
        /// Publication informations
        /// </summary>
        public string PubCom { get; internal set; }
        /// <summary>
        /// n d'admins autorisés
        /// </summary>
        public int nAdmin { get; internal set; }
        /// <summary>
        /// n de developpeurs autorisés
        /// </summary>
        public int nDev { get; internal set; }
        /// <summary>
        /// n d'automates autorisés
        /// </summary>
        public int nAuto { get; internal set; }
        /// <summary>
        /// n de gestionnaires autorisés
        /// </summary>
        public int nGest { get; internal set; }
        /// <summary>
        /// n de valideurs autorisés
        /// </summary>
        public int nVal { get; internal set; }
        /// <summary>
        /// n de repondeurs autorisés
        /// </summary>
        public int nRep { get; internal set; }
        /// <summary>
        /// n de questionnaires autorisés
        /// </summary>
        public int nQst { get; internal set; }
        /// <summary>
        /// n definitions XLS autorisées
        /// </summary>
        public int nXls { get; internal set; }
        public DateTime InstDate { get; internal set; }
        public DateTime DateEnd { get; internal set; }
        public int Daysleft { get; internal set; }

        /// <summary>
        /// -1 marks an instance index that has not been assigned.
        /// </summary>
        internal Licence()
        {
            idxInst = -1;
        }

        public struct InstLim
        {
            public int nAdmin;
            public int nDev;
            public int nAuto;
            public int nGest;
            public int nVal;
            public int nRep;
            public int nQst;
            public int nXls;

        }
        /// <summary>
        /// Always reports failure with an empty message.
        /// </summary>
        public bool CheckCounts(DB ADB, out string ErrMsg)
        {
            ErrMsg = "";
            return false;
        }
        private static int CountModels(DB ADB, int AType)
        {
            using (DBCommand Sql = ADB.CreateCommand($"SELECT COUNT(*) FROM {ADB.GTTableName(GTDBConsts.GTTable.Modele)} WHERE MDL_TYPE = {AType}"))
                return Convert.ToInt32(Sql.ExecuteScalar());      
        }
        /// <summary>
        /// Used before a model is added, so reaching the limit is already refused. With nQst = 3
        /// and 3 models present, the add throws.
        /// </summary>
        public void CheckCountsForAddModelelQst(DB ADB)
        {

            if (CountModels(ADB, Modele.MODELE_QST) >= nQst)
                throw new EGtCommandInsufficientModeleLic();
        }
        public void CheckCountsForAddModelelXls(DB ADB)
        {

            if (CountModels(ADB, Modele.MODELE_XL) >= nXls)
                throw new EGtCommandInsufficientModeleLic();
        }
        /// <summary>
        /// Checks after the fact, so only exceeding the limit fails. A negative limit turns the
        /// check off. An action that is not found, or one that launches a sequence, skips it.
        /// </summary>
        public void CheckStrictLimitModelelQstXlsforAct(DB ADB, long aActId)
        {

            int action_typed = -1;
            // aActId is a long and is formatted straight into the SQL text.
            using (DBCommand Sql = ADB.CreateCommand($"SELECT ACT_TYPE FROM {ADB.GTTableName(GTDBConsts.GTTable.Action)} WHERE ACT_ID = {aActId}"))
            {
                var scal = Sql.ExecuteScalar();
                if (!Convert.IsDBNull(scal))
                    action_typed = Convert.ToInt32(scal);
            }
            // CHECK QST
            if (action_typed!= -1 && action_typed != Actions.GTAction.ACT_COMBINED)
            {
                if(nQst >= 0 && CountModels(ADB, Modele.MODELE_QST) > nQst) 
                    throw new EGtCommandInsufficientModeleLic();
                if(nXls >= 0 && CountModels(ADB, Modele.MODELE_XL) > nXls) 
                    throw new EGtCommandInsufficientModeleLic();
            }

        }
        /// <summary>
        /// Counts all four roles before comparing so the log line always shows every role. Inactive
        /// users are logged but not limited, and automates and responders are not checked here.
        /// </summary>
        public void CheckUsersVsLicence(DB ADB)
        {

            int Total = User.GetUserCounts(ADB, out int Admins, out int Devs, out int Gests, out int Vals, out int Inactive);
            GTEnvironment.Instance.AddToLog(LogLevel.Info, $"Admins: {Admins}/{nAdmin},  Devs: {Devs}/{nDev},  Gests: {Gests}/{nGest},  Vals: {Vals}/{nVal},  Inactive: {Inactive}  =>  Total: {Total}");
            if (Admins > nAdmin ||
                Devs > nDev ||
                Gests > nGest ||
                Vals > nVal
                )
                throw new EGtCommandInsufficientUsersLic();
        }
    }


}
