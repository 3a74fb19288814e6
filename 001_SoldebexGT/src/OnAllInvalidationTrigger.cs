/*
 * Accepts only when every distinct entity the questionnaire was sent to has an invalidated answer
 * for the statement date and none of its matching answers is validated or has status None.
 * Expected entities are gathered and deduplicated by entity string, then checked against the
 * accepted answers from FilteredAnswers.
 */
using System.Collections.Generic;

namespace Soldebex.GT
{
	public class OnAllInvalidationTrigger : Trigger
	{
		public OnAllInvalidationTrigger()
		: base() {
		}

		public OnAllInvalidationTrigger(long id, string name, string desc, long mdlId, byte[] config, bool activated = false)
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
			if (answerList.Count < qstSet.Count)
			{
				return false;
			}

			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Selected axis : {0}", string.Join(", ", config.SelectedDiffusionAxis));

			// Collects the expected entities that have an invalidated answer; the result is true
			// only if this set ends as large as qstSet.
			HashSet<AxesValues> answeredQstSet = new HashSet<AxesValues>();
			foreach (var row in answerList)
			{
				GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "ans qstId: {0} EntityString: {1}", row.QId, row.KVValues.GetEntityString());
				row.KVValues.SortByColumnNames();
				foreach (var comp in qstSet)
				{
					if (comp.GetEntityString().Equals(row.KVValues.GetEntityString()))
					{
						if (row.ValidationStatus == AnswerValidationStatus.Invalidated)
						{
							answeredQstSet.Add(comp);
							break;
						}
                        else if (row.ValidationStatus == AnswerValidationStatus.Validated || row.ValidationStatus == AnswerValidationStatus.None)
                        {
							// One validated answer, or one with status None, for any expected
							// entity rejects at once, even if another answer for the same entity
							// is invalidated.
							return false;
                        }
					}
				}
			}
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Not Answered/invalidated QST : {0}", qstSet.Count - answeredQstSet.Count);
			// Example: for expected entities {A, B}, if A and B both have invalidated answers the
			// result is 2 of 2 and true. If B has no answer but A has two, the count check above
			// passes, yet this gives 1 of 2 and false.
			if (answeredQstSet.Count < qstSet.Count)
			{
				return false;
			}

			return true;
		}

		public override TriggerType Type() { return TriggerType.ON_ALL_INVALIDATION; }
	}
}
