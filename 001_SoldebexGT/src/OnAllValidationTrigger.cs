/*
 * Accepts only when every distinct entity the questionnaire was sent to has at least one validated
 * answer among the accepted answers for the statement date. Expected entities are deduplicated by
 * entity string, then removed one by one as validated answers match them.
 */
using System.Collections.Generic;

namespace Soldebex.GT
{
	public class OnAllValidationTrigger : Trigger
	{
		public OnAllValidationTrigger()
		: base() {
		}

		public OnAllValidationTrigger(long id, string name, string desc, long mdlId, byte[] config, bool activated = false)
		: base(id, name, desc, mdlId, config, activated) {
		}

		protected override bool Accept(TriggerConfig config, long qstId, AxesValues entity)
		{
			if (!base.Accept(config, qstId, entity))
				return false;

			entity.SortByColumnNames();
			var arreteDate = GetStatementDateFromQstId(qstId);
			Modele model = new Modele();
			model.FromDB(m_dbCal, m_MdlId, false, false, false);
			var filter = new FilteredAnswers(GetFakeSession(config), m_dbCal, m_dbCli, model);
			var qstDatavalueRows = GetFilteredAxesValuesFromQstSent(config, qstId, entity);
			HashSet<AxesValues> qstSet = new HashSet<AxesValues>();
			foreach (var row in qstDatavalueRows)
			{
				var entityStrQst = row.GetEntityString();
				GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "qst EntityString: {0}", entityStrQst);
				bool found = false;
				foreach (var comp in qstSet)
				{
					if (comp.GetEntityString().Equals(entityStrQst))
					{
						found = true;
						break;
					}
				}
				if (found == false)
				{
					qstSet.Add(row);
				}
			}
			
			var answerList = filter.GetAnswerDatas(arreteDate, FilteredAnswers.FilterStatus.Accepted, true, true, false, false);
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "answerList.Count {0}", answerList.Count);
			// This count includes answers of every validation status, so passing it does not mean
			// enough validated answers exist.
			if (answerList.Count < qstSet.Count)
			{
				return false;
			}

			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Selected axis : {0}", string.Join(", ", config.SelectedDiffusionAxis));
			foreach (var row in answerList)
			{
				GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "ans qstId: {0} EntityString: {1}", row.QId, row.KVValues.GetEntityString());
				// Answers with other statuses are skipped, so an invalidated answer beside a
				// validated one for the same entity still leaves that entity covered.
				if (row.ValidationStatus == AnswerValidationStatus.Validated)
				{
					row.KVValues.SortByColumnNames();
					foreach (var comp in qstSet)
					{
						if (comp.GetEntityString().Equals(row.KVValues.GetEntityString()))
						{
							qstSet.Remove(comp);
							break;
						}
					}
				}
			}
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Not Answered/validated QST : {0}", qstSet.Count);
			// Example: for expected entities {A, B}, with A validated and B only invalidated, B
			// remains and the result is false.
			if (qstSet.Count > 0)
			{
				return false;
			}

			return true;
		}

		public override TriggerType Type() { return TriggerType.ON_ALL_VALIDATION; }
	}
}
