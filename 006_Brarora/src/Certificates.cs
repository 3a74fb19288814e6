/*
 * Checks and installs the certificate chain carried inside a certificate file (optionally password
 * protected), against the local machine certificate stores. Both public methods load the main
 * certificate and the whole file contents, then walk issuer links inside the file, matching each
 * issuer name to exactly one subject name, until they reach a self-signed certificate. CheckCert
 * reports whether the private key is present and whether every chain member already sits in the
 * machine CA or ROOT store, returning a code and a localized message. InstallRootCert walks the
 * same chain and adds the missing members to those stores, either directly or through a certutil
 * command run by frmMain.ExecProcAs.
 */
using Soldebex.GT;
using System;
using System.IO;
using System.Resources;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Brarora
{
    sealed class Certificates
    {
        /// <summary>
        /// Store location constant for the local machine stores, the same location both methods
        /// open.
        /// </summary>
        public const StoreLocation astoreloc = StoreLocation.LocalMachine;

        /// <summary>
        /// Returns -1 when the file is missing or loading throws, 2 when the main certificate has
        /// no private key, 0 when it has one and every chain member is already in the machine
        /// stores, and 1 when it has one but some member is missing; only result 1 fills ErrMsg
        /// with the list of missing certificates and their SHA-1 hashes.
        /// </summary>
        public static int CheckCert(string ACertFile, string ACertPwd, out string ErrMsg)
        {
            int n = -1;
            ErrMsg = "";
            string InfoCert = "";
            // Holds the issuer chain found in the file, excluding the main certificate itself:
            // intermediates first, and the self-signed root last when the walk succeeds.
            X509Certificate2? mainCert = null;
            X509Certificate2Collection? IntermCertColl = null;
            bool certifounded = false;
            bool foundpriv = false;
            bool cachain = false;
            string NotCertList = "";
            string NotRootList = "";
            // Counts intermediates missing from the CA store; its value picks the message variant
            // in the switch below.
            int NbIntCertFound = 0;

            if (File.Exists(ACertFile))
            {
                ResourceManager frmResources = new("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                try
                {
                    // An empty password selects the constructor and Import overloads without a
                    // password.
                    if (ACertPwd == "") mainCert = new(ACertFile);
                    else mainCert = new(ACertFile, ACertPwd);
                    IntermCertColl = [];
                    X509Certificate2Collection CertColl = new();
                    if (ACertPwd == "") CertColl.Import(ACertFile, "", X509KeyStorageFlags.DefaultKeySet);
                    else CertColl.Import(ACertFile, ACertPwd, X509KeyStorageFlags.DefaultKeySet);
                    // Looks for the main certificate's issuer among all certificates in the same
                    // file; only exactly one match continues the chain.
                    X509Certificate2Collection foundcert = new(CertColl.Find(X509FindType.FindBySubjectDistinguishedName, mainCert.Issuer, false));
                    // Stays null when no issuer is found; every later use sits behind a true
                    // certifounded, which prevents dereferencing it.
                    X509Certificate2Enumerator certenum = null!;
                    if (foundcert.Count == 1)
                    {
                        certenum = foundcert.GetEnumerator();
                        certenum.MoveNext();
                        IntermCertColl.Add(certenum.Current);
                        certifounded = true;
                    }

                    while (certifounded && (certenum.Current.IssuerName.Name != certenum.Current.SubjectName.Name))
                    {
                        foundcert = CertColl.Find(X509FindType.FindBySubjectDistinguishedName, certenum.Current.Issuer, false);
                        if (foundcert.Count == 1)
                        {
                            certenum = foundcert.GetEnumerator();
                            certenum.MoveNext();
                            IntermCertColl.Add(certenum.Current);
                            certifounded = true;
                        }
                        else
                        {
                            certifounded = false;
                        }
                    }
                    // The && short-circuit keeps the null enumerator from being read when no
                    // issuer was found at all.
                    certifounded = certifounded && (certenum.Current.IssuerName.Name == certenum.Current.SubjectName.Name);

                    // Builds a readable summary of the main certificate; the status lines below
                    // are appended to it in order.
                    InfoCert = "Informations sur le certificat : \n";
                    InfoCert += string.Format("  délivré à : {0}\n", mainCert.Subject);
                    InfoCert += string.Format("  délivré par : {0}\n", mainCert.Issuer);
                    InfoCert += string.Format("  valide du : {0} au : {1}\n", mainCert.NotBefore, mainCert.NotAfter);
                    if (mainCert.HasPrivateKey)
                    {
                        InfoCert += "  contient la clé privée\n";
                        foundpriv = true;
                    }
                    else
                    {
                        InfoCert += "  ne contient pas la clé privée\n";
                    }

                    if (certifounded)
                    {
                        X509Certificate2Enumerator cenum = IntermCertColl.GetEnumerator();
                        X509Store rootStore = null!;
                        // Assumed trusted until one chain member is missing from its store.
                        cachain = true;
                        while (cenum.MoveNext())
                        {
                            if (IntermCertColl.IndexOf(cenum.Current) != (IntermCertColl.Count - 1))
                                rootStore = new X509Store("CA", StoreLocation.LocalMachine);
                            else
                                rootStore = new X509Store("ROOT", StoreLocation.LocalMachine);
                            rootStore.Open(OpenFlags.OpenExistingOnly);
                            if (rootStore.Certificates.IndexOf(cenum.Current) == -1)
                            {
                                cachain = false;
                                string CertName = cenum.Current.SubjectName.Name;
                                // Captures the common name up to the next comma, e.g. "CN=Acme
                                // Root, O=Acme" gives "Acme Root"; without a CN the full subject
                                // name is kept.
                                Regex r = new("cn=([^,]+)*", RegexOptions.IgnoreCase);
                                Match m = r.Match(cenum.Current.SubjectName.Name);
                                if (m.Success)
                                    CertName = m.Groups[1].Value;

                                // Missing intermediates and a missing root are collected in
                                // separate lists so the message can name each group separately.
                                if (IntermCertColl.IndexOf(cenum.Current) != (IntermCertColl.Count - 1))
                                {
                                    NbIntCertFound++;
                                    NotCertList = NotCertList + CertName + "\n" +
                                                  frmResources.GetString("strSha1Over") +
                                                  cenum.Current.GetCertHashString() + "\n";
                                }
                                else
                                {
                                    NotRootList = NotRootList + CertName + "\n" +
                                                  frmResources.GetString("strSha1Over") +
                                                  cenum.Current.GetCertHashString() + "\n";
                                }
                            }
                            rootStore.Close();
                        }
                    }

                    if (cachain)
                    {
                        InfoCert += "  approuvé\n";
                    }
                    else
                    {
                        InfoCert += "  non approuvé\n";
                    }

                    // X509Certificate2.Verify runs chain validation with the basic policy,
                    // separately from the store lookup above.
                    if (mainCert.Verify())
                    {
                        InfoCert += "  verifié\n";
                    }
                    else
                    {
                        InfoCert += "  non verifié\n";
                    }
                    // The default for a certificate without private key; it is replaced only when
                    // the key is present.
                    n = 2;
                    if (foundpriv)
                        if (cachain)
                            n = 0;
                        else
                        {
                            n = 1;
                            string LocMacName = "";
                            LocMacName = frmResources.GetString("strCLocalMach");
                            ErrMsg = frmResources.GetString("strCert0");
                            // Case 0 means only the root is missing, or no chain was resolved at
                            // all, in which case NotRootList is empty. Case 1 and the default
                            // differ only in resource strings for one versus several
                            // intermediates, each with a variant for whether the root is also
                            // missing.
                            switch (NbIntCertFound)
                            {
                                case 0:
                                    ErrMsg = ErrMsg + frmResources.GetString("strCert1") + NotRootList +
                                             frmResources.GetString("strCert2") + LocMacName + ".";
                                    break;
                                case 1:
                                    if (NotRootList == "")
                                        ErrMsg = ErrMsg + frmResources.GetString("strCert1A") + NotCertList +
                                                 frmResources.GetString("strCert2A") + LocMacName + ".";
                                    else
                                        ErrMsg = ErrMsg + frmResources.GetString("strCert1B") + NotRootList +
                                                 frmResources.GetString("strCert2B") + LocMacName + ",\n" +
                                                 frmResources.GetString("strCert3B") + NotCertList +
                                                 frmResources.GetString("strCert4B") + LocMacName + ".";
                                    break;
                                default:
                                    if (NotRootList == "")
                                        ErrMsg = ErrMsg + frmResources.GetString("strCert1C") + NotCertList +
                                                 frmResources.GetString("strCert2C") + LocMacName + ".";
                                    else
                                        ErrMsg = ErrMsg + frmResources.GetString("strCert1D") + NotRootList +
                                                 frmResources.GetString("strCert2D") + LocMacName + ",\n" +
                                                 frmResources.GetString("strCert3D") + NotCertList +
                                                 frmResources.GetString("strCert4D") + LocMacName + ".";
                                    break;
                            }
                        }
                }
                catch (Exception e)
                {
                    // n keeps -1 when loading or the chain walk throws, so callers can tell a load
                    // failure from an untrusted chain.
                    ErrMsg = string.Format(frmResources.GetString("strCertLoadKO"), e.Message);
                }

                frmResources.ReleaseAllResources();
            }

            return n;
        }

        
        /// <summary>
        /// Returns 0 once every missing chain member has been added, 2 when the certutil command
        /// fails, and -1 otherwise, including when the file is missing, there is no private key, or
        /// no self-signed root was reached. Here cachain only means the chain was resolved inside
        /// the file, not that it is already trusted.
        /// </summary>
        public static int InstallRootCert(string ACertFile, string ACertPwd, out string ErrMsg)
        {
            int n = -1;
            ErrMsg = "";
            X509Certificate2? mainCert = null;
            X509Certificate2Collection IntermCertColl = null;
            bool certifounded = false;
            bool foundpriv = false;
            bool cachain = false;

            if (File.Exists(ACertFile))
            {
                ResourceManager frmResources = new("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                try
                {
                    if (ACertPwd == "") mainCert = new(ACertFile);
                    else mainCert = new(ACertFile, ACertPwd);
                    IntermCertColl = new X509Certificate2Collection();
                    X509Certificate2Collection CertColl = new();
                    if (ACertPwd == "") CertColl.Import(ACertFile, "", X509KeyStorageFlags.DefaultKeySet);
                    else CertColl.Import(ACertFile, ACertPwd, X509KeyStorageFlags.DefaultKeySet);
                    X509Certificate2Collection foundcert = new(CertColl.Find(X509FindType.FindBySubjectDistinguishedName, mainCert.Issuer, false));
                    X509Certificate2Enumerator certenum = null;
                    if (foundcert.Count == 1)
                    {
                        certenum = foundcert.GetEnumerator();
                        certenum.MoveNext();
                        IntermCertColl.Add(certenum.Current);
                        certifounded = true;
                    }
                    
                    while (certifounded && (certenum.Current.IssuerName.Name != certenum.Current.SubjectName.Name))
                    {
                        foundcert = CertColl.Find(X509FindType.FindBySubjectDistinguishedName, certenum.Current.Issuer, false);
                        if (foundcert.Count == 1)
                        {
                            certenum = foundcert.GetEnumerator();
                            certenum.MoveNext();
                            IntermCertColl.Add(certenum.Current);
                            certifounded = true;
                        }
                        else
                        {
                            certifounded = false;
                        }
                    }

                    // As in CheckCert, short-circuiting keeps the null enumerator from being read
                    // when the first issuer lookup failed.
                    certifounded = certifounded && (certenum.Current.IssuerName.Name == certenum.Current.SubjectName.Name);
                    cachain = certifounded;

                    if (mainCert.HasPrivateKey)
                    {
                        foundpriv = true;
                    }

                    try
                    {
                        if (foundpriv && cachain)
                        {
                            X509Certificate2Enumerator cenum = IntermCertColl.GetEnumerator();
                            X509Store rootStore = null;
                            // On Vista or later without administrator rights the machine stores
                            // are not written directly; missing certificates are exported to a
                            // temporary folder and added by a single certutil command line.
                            if (frmMain.IsVistaOrMore && !frmMain.UserIsAdmin)
                            {
                                string TempDir = Path.GetTempPath() + StringUtils.GetTmpName();
                                Directory.CreateDirectory(TempDir);
                                int NumInt = 0;
                                bool hasroot = false;
                                bool addroot = false;
                                bool Done = true;

                                while (cenum.MoveNext())
                                {
                                    // The last collected certificate is the root; it goes to ROOT
                                    // and every other one to CA, matching CheckCert's lookup.
                                    hasroot = (IntermCertColl.IndexOf(cenum.Current) == (IntermCertColl.Count - 1));
                                    if (hasroot)
                                        rootStore = new X509Store("ROOT", StoreLocation.LocalMachine);
                                    else
                                        rootStore = new X509Store("CA", StoreLocation.LocalMachine);
                                    rootStore.Open(OpenFlags.ReadOnly);
                                    if (rootStore.Certificates.IndexOf(cenum.Current) == -1)
                                    {
                                        // X509ContentType.Cert exports only the public
                                        // certificate, never the private key.
                                        byte[]? bt = cenum.Current.Export(X509ContentType.Cert);
                                        if (hasroot)
                                        {
                                            addroot = true;
                                            File.WriteAllBytes(TempDir + "\\ca.crt", bt);
                                        }
                                        else
                                        {
                                            // Numbers only the missing intermediates, so with
                                            // chain [I1, I2, R] and only I2 and R missing, I2
                                            // becomes caint1.crt and R becomes ca.crt.
                                            NumInt++;
                                            File.WriteAllBytes(string.Format(TempDir + "\\caint{0}.crt", NumInt), bt);
                                        }
                                    }
                                    rootStore.Close();
                                }
                                string execErrMsg = "", cmdstr = "", cmdopt = "";
                                
                                // Joins one certutil call per intermediate with &&, so a failing
                                // call stops the rest. cmdopt stays empty here.
                                for (int i = 1; i <= NumInt; i++)
                                {
                                    if (Done)
                                    {
                                        if (cmdstr == "") cmdstr = cmdstr + "certutil.exe " + cmdopt + "-addstore CA \"" + string.Format(TempDir + "\\caint{0}.crt", i) + "\"";
                                        else cmdstr = cmdstr + " && certutil.exe " + cmdopt + "-addstore CA \"" + string.Format(TempDir + "\\caint{0}.crt", i) + "\"";
                                    }
                                }

                                // The root is added after all intermediates. The example above
                                // yields: certutil.exe -addstore CA "<tmp>\caint1.crt" &&
                                // certutil.exe -addstore ROOT "<tmp>\ca.crt".
                                if (addroot && Done)
                                {
                                    if (cmdstr == "") cmdstr = cmdstr + "certutil.exe " + cmdopt + "-addstore ROOT \"" + TempDir + "\\ca.crt\"\r\n";
                                    else cmdstr = cmdstr + " && certutil.exe " + cmdopt + "-addstore ROOT \"" + TempDir + "\\ca.crt\"\r\n";
                                }

                                // Any nonzero result counts as failure; the error text comes from
                                // execErrMsg, or a generic resource string when it is empty, and
                                // is shown in a message box.
                                if (frmMain.ExecProcAs("cmd", "/c" + cmdstr, out execErrMsg) != 0)
                                {
                                    Done = false;
                                    if (execErrMsg == "")
                                        execErrMsg = frmResources.GetString("strCertInstKO");
                                    else
                                        execErrMsg = string.Format(frmResources.GetString("strCertInstKoCont"), execErrMsg);
                                    MessageBox.Show(execErrMsg, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    n = 2;
                                }
                                else
                                {
                                    n = 0;
                                }

                                // Removes every file written above before deleting the folder,
                                // because Directory.Delete without recursion needs an empty
                                // folder.
                                if (addroot) File.Delete(TempDir + "\\ca.crt");
                                for (int i = 1; i <= NumInt; i++) File.Delete(string.Format(TempDir + "\\caint{0}.crt", i));
                                Directory.Delete(TempDir);
                            }
                            else
                            {
                                // With sufficient rights each missing certificate is added
                                // straight to the CA or ROOT store, opened for writing.
                                while (cenum.MoveNext())
                                {
                                    if (IntermCertColl.IndexOf(cenum.Current) != (IntermCertColl.Count - 1))
                                        rootStore = new X509Store("CA", StoreLocation.LocalMachine);
                                    else
                                        rootStore = new X509Store("ROOT", StoreLocation.LocalMachine);
                                    rootStore.Open(OpenFlags.ReadWrite);
                                    if (rootStore.Certificates.IndexOf(cenum.Current) == -1) 
                                        rootStore.Add(cenum.Current);
                                    rootStore.Close();
                                }
                                n = 0;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Store or process failures during installation land here; n keeps its
                        // value at the time of the failure.
                        ErrMsg = string.Format(frmResources.GetString("strCertInstKoCont"), e.Message);
                    }

                }
                catch (Exception e)
                {
                    // Failures while loading the file or walking the chain; n stays -1.
                    ErrMsg = string.Format(frmResources.GetString("strCertInstKoCont"), e.Message);
                }

                frmResources.ReleaseAllResources();
            }

            return n;
        }
    }
}
