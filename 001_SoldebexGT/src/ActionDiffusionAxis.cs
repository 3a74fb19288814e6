/*
 * Writes one action id and its chosen diffusion axis names into the caller's open XML element.
 */
using System ;
using System.Xml ;

namespace Soldebex.GT
{
	/// <summary>
	/// Summary description for ActionDiffusionAxis.
	/// </summary>
	public class ActionDiffusionAxis
	{
		public long ActionId;
        public System.Collections.Generic.List<string> SelectedDiffusionAxis = new System.Collections.Generic.List<string>();

		public void ToXml(XmlWriter AWriter)
		{
			AWriter.WriteElementString("AId", ActionId.ToString());
			// Each name becomes one Item child; an empty list still yields an empty DiffusionAxis
			// element.
			AWriter.WriteStartElement("DiffusionAxis");
			foreach (String s in SelectedDiffusionAxis)
			{
				AWriter.WriteElementString("Item", s);
			}
			AWriter.WriteEndElement();
		}
	}
}
