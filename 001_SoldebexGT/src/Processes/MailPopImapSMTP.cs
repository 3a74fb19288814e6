using System;
using System.Web;
using System.Xml;
using System.Xml.Linq;

// Classes Pop, Smtp, IMAP

namespace Soldebex.GT.Processes
{
/// <summary>Represents a Pop, Smtp or Imap account</summary>
abstract public class GTMailPopImapSmtp : GTMail // abstract class for classes : GTMailPOP, GTMailSMTP, GTMailIMAP
{
  // Security modes
  public enum SecurityMode // Used by GTMailPopImapSmtp
    {    
     /// <summary>
     /// Stored as an integer in the SSL attribute (None=0, SSL=1, TLS=2, Auto=3), so reordering
     /// changes the meaning of saved files.
     /// </summary>
     None, SSL, TLS, Auto,
    }

  //-------------------------- Data part --------------------------------------------------- 
  public String  Server;                            // Mail eXchanger server
  public Int32   Port;                              // Remote mail server port
  public SecurityMode
                 SSLMode;                           // 0=no ssl, 1=ssl, 2=TLS, 3=auto
  public abstract int DefaultPort(); // Must be overriden

  public Int32   TimeOut       = 10; // 10 secondes time Out 
  // secondes d'attente pour réception; mettre une valeur trés supérieure à la moyenne
  // pour éviter la sortie par timeout car les certifactesde sécurité SSL
  // ralentissent les connexions !

  public GTMailPopImapSmtp() 
  {
    // Runs before any caller can set SSLMode, so Port starts at the non-SSL default: SMTP 25, POP
    // 110, IMAP 143. Port is not recalculated when SSLMode changes later.
    Port = DefaultPort();
  }
  //-------------------------- Methods part --------------------------------------------------- 

  /// <summary>Affecte cette source avec les données de ASource, il faut que ASource soit de même classe</summary>
  public override void Assign(GTMail AMail)
  {
    base.Assign(AMail);
    // base.Assign has checked that the types match, so the cast holds.
    GTMailPopImapSmtp MailSrv  = (GTMailPopImapSmtp) AMail;
    
    Server = MailSrv.Server;    //string
    Port   = MailSrv.Port;      //integer
    SSLMode  = MailSrv.SSLMode; //integer
    TimeOut = MailSrv.TimeOut;
  }

  /// <summary>Test if this mail account is identical as another one</summary>
  public override bool Equals(GTMail AMail)
  { 
    if(!base.Equals(AMail))
      return false;
    
    GTMailPopImapSmtp MailSrv = (GTMailPopImapSmtp) AMail;
    
    return Server    == MailSrv.Server    && 
          Port      == MailSrv.Port      &&
          SSLMode   == MailSrv.SSLMode   &&
          TimeOut    == MailSrv.TimeOut;
  }

  /// <summary>Reads this mail account from Xml</summary>
  public override void FromXml(XElement ARoot)
  { 
    // Read GTMail common items
    base.FromXml(ARoot);
    
    // Read server element and its attributes  
    XElement ServerElt = ARoot.Element("Server");
    // The Server element and its Port, SSL and TimeOut attributes are required. A missing one
    // throws NullReferenceException rather than EGtException.
    Server = ServerElt.Value;
    // On a failed parse TryParse has already set the field to 0, so the object is left partly read
    // when the exception is thrown.
    if(!Int32.TryParse(ServerElt.Attribute("Port").Value, out Port))
      throw new EGtException("Invalid port");
    Int32 SecVal;
    if(!Int32.TryParse(ServerElt.Attribute("SSL").Value, out SecVal))
      throw new EGtException("Invalid SSL");
    SSLMode = (SecurityMode) SecVal;

    // Adjust SSL mode for smtp
    if(this is GTMailSMTP)
    {
      // An SMTP account saved with SSL=1 or 3 reads back as 2 (TLS) and then no longer Equals the
      // object that was saved. Port is kept, so 465 stays 465.
      if(SSLMode == SecurityMode.SSL || SSLMode == SecurityMode.Auto) // Smtp - SSL is no longer supported by Gmail
        SSLMode = SecurityMode.TLS; // it silently switches to TLS ...
    }
    
    if(!Int32.TryParse(ServerElt.Attribute("TimeOut").Value, out TimeOut))
      throw new EGtException("Invalid timeout");
  }
  
  /// <summary>Writes this mail account to an Xml writer</summary>
  public override void ToXml(XmlWriter AWriter)
  { 
    // Write GTMail common items
    base.ToXml(AWriter);
    
    // Write Server attributes and content
    AWriter.WriteStartElement("Server");
    // Attributes must be written before the text content of Server.
    AWriter.WriteAttributeString("Port"   , Port.ToString());
    AWriter.WriteAttributeString("SSL"    , ((int)SSLMode).ToString());
    AWriter.WriteAttributeString("TimeOut", TimeOut.ToString());
    // A null Server writes no text and reads back as an empty string.
    AWriter.WriteString(Server);
    AWriter.WriteFullEndElement();
  }
  //-------------------------- Protected data part --------------------------------------------------- 

  public String Login             //Login (user name) used for the connection to the mail server
  {
    get { return m_Login; }
    set { m_Login = value; } 
  }
  
} // class GTMailPopImapSmtp

//---------------------------------- SMTP Sender --------------------------------------------------- 

/// <summary>Represents a Smtp Sender</summary>
public class GTMailSMTP : GTMailPopImapSmtp, IMailSender
{
  // Méta données
  // Inspirée de https://support.google.com/mail/answer/6123262?hl=fr&ref_topic=6173137
  //SMTP vous oblige à utiliser l'option TLS (à ne pas confondre avec SSL) à partir du moment où vous option pour STARRTLS conserve la communication au format en texte brut. Une fois que vous avez choisi STARTTLS et que vous vous connectez avec le serveur SMTP de Gmail, ce dernier répond favorablement si vous tentez d'établir une connexion TLS avec lui.
  public override string ClassName() { return "SMTP"; }
  public override int DefaultPort() 
  { 
    // At construction SSLMode is None, so this returns 25 there. 465 only comes back when this is
    // called after SSLMode is set.
    if(SSLMode == SecurityMode.SSL)
     return 465;
    else 
     return 25;
  }
} // class GTMailSMTP

//---------------------------------- POP Retriever --------------------------------------------------- 

/// <summary>Represents a Pop retriever</summary>
public class GTMailPOP : GTMailPopImapSmtp, IMailRetriever
{
  // Inspirée de https://support.google.com/mail/answer/7126229?hl=fr
  //Veillez à choisir SSL si vous optez pour une solution sécurisée. Si vous n'êtes pas certain que votre solution utilise l'authentification SSL, envisagez de recourir à la même solution que celle ayant été employée pour les autres serveurs.
  public override string ClassName() { return "POP"; }
  public override int DefaultPort() 
  { 
    if(SSLMode == SecurityMode.SSL)
     return 995;
    else 
     return 110;
  }
  
} // class GTMailPOP

//---------------------------------- IMAP Retriever --------------------------------------------------- 

/// <summary>Represents a IMAP retriever</summary>
public class GTMailIMAP : GTMailPopImapSmtp, IMailRetriever
{
  /// <summary>
  /// This default only survives if FromXml is not called, since FromXml requires a MailBox element
  /// and throws without one.
  /// </summary>
  public String MailBox = "INBOX"; // imap retriever only

  public override string ClassName() { return "IMAP"; }

  /// <summary>Affecte cette source avec les données de ASource, il faut que ASource soit de même classe</summary>
  public override void Assign(GTMail AMail)
  {
    base.Assign(AMail);
    GTMailIMAP ImapMail = (GTMailIMAP) AMail;

    MailBox = ImapMail.MailBox;
  }
    
  public override bool Equals(GTMail AMail)
  { 
    if(!base.Equals(AMail))
      return false;
    
    GTMailIMAP ImapMail = (GTMailIMAP) AMail;
    
    return MailBox  == ImapMail.MailBox;
  }
  public override int DefaultPort() 
  { // Inspirée de https://support.google.com/mail/answer/7126229?hl=fr
    if(SSLMode == SecurityMode.SSL)
     return 993;
    else 
     return 143;
  }
  public override void FromXml(XElement ARoot)
  { 
    base.FromXml(ARoot);
    
    // Maibox element for imap retriever
    XElement ServerElt = ARoot.Element("MailBox");
    MailBox = ServerElt.Value;
  }
  public override  void ToXml(XmlWriter AWriter)
  { 
    // Write GTMail common items
    base.ToXml(AWriter);
    
    // Write Imap Mailbox  
    XmlUtils.WriteStringToXml(AWriter, "MailBox" , MailBox);
  }
} // class GTMailIMAP

} // namespace
