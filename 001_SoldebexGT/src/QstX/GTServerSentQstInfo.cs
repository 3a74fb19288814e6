/*
 * Holds identifiers, addresses and names read from one XML element and exposes them through
 * read-only properties. FromQstX is the only method that fills the fields, and it calls Clear
 * first. CId and QId come from hexadecimal attributes, the validation flag comes from an integer
 * attribute, and the strings are read through XmlUtils.ReadXmlEltStr.
 */
using System;
using System.Xml.Linq;

namespace Soldebex.GT.QstX {
  public class GTServerSentQstInfo {
    private Int64 m_CId;
    private Int64 m_QId;
    private string m_RepoName;
    private string m_SentAddress;
    private bool m_RequiresValidationAddress;
    private string m_DocumentName;
    private string m_ConsoAddr;
    private string m_URLPublication;

    public GTServerSentQstInfo() {
    }

    /// <summary>
    /// Restores the values a new instance has: zero ids, a false flag and null strings.
    /// </summary>
    internal void Clear() {
      m_CId = 0;
      m_QId = 0;
      m_RepoName = null;
      m_SentAddress = null;
      m_RequiresValidationAddress = false;
      m_DocumentName = null;
      m_ConsoAddr = null;
      m_URLPublication = null;
    }

    /// <summary>
    /// Because Clear runs first, a read that throws partway leaves the fields already reset at
    /// their defaults and keeps none of the values from an earlier call.
    /// </summary>
    internal void FromQstX(XElement AElt) {
      Clear();
      m_CId = XmlUtils.ReadXmlHexAttrInt64(AElt, Consts.IO.XML_CSNTID);
      m_QId = XmlUtils.ReadXmlHexAttrInt64(AElt, Consts.IO.XML_QSNTID);
      // Any non-zero value counts as true, so 1 and 2 both give true; only 0 gives false.
      m_RequiresValidationAddress = XmlUtils.ReadXmlAttrInt32(AElt, Consts.IO.XML_REQUIRESVALIDATIONADDRESS) != 0;
      m_RepoName = XmlUtils.ReadXmlEltStr(AElt, Consts.IO.XML_REPO);
      m_SentAddress = XmlUtils.ReadXmlEltStr(AElt, Consts.IO.XML_SENTADDRESS);
      m_DocumentName = XmlUtils.ReadXmlEltStr(AElt, Consts.IO.XML_DOCUMENTNAME);
      m_ConsoAddr = XmlUtils.ReadXmlEltStr(AElt, Consts.IO.XML_CONSOADDR);
      m_URLPublication = XmlUtils.ReadXmlEltStr(AElt, Consts.IO.XML_URLPUBLICATION);
    }

    public Int64 CId {
      get {
        return m_CId;
      }
    }

    public Int64 QId {
      get {
        return m_QId;
      }
    }

    public string RepoName {
      get {
        return m_RepoName;
      }
    }

    public string SentAddress {
      get {
        return m_SentAddress;
      }
    }

    public bool RequiresValidationAddress {
      get {
        return m_RequiresValidationAddress;
      }
    }

    public string DocumentName {
      get {
        return m_DocumentName;
      }
    }

    public string ConsoAddr {
      get {
        return m_ConsoAddr;
      }
    }

    public string URLPublication {
      get {
        return m_URLPublication;
      }
    }
  }
}
