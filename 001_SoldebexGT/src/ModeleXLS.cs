/*
 * Excel model type: it sets its type code on construction and rejects a loaded row whose stored
 * type is not the Excel code.
 */
using Soldebex.GT.Database;

namespace Soldebex.GT
{
  internal class ModeleXLS : Modele
  {
    public ModeleXLS()
    {
      m_Type = MODELE_XL;
    }

    public override void FromDB(DB ADB, long AMId, bool ALoadBlob, bool ALoadMessages, bool ALoadExcel)
    {
      base.FromDB(ADB, AMId, ALoadBlob, ALoadMessages, ALoadExcel);
      if (m_Type != MODELE_XL)
        throw new EGtCalDataTypeMismatch("Model type mismatch: {0} vs {1}", m_Type, MODELE_XL);
    }
  }
}
