using System;
using System.Xml;
using System.Xml.Linq;

// Namespace with classes which describe mail accounts from various protocols 

namespace Soldebex.GT.Processes
{
/// <summary>Base abstract class which represents  a mail account</summary>
public abstract class GTMail : IEquatable<GTMail>
{
  /// <summary>Derived classes must return their name</summary>
  public abstract String ClassName();                 // (Derived classes override)

  public GTMail()
  {
  }
  
  /// <summary>Copies AMail mail account data to this mail account</summary>
  /// <remarks>Both mail account objects must have the same type</remarks>
  public virtual void Assign(GTMail AMail) 
  { 
    // Derived Assign overrides cast AMail to their own type after calling this, so this check is
    // what keeps those casts valid. A null AMail throws here.
    if(GetType() != AMail.GetType())
      throw new InvalidOperationException();
    
    m_EMailAddr             = AMail.m_EMailAddr;
    m_Login                 = AMail.m_Login;
    m_Password              = AMail.m_Password;
    m_Name                  = AMail.Name;
  }

  /// <summary>Returns a copy of this mail account</summary>
  public GTMail Copy()
  {
    // Every derived type needs a public parameterless constructor, or CreateInstance throws.
    // Assign then overwrites the constructor defaults.
    GTMail Result = (GTMail) Activator.CreateInstance(GetType());
    Result.Assign(this);
    return Result;
  }

  /// <summary>Test if this mail account is identical as another one</summary>
  public virtual bool Equals(GTMail AMail)
  { 
    // Accounts of different runtime types are never equal. Derived overrides rely on this check
    // before they cast.
    if(GetType() != AMail.GetType())
      return false;
    
    return m_EMailAddr == AMail.m_EMailAddr && 
           m_Login     == AMail.m_Login     && 
           m_Password  == AMail.m_Password  &&
           Name        == AMail.Name;
  }

  /// <summary>Just return the class name</summary>
  public override string ToString() { return ClassName(); }

  /// <summary>Reads this mail account from Xml</summary>
  public virtual void FromXml(XElement ARoot)
  { 
    m_EMailAddr = ARoot.Element("EMailAddr").Value;
    m_Login     = ARoot.Element("Login").Value;
    m_Name      = XmlUtils.ReadXmlEltStr(ARoot, "Name");
    
    // Read password, only if element exists 
    XElement PasswordElt = ARoot.Element("Password");
    // With no Password element the field keeps its current value. On a fresh object that is null,
    // so the password is asked from the user.
    if(PasswordElt != null)
      m_Password = PasswordElt.Value; 
  }
  
  /// <summary>Writes this mail account to an Xml writer</summary>
  public virtual void ToXml(XmlWriter AWriter)
  { 
    // ClassName is written first. GTMailFactory.GetFromXml uses it to choose the derived type when
    // reading back.
    XmlUtils.WriteStringToXml(AWriter, "ClassName" , ClassName());
    XmlUtils.WriteStringToXml(AWriter, "EMailAddr" , m_EMailAddr);
    XmlUtils.WriteStringToXml(AWriter, "Login"     , m_Login);
    XmlUtils.WriteStringToXml(AWriter, "Name"      , m_Name);
    
    // Write password, only if defined
    if(!String.IsNullOrEmpty(m_Password))
      XmlUtils.WriteStringToXml(AWriter, "Password", m_Password);
  }
  
  /// <summary>Writes this mail account to a Xml file</summary>
  public void ToXml(String AFileName)
  { 
    using(XmlWriter Writer = XmlUtils.GetNewWriter(AFileName, false)) 
    {
      // This Account element becomes the document root, which GTMailFactory.GetFromXml(String)
      // passes on as ARoot.
      Writer.WriteStartElement("Account");      
      ToXml(Writer);
      Writer.WriteFullEndElement();
    }
  }

  //-------------------------- Protected data part --------------------------------------------------- 

  protected String m_EMailAddr;     // Email address
  protected String m_Login;         // Login. Only for classes that need it, like smtp, pop, imap, vim, notes

  public String EMailAddr
  {
    get { return m_EMailAddr; }
    set { m_EMailAddr = value; }
  }
  
  protected String m_Password = null; //null means password must be entered by user
  
  /// <summary>Account password. If password is null, password must be asked to user</summary>
  public String Password
  {
    get { return m_Password; }
    set { m_Password = value; } 
  }

  protected String m_Name = null;     // Full name used for emails
  
  /// <summary>Full name used to send or receive emails. Useful for Notes real names.</summary>
  public String Name
  {
    get { return m_Name; }
    set { m_Name = value; } 
  }
  
} // class GTMail

} // namespace
