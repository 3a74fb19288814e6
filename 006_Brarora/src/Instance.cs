/*
 * Holds a named instance with its GTEnvConfig and a Licindx that is -1 until a caller sets it.
 */
using Soldebex.GT;

namespace Brarora {
	public class Instance {
		private string m_Name;
		private GTEnvConfig m_Config;
		private int m_Licindx;

		public Instance() {m_Licindx = -1;}

		public Instance(string aName, GTEnvConfig aConf) {
			m_Config = aConf;
			m_Name = aName;
			m_Licindx = -1;
		}

		public GTEnvConfig Config {
			get { return m_Config; }
			set { m_Config = value; }
		}
	
		public string Name {
			get { return m_Name; }
		}

		public int Licindx {
			get { return m_Licindx; }
			set { m_Licindx = value; }
		}
	}
}
