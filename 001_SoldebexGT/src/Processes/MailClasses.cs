using System;
using System.Xml;
using System.Xml.Linq;

// Mail classes which describe GT classes : Vim, Notes, SMTP ...

namespace Soldebex.GT.Processes
{
//---------------------------------- VIM --------------------------------------------------- 

/// <summary>Represents a Vim sender and retriever</summary>
public class GTMailVIM : GTMail, IMailSender, IMailRetriever
{
  public String VimDir;

  public GTMailVIM()
  {
    VimDir = GTMailConsts.GetNotesPath();
  }

  public override string ClassName() { return "VIM"; }


  /// <summary>Login (user name) used for the connection to Notes server !</summary>
  public String Login
  {
    get { return m_Login; }
    set { m_Login = value; } 
  }
  
  public override bool Equals(GTMail AMail)
  { 
    if(!base.Equals(AMail))
      return false;
    
    // The cast holds because base.Equals has already returned false when the runtime types differ.
    GTMailVIM MailSrv = (GTMailVIM) AMail;
    
    return VimDir == MailSrv.VimDir;
  }

  /// <summary>Copies the settings of another mail account into this one</summary>
  public override void Assign(GTMail AMail)
  {
    base.Assign(AMail);
    // base.Assign throws on a type mismatch, so this cast cannot fail.
    GTMailVIM MailSrv = (GTMailVIM) AMail;
    VimDir = MailSrv.VimDir;
  }
  
  /// <summary>Reads this mail account from Xml</summary>
  public override void FromXml(XElement ARoot)
  { 
    base.FromXml(ARoot);
    // A missing VimDir element throws. An empty one falls back to the same default path as the
    // constructor.
    VimDir = ARoot.Element("VimDir").Value;
    if(String.IsNullOrEmpty(VimDir))
      VimDir = GTMailConsts.GetNotesPath();
  }
  
  /// <summary>Writes this mail account to an Xml writer</summary>
  public override void ToXml(XmlWriter AWriter)
  { 
    base.ToXml(AWriter);
    XmlUtils.WriteStringToXml(AWriter, "VimDir" , VimDir);
  }
} // class GTMailVIM

//---------------------------------- Notes --------------------------------------------------- 

public class GTMailNotes : GTMail, IMailSender, IMailRetriever
{
  public String NotesDir;

  public GTMailNotes() 
  {
    NotesDir = GTMailConsts.GetNotesPath();
  }

  public override string ClassName() { return "NOTES"; } 
  
  /// <summary>Login (user name) used for the connection to Notes email</summary>
  public String NotesIni             
  {
    // Stored in m_Login, so it is written and read as the Login element.
    get { return m_Login; }
    set { m_Login = value; } 
  }

  public override bool Equals(GTMail AMail)
  { 
    if(!base.Equals(AMail))
      return false;
    
    GTMailNotes MailSrv = (GTMailNotes) AMail;
    
    return NotesDir == MailSrv.NotesDir;
  }

  /// <summary>Copies the settings of another mail account into this one</summary>
  public override void Assign(GTMail AMail)
  {
    base.Assign(AMail);
    GTMailNotes MailSrv = (GTMailNotes) AMail;
    NotesDir = MailSrv.NotesDir;
  }

  /// <summary>Reads this mail account from Xml</summary>
  public override void FromXml(XElement ARoot)
  { 
    base.FromXml(ARoot);
    // Same rule as VimDir: the element is required, and an empty value restores the default path.
    NotesDir = ARoot.Element("NotesDir").Value;
    if(String.IsNullOrEmpty(NotesDir))
      NotesDir = GTMailConsts.GetNotesPath();
  }
  
  /// <summary>Writes this mail account to an Xml writer</summary>
  public override void ToXml(XmlWriter AWriter)
  { 
    base.ToXml(AWriter);
    XmlUtils.WriteStringToXml(AWriter, "NotesDir" , NotesDir);
  }
  
} // class GTMailNotes

//---------------------------------- EMAPI (Outlook) --------------------------------------------------- 

/// <summary>Represents a sender and retriever via Outlook API</summary>
public class GTMailEMAPI : GTMail, IMailSender, IMailRetriever
{
  public GTMailEMAPI()
  {
    // Profile shares m_Login, so this default is serialized as Login. There are no extra fields,
    // so the base Equals, Assign and Xml methods cover this class.
    m_Login = "Outlook";
  }

  public override string ClassName() { return "Outlook"; }  
  
  /// <summary>Login (user name) used for the connection to Notes server or Outlook API</summary>
  public String Profile             
  {
    get { return m_Login; }
    set { m_Login = value; } 
  }
} // class GTMailEMAPI

} // namespace
