/*
 * Lists the answers of a publication for the current user. It reads the full answer data from the
 * two databases and sorts it. It then searches the entities for the first one whose sent or
 * effective address contains the user's email, and builds the XML response from the answers and
 * that result.
 */
using System;
using System.Collections.Generic;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;
using System.DirectoryServices.Protocols;
using Soldebex.GT.TcpServer;

namespace Soldebex.GT.TcpServer.Commands {
  class GtCommandListMyAnswers : GtCommandListAnswers
  {
    public override string Execute(string AParams)
    {
      DB calDb;
      DB cliDb;
      // Both connections are opened together, and both transactions are committed once the data
      // has been read. DisconnectBoth runs on every exit.
      GetBothConnection(out calDb, out cliDb);
      try
      {
        calDb.BeginTransaction();
        cliDb.BeginTransaction();

        var Params = ParseParams(calDb, AParams);
        if (Params == null)
          throw new EGtInvalidParams();

        // check existing campaign
        Campaign.CheckCampaignExists(calDb, Params.Model.Id, Params.DateArrete, false);

        List<FilteredAnswers.AnswerData> answerList = GetFullData(calDb, cliDb, Params);

        calDb.CommitTransaction();
        cliDb.CommitTransaction();

        // Orders answers by their KV values, compared as strings position by position, then by
        // QDateSent and then DateSent, each newest first. For example, two answers with equal
        // values put the one with the later QDateSent first.
        answerList.Sort((a1, a2) =>
        {
          for (int i = 0; i < a1.KVValues.Count; i++)
          {
            var valOrd = string.Compare(a1.KVValues[i].ValueToString(), a2.KVValues[i].ValueToString());
            if (valOrd != 0)
              return valOrd;
          }
          var compDate = -DateTime.Compare(a1.QDateSent, a2.QDateSent);
          if (compDate != 0)
            return compDate;
          return -DateTime.Compare(a1.DateSent, a2.DateSent);
        });

        List<EntiteInfo> list = GetEntities(calDb, cliDb, answerList, false);
        List<EntiteInfo> list2 = new List<EntiteInfo>();

        // Entities are scanned in order, and the first one with a matching address goes into
        // list2; the outer break stops the scan there.
        for (int i = 0; i < list.Count; i++)
        {
          bool dataForMeFound = false;
          foreach (var e in list[i].List)
          {
            if (e.SentAddress != null && e.SentAddress.Contains(this.Session.User.EMail)
             || e.EffectiveAddress != null && e.EffectiveAddress.Contains(this.Session.User.EMail))
            {
              dataForMeFound = true;
              list2.Add(list[i]);
              break;
            }
          }
          if (dataForMeFound)
            break;
        }
        GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Publication {0} {1} : {2} entities {3} filtered",
          Params.Model.Name, Params.DateArrete, list.Count, list2.Count);

        var dataStr = ToXml(Params, answerList, list2);

        GTEnvironment.Instance.AddToLog(LogLevel.Debug, dataStr);

        // The count sent back is the number of answers, not the number of kept entities.
        return BuildResponse(GtCommandConsts.S_OK, answerList.Count.ToString(), Params.Model.Name, dataStr);
      }
      finally
      {
        DisconnectBoth(calDb, cliDb);
      }
    }
  }
}
