/*
 * Decides whether every distinct entity a questionnaire was sent to has an accepted answer for the
 * statement date. It also reduces incoming answers to the selected diffusion axes. Accept builds
 * the set of expected entities, matches it against the answers from FilteredAnswers and succeeds
 * only when none is left unanswered. ReduceIncoming runs before execution and collapses answers
 * that become equal once unselected axes are blanked.
 */
using System.Collections.Generic;

namespace Soldebex.GT
{
	public class OnAllAnswerTrigger : Trigger
	{
		public OnAllAnswerTrigger()
		: base() {
		}

		public OnAllAnswerTrigger(long id, string name, string desc, long mdlId, byte[] config, bool activated = false)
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
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "filtered entites list count : {0} for {1}", qstDatavalueRows.Count, entity.GetEntityString());
			// Expected entities are deduplicated by entity string with a linear scan rather than
			// by the set's own equality, so rows A, A, B give a set of two.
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
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "qstSet.Count {0}", qstSet.Count);
			var answerList = filter.GetAnswerDatas(arreteDate, FilteredAnswers.FilterStatus.Accepted, true, true, false, false);
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "answerList.Count {0}", answerList.Count);
			// Fewer accepted answers than distinct entities cannot cover them all, so the matching
			// loop is skipped.
			if (answerList.Count < qstSet.Count)
			{
				return false;
			}

			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Selected axis : {0}", string.Join(", ", config.SelectedDiffusionAxis));
			foreach (var row in answerList)
            {
				GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "ans qstId: {0} EntityString: {1}", row.QId, row.KVValues.GetEntityString());
				row.KVValues.SortByColumnNames();
				foreach (var comp in qstSet)
                {
					if (comp.GetEntityString().Equals(row.KVValues.GetEntityString()))
                    {
						// The break right after Remove is required, since continuing to enumerate
						// a HashSet after changing it throws InvalidOperationException.
						qstSet.Remove(comp);
						break;
                    }
                }
            }
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Not Answered QST: {0}", qstSet.Count);
			// Example: for expected entities {A, B}, answers A and A remove only A and leave B, so
			// the trigger is not accepted.
			if (qstSet.Count > 0)
            {
				return false;
            } 

			return true;
		}

		public override TriggerType Type() { return TriggerType.ON_ALL_ANSWER; }

		/// <summary>
		/// With no selected axis, the input dictionary itself is returned. Otherwise, each value
		/// outside the selected axes is set to "" in the objects held by AnswerList, and an answer
		/// equal by AxesValues.Equals to one already kept is dropped. When FilteringValuesTable is
		/// set, a kept entity is replaced by the first row FilterValuesTable returns, or dropped if
		/// none comes back.
		/// </summary>
		public Dictionary<long, AxesValues> ReduceIncoming(Dictionary<long, AxesValues> AnswerList)
		{
			TriggerConfig config = GetConfig();
			Dictionary<long, AxesValues> reduced = new Dictionary<long, AxesValues>();
			if (config.SelectedDiffusionAxis.Count == 0)
				return AnswerList;

			foreach (var answer in AnswerList)
			{
				foreach (var axis in config.SelectedDiffusionAxis)
				{
					foreach (AxisValue axisValue in answer.Value)
					{
						if (!config.SelectedDiffusionAxis.Contains(axisValue.ColName))
						{
							axisValue.Value = "";
						}
					}
				}

				bool found = false;
				// Example: with Country selected, answers 10 (FR, X) and 11 (FR, Y) both become
				// (FR, ""), and whichever is reached second is skipped if Equals holds.
				foreach (var comp in reduced)
				{
					if (comp.Value.Equals(answer.Value))
					{
						found = true;
					}
				}
				if (found == false)
				{
					if (!string.IsNullOrEmpty(config.FilteringValuesTable))
					{
						List<AxesValues> toFilter = new List<AxesValues>();
						toFilter.Add(answer.Value);
						List<AxesValues> filtered = FilterValuesTable(config.FilteringValuesTable, toFilter);
						if (filtered.Count > 0)
						{
							reduced.Add(answer.Key, filtered[0]);
						}
					}
					else
					{
						reduced.Add(answer.Key, answer.Value);
					}
				}
			}

			return reduced;
		}
	}
}
