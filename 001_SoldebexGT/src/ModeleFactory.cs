/*
 * Maps model type codes to Modele classes and creates a fresh instance of the matching class on
 * request, filling the map once on first use.
 */
using System;
using System.Collections.Generic;

namespace Soldebex.GT
{
	class ModeleFactory
	{
		static readonly Dictionary<int, Type> m_ModelClasses = new Dictionary<int, Type>();
		static bool m_Initialized = false;

		static void Initialize()
		{
			if (m_Initialized)
				return;
			m_ModelClasses.Add(Modele.MODELE_UKN,                  typeof (Modele));
			m_ModelClasses.Add(Modele.MODELE_QST,                  typeof (ModeleQST));
			m_ModelClasses.Add(Modele.MODELE_XL,                   typeof (ModeleXLS));
			m_Initialized = true;
		}


		public static Modele GetNewModele(int AModelType)
		{
			Initialize();
			Type classType;
			// An unregistered type code gives null rather than an exception.
			if (m_ModelClasses.TryGetValue(AModelType, out classType))
				return (Modele)Activator.CreateInstance(classType);
			return null;
		}
	}
}
