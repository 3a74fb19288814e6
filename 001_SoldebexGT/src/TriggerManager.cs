/*
 * Runs the triggers that follow an answer, a validation or an invalidation, each on a thread-pool
 * work item. Every entry point first checks the environment's licence and does nothing when its
 * nAuto count is below 1. It then loads the matching triggers from the database, queues them and
 * returns before they run. Each work item disposes its trigger when done and logs any exception
 * from Execute instead of letting it escape. SmallCampaign keys group answers by sent campaign for
 * the all-answer path.
 */
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Soldebex.GT
{
	public class TriggerManager
	{
		/// <summary>
		/// Equality and hash use CSntId alone, so two instances with the same CSntId but different
		/// MdlId or DateArrete count as one dictionary key.
		/// </summary>
		public class SmallCampaign
		{
			public long CSntId;
			public long MdlId;
			public DateTime DateArrete = DateTime.MinValue;

			public override bool Equals(object obj)
			{
				// If parameter cannot be cast to SmallCampaign return false.
				if (!(obj is SmallCampaign p) || obj == null)
				{
					return false;
				}

				// Return true if the fields match:
				return CSntId == p.CSntId;
			}

			public override int GetHashCode()
			{
				return CSntId.GetHashCode();
			}
		}

		public static void ExecuteSingleAnswerTriggers(DB ADB, long MId, long qstId, AxesValues entity, DateTime SourceStatementDate)
		{
			if (LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nAuto < 1)
				return;
	
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------START ON ANSWER TRIGGER-------------");
			// Only ON_ANSWER triggers of model MId are loaded, while the validation and
			// invalidation paths below load without a model id.
			var triggerList = Trigger.TriggersByType(ADB, TriggerType.ON_ANSWER, MId);
			foreach (var trigger in triggerList)
			{
				// The lambda captures the foreach variable, which C# makes fresh on each
				// iteration, so each work item runs and disposes its own trigger. The END log
				// below can be written before any trigger has run.
				ThreadPool.QueueUserWorkItem(
					unused =>
					{
						try
						{
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------START TRIGGER {0}-------------", trigger.Name);
							trigger.Execute(qstId, entity, SourceStatementDate);
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------END TRIGGER {0}-------------", trigger.Name);
						}
						catch (Exception ex)
						{
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, ex.ToString());
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, ActionHelper.GetAllFootprints(ex));
						}
						finally
						{
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Disposing of the trigger");
							trigger.Dispose();
						}
					}
				, null);
			}
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------END ON ANSWER TRIGGER-------------");
		}

		public static void ExecuteAllAnswerTrigger(DB ADB, Dictionary<SmallCampaign, Dictionary<long, AxesValues>> AnswerByModelList)
		{
			if (LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nAuto < 1)
				return;

			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------START ON ALL ANSWER TRIGGER-------------");
			foreach (var Answers in AnswerByModelList)
			{
				// Triggers are loaded per campaign by its model id, and Cast throws
				// InvalidCastException if any loaded trigger is not an OnAllAnswerTrigger.
				var triggerList = Trigger.TriggersByType(ADB, TriggerType.ON_ALL_ANSWER, Answers.Key.MdlId).Cast<OnAllAnswerTrigger>().ToList();
				foreach (var trigger in triggerList)
				{
					GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------REDUCING TRIGGER {0} : {1}-------------", trigger.Name, Answers.Value.Count());
					// Reduction runs on the calling thread before queuing, so the work item sees
					// only the reduced answers.
					var reducedAnswers = trigger.ReduceIncoming(Answers.Value);
					GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "reduced answer count : {0}", reducedAnswers.Count);
  
					// One work item per trigger runs its reduced answers in turn, on the trigger's one
					// repository connection, and disposes the trigger once they are all done.
					ThreadPool.QueueUserWorkItem(
						unused =>
						{
							try
							{
								foreach (var Answer in reducedAnswers)
								{
									GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------START TRIGGER {0} : {1}-------------", trigger.Name, Answer.Key);
									// The inner try/catch keeps one failing answer from stopping
									// the rest, and the outer finally disposes the trigger only
									// after the whole loop.
									try
									{
										GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "source entity: {0}", Answer.Value.GetEntityString());
										// The dictionary key is passed as the questionnaire id,
										// and the campaign's DateArrete is the statement date for
										// every answer.
										trigger.Execute(Answer.Key, Answer.Value, Answers.Key.DateArrete);
									}
									catch (Exception ex)
									{
										GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, ex.ToString());
										GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, ActionHelper.GetAllFootprints(ex));
									}
									GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------END TRIGGER {0} : {1}-------------", trigger.Name, Answer.Key);
								}
							}
							finally
							{
								GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Disposing of the trigger");
								trigger.Dispose();
							}
						}
					, null);
				}
			}

			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------END ON ALL ANSWER TRIGGER-------------");
		}

		public static void ExecuteValidationTriggers(DB ADB, long qstId, AxesValues entity, DateTime AnswerStatementDate)
		{
			if (LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nAuto < 1)
				return;

			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------START VALIDATION TRIGGER -------------");
			// ON_VALIDATION and ON_ALL_VALIDATION triggers are queued together, and each receives
			// the same questionnaire id, entity and statement date.
			var triggerList = Trigger.TriggersByType(ADB, TriggerType.ON_VALIDATION);
			triggerList.AddRange(Trigger.TriggersByType(ADB, TriggerType.ON_ALL_VALIDATION));
			foreach (var trigger in triggerList)
			{
				ThreadPool.QueueUserWorkItem(
					unused =>
					{
						GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------START TRIGGER {0}-------------", trigger.Name);
						try
						{
							trigger.Execute(qstId, entity, AnswerStatementDate);
						}
						catch (Exception ex)
						{
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, ex.ToString());
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, ActionHelper.GetAllFootprints(ex));
						}
						finally
						{
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Disposing of the trigger");
							trigger.Dispose();
						}
						// Logged after the finally block, so it appears even when Execute threw,
						// but only once the trigger is already disposed.
						GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------END TRIGGER {0}-------------", trigger.Name);
					}
				, null);
			}
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------END VALISATION TRIGGER -------------");
		}

		public static void ExecuteInvalidationTriggers(DB ADB, long qstId, AxesValues entity, DateTime AnswerStatementDate)
		{
			if (LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nAuto < 1)
				return;

			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------START INVALIDATION TRIGGER -------------");
			// Follows the validation path, with ON_INVALIDATION and ON_ALL_INVALIDATION triggers
			// queued together.
			var triggerList = Trigger.TriggersByType(ADB, TriggerType.ON_INVALIDATION);
			triggerList.AddRange(Trigger.TriggersByType(ADB, TriggerType.ON_ALL_INVALIDATION));
			foreach (var trigger in triggerList)
			{
				ThreadPool.QueueUserWorkItem(
					unused =>
					{
						GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------START TRIGGER {0}-------------", trigger.Name);
						try
						{
							trigger.Execute(qstId, entity, AnswerStatementDate);
						}
						catch (Exception ex)
						{
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, ex.ToString());
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, ActionHelper.GetAllFootprints(ex));
						}
						finally
						{
							GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Disposing of the trigger");
							trigger.Dispose();
						}
						GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------END TRIGGER {0}-------------", trigger.Name);
					}
				, null);
			}
			GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "------------END VALISATION TRIGGER -------------");
		}
	}
}
