/*
 * Maps each trigger type to its class and creates instances through reflection. An instance is
 * either empty or built with the stored id, name, description, model id, configuration and
 * activation flag.
 */
using System;
using System.Collections.Generic;

namespace Soldebex.GT
{
	public class TriggerFactory
	{
		static readonly Dictionary<TriggerType, Type> m_TriggerClasses = new Dictionary<TriggerType, Type>()
		{
			{ TriggerType.ON_ANSWER, typeof(OnAnswerTrigger) },
			{ TriggerType.ON_VALIDATION, typeof(OnValidationTrigger) },
			{ TriggerType.ON_ALL_ANSWER, typeof(OnAllAnswerTrigger) },
			{ TriggerType.ON_ALL_VALIDATION, typeof(OnAllValidationTrigger) },
			{ TriggerType.ON_INVALIDATION, typeof(OnInvalidationTrigger) },
			{ TriggerType.ON_ALL_INVALIDATION, typeof(OnAllInvalidationTrigger) }
		};

		public static Trigger FromType(TriggerType AType)
		{
			try
			{
				// A type missing from the map throws EGtException, which is not a
				// TargetInvocationException, so it passes the catch unchanged.
				if (!m_TriggerClasses.TryGetValue(AType, out Type type))
					throw new EGtException("Unknow Trigger Type");

				return (Trigger)Activator.CreateInstance(type);
			}
			catch (System.Reflection.TargetInvocationException e)
			{
				// Activator wraps exceptions thrown by the constructor in
				// TargetInvocationException, and rethrowing the inner one lets callers catch the
				// trigger's own exception type.
				throw e.InnerException;
			}
		}

		public static Trigger CreateTrigger(TriggerType AType, long id, string name, string desc, long mdlId, byte[] config, bool activated = false)
		{
			try
			{
				if (!m_TriggerClasses.TryGetValue(AType, out Type type))
					throw new EGtException("Unknow Trigger Type");

				return (Trigger)Activator.CreateInstance(type, id, name, desc, mdlId, config, activated);
			}
			catch (System.Reflection.TargetInvocationException e)
			{
				throw e.InnerException;
			}
		}
	}

}
