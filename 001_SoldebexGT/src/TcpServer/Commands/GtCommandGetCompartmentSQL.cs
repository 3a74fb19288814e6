/*
 * Reads a model's stored blob, loads it as a questionnaire and finds one compartment by the three
 * codes in the XML request. It then returns the SQL statements that DBUtils.CreateFlatTable builds
 * for that compartment with the DbRes connection. The statements are joined with newlines, encoded
 * as UTF-8, converted to Base64 and placed in the CDATA of an SQL element in the OK response. Both
 * connections are opened together before the try, so the finally block can release them whatever
 * is thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Soldebex.GT.Database;
using Soldebex.GT.QstX;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandGetCompartmentSQL : GtCommand
    {
        public override string Execute(string AParams)
        {
            XElement xml = StringToXml(RemoveSession(AParams));
            long MdlId = XmlUtils.ReadXmlEltInt64(xml, "MId");
            string CMP_code_metier = XmlUtils.ReadXmlEltStr(xml, "MO");
            string PAR_modalite = XmlUtils.ReadXmlEltStr(xml, "PB");
            string TRA_code_metier = XmlUtils.ReadXmlEltStr(xml, "TR");
            DB DbCal;
            DB DbRes;
            // The blob is read through DbCal, while DbRes is only passed to the SQL generation
            // further down.
            GetBothConnection(out DbCal, out DbRes);
            try
            {
                byte[] blob;
                using (DBCommand cmd = DbCal.CreateCommand(string.Format("SELECT MDL_BLOB FROM {0} WHERE MDL_ID = {1}", DbCal.GTTableName(GTDBConsts.GTTable.Modele), MdlId)))
                {
                    object obj = cmd.ExecuteScalar();
                    // A missing row and a NULL MDL_BLOB are both reported as a missing model, so
                    // the cast to byte[] below only ever sees a non-null value.
                    if (obj == null || Convert.IsDBNull(obj))
                        throw new EGtCalDataNotFound("Cannot find model {0}", MdlId);
                    blob = (byte[])obj;
                }
                string err;
                Questionnaire qst = new Questionnaire();
                if (!qst.LoadFromBytes(blob, AnswerMode.None, out err))
                    throw new EGtCalDataQstLoad(err);
                Compartment cmp = qst.Tree.GetCompartment(CMP_code_metier, PAR_modalite, TRA_code_metier);
                // A null compartment becomes a not-found error naming all three codes, so
                // CreateFlatTable is never called without a compartment.
                if (cmp == null) throw new EGtCalDataNotFound("Cannot find compartment {0}-{1}-{2}", CMP_code_metier, PAR_modalite, TRA_code_metier);
                List <string> SQLList = DBUtils.CreateFlatTable(cmp, DbRes);
                StringBuilder sb = new StringBuilder();
                foreach (string sql in SQLList)
                {
                    sb.Append(sql);
                    sb.Append(Environment.NewLine);
                }
                MemoryStream ms;
                using (XmlWriter xw = XmlUtils.GetNewWriter(out ms, false))
                {
                    xw.WriteStartElement("SQL");
                    // Base64 keeps line breaks and any special characters in the SQL from
                    // disturbing the XML; an empty statement list gives an empty CDATA section.
                    xw.WriteCData(Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString())));
                    xw.WriteFullEndElement();
                    xw.Close();
                    // Closing the writer first flushes its buffered output into ms, so
                    // StreamToString sees the complete SQL element.
                    return BuildResponse("OK", StringUtils.StreamToString(ms));
                }
            }
            finally
            {
                DisconnectBoth(DbCal, DbRes);
            }
        }
    }
}
