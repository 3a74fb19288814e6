using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.GT.Processes
{

/// <summary>
/// This factory manages creation of mail accounts objects. 
/// Can create a mail account object from a Xml file, in which case derived type of GTMail is determined from xml.
/// Can also create a mail account object from its class name.
/// </summary>
public sealed class GTMailFactory
{
  /// <summary>Collection which contains all mail account types ; key is ClassName </summary>
  private static readonly Dictionary<string, Type> m_MailClasses = new Dictionary<string, Type>();
  
  /// <summary>Initializes m_MailClasses if not already done</summary>
  private static bool m_Initialized = false;            // Class initialized ?
  /// <summary>
  /// Each key must equal the ClassName() of its type, since ToXml writes ClassName() and GetFromXml
  /// looks it up here. Each public entry point calls this before using m_MailClasses.
  /// </summary>
  private static void Init()                            // Registration of known mail classes.
  {
    if(m_Initialized)
      return;
    m_MailClasses.Add("SMTP"   , typeof(GTMailSMTP));   // Register SMTP Sender
    m_MailClasses.Add("POP"    , typeof(GTMailPOP));    // Pop Retriever
    m_MailClasses.Add("IMAP"   , typeof(GTMailIMAP));   // Imap Retriever
    m_MailClasses.Add("VIM"    , typeof(GTMailVIM));    // Vim Sender and Retriever
    m_MailClasses.Add("NOTES"  , typeof(GTMailNotes));  // Lotus Notes Sender and Retriever
    m_MailClasses.Add("Outlook", typeof(GTMailEMAPI));  // Outlook api Sender and Retriever 
    m_Initialized = true; 
  }
  
  /// <summary>
  /// Creates a mail account object from Xml. According to what stands in root element ClassName, returned item is from a class derived from GTMail
  /// </summary>
  public static GTMail GetFromXml(XElement ARoot) // returns null if ARoot == null or ARoot does not exist
  {
    if(ARoot == null)
      return null;
      
    XElement CName = (ARoot).Element("ClassName"); //  "ClassName" is not in GT_Setting.GTMail but in addition
    // A missing or empty ClassName yields null, while an unknown name throws below.
    if(CName == null || string.IsNullOrEmpty(CName.Value))
      return null; 
    
    Init(); // Initialize not already done
    string TheName = CName.Value;
    // "EMAPI" is accepted as another name for GTMailEMAPI. Saving writes "Outlook".
    if (TheName == "EMAPI")
      TheName = "Outlook";
    Type Ty;
    // The lookup is case-sensitive, so "smtp" or "Imap" throws.
    if(!m_MailClasses.TryGetValue(TheName, out Ty))
      throw new EGtException("Invalid mail class {0}", TheName);
      
    GTMail Result = (GTMail) Activator.CreateInstance(Ty);
    Result.FromXml(ARoot);
    return Result;
  } 

  /// <summary>Creates a mail account object from Xml file</summary>
  public static GTMail GetFromXml(String AFileName)
  {
    using(XmlReader Reader = XmlReader.Create(AFileName))
    {
     return GetFromXml(XElement.Load(Reader)); // GTMailFactory.GetFromXml
    }
  }

  /// <summary>Creates a list of objects representing Sender mail accounts</summary>
  public static List<GTMail> GetNewListOfSenders() // Create new list of GTMail(s) used to send emails
  {
    Init(); // Initialize not already done
    List<GTMail> Result = new List<GTMail>();
    // GTMailVIM, GTMailNotes and GTMailEMAPI also implement IMailSender but are not added here.
    Result.Add(new GTMailSMTP());     // For now, only smtp can be used to send emails
    return Result;
  }

  /// <summary>Creates a list of objects representing Retriever mail accounts</summary>
  public static List<GTMail> GetNewListOfRetrievers() 
  {
    Init(); // Initialize not already done
    List<GTMail> Result = new List<GTMail>();
    foreach(System.Collections.Generic.KeyValuePair<string, Type> Pair in m_MailClasses)
    {
      // Every registered type is instantiated on each call, non-retrievers included, so callers
      // always get fresh objects. The order follows dictionary enumeration.
      GTMail M = (GTMail) Activator.CreateInstance(Pair.Value);
      if(M is IMailRetriever)
        Result.Add(M);
    }
    return Result;
  }
  
} // class GTMailFactory

} // namespace
