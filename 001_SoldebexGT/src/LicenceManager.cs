/*
 * Reads and writes an RSA-encrypted XML licence. WriteLicence builds the XML (name, fingerprint,
 * dates, instance count and per-instance user limits), and CryptLicence encrypts it block by block
 * into Base64 text. ReadLicence takes that text from the LicRight registry value, DecryptLicence
 * reverses the process, and the XML is parsed into a Licence. Both directions use a key kept
 * encrypted in an rsa file in the default directory; decryption falls back to an embedded key when
 * the file is absent. GetLicence resolves one named instance and enforces expiry, while
 * GetLicenceInf reads every instance's limits without the expiry check.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Text;
using System.Diagnostics.Contracts;
using System.Collections;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.GT
{
	/// <summary>
	/// Description résumée de LicenceManager.
	/// </summary>
	public sealed class LicenceManager
	{

		/// <summary>
		/// Element names shared by WriteLicence and ReadLicence; changing one breaks reading of
		/// licences already issued.
		/// </summary>
		const string XML_LIC_RO = "Lic" ;
		const string XML_LIC_NAME = "LN" ;
		const string XML_LIC_FP = "FP" ;
		const string XML_LIC_LOGID = "LID" ;
		const string XML_LIC_TS = "TimeStamp" ;
		const string XML_LIC_DAYEND = "DayEnd" ;
		const string XML_LIC_PUBCOM = "PubCom" ;
		const string XML_LIC_NINST = "nInst" ;
		const string XML_LIC_INSTS = "Insts" ;
		const string XML_LIC_INST = "Inst" ;
		const string XML_LIC_NADMIN = "nAdmin" ;
		const string XML_LIC_NDEV = "nDev" ;
		const string XML_LIC_NAUTO = "nAuto" ;
		const string XML_LIC_NGEST = "nGest" ;
		const string XML_LIC_NVAL = "nVal" ;
		const string XML_LIC_NREP = "nRep" ;
		const string XML_LIC_NQST = "nQST" ;
		const string XML_LIC_NXLS = "nXLS" ;

		const int KEY_SIZE = 2048 ;




		/// <summary>
		/// Splits the text into 344-character Base64 chunks and decodes each one. It reverses each
		/// chunk's bytes to undo CryptLicence's reversal, decrypts with OAEP and concatenates the
		/// plaintexts. Characters past the last full chunk are ignored.
		/// </summary>
		private static byte[] DecryptLicence(string ACypherLic)
		{
			// Lit La cle RSA perso
			string rsagt = GTEnvironment.GetDefaultDir() + @"\rsa";

			string sRsakey2048b64;
			if (File.Exists(rsagt))
			{
				byte[] xml_prov = File.ReadAllBytes(rsagt);
				sRsakey2048b64 = EncryptionHelper.Decrypt(Encoding.UTF8.GetString(xml_prov));
			}
			else
			{
				// Without the rsa file, the key comes from an embedded resource decrypted with
				// RC4. That key must match the one that encrypted the registry licence.
				sRsakey2048b64 = RC4.DecryptString(Encoding.UTF8.GetString(Res.rsakey));
			}


			using (RSACryptoServiceProvider rsa2048 = new RSACryptoServiceProvider(KEY_SIZE))
			{
				rsa2048.PersistKeyInCsp = false ;
				rsa2048.FromXmlString(sRsakey2048b64);

				int n = 344 ;
				int nbrsa = ACypherLic.Length/n ;
				ArrayList liblic = new ArrayList() ;
				for (int i = 0 ; i < nbrsa ; ++i)
				{
					byte[] cl = Convert.FromBase64String(ACypherLic.Substring(i*n, n)) ;
					Array.Reverse(cl) ;
					liblic.AddRange(rsa2048.Decrypt(cl, true)) ;
				}
				return liblic.ToArray(typeof(byte)) as byte[];
			}
		}

		/// <summary>
		/// Encrypts the licence in OAEP blocks with the key from the rsa file. Each ciphertext is
		/// reversed, Base64-encoded and appended.
		/// </summary>
		private static string CryptLicence(byte[] licence)
		{
			using (RSACryptoServiceProvider rsa2048 = new RSACryptoServiceProvider(KEY_SIZE))
			{
				rsa2048.PersistKeyInCsp = false;
				string rsagt = GTEnvironment.GetDefaultDir() + @"\rsa";

				// When no key file exists, this provider's freshly generated key pair is saved
				// encrypted, then read back like an existing file. The first call therefore fixes
				// the key that later reads use.
				if (!File.Exists(rsagt))
				{
					StreamWriter sw = new StreamWriter(GTEnvironment.GetDefaultDir() + @"\rsa");
					sw.Write(EncryptionHelper.Encrypt(rsa2048.ToXmlString(true)));
					sw.Close();
				}

				byte[] rsa_key = File.ReadAllBytes(rsagt);
				string sRsakeyPrivateKeyBase64 = Encoding.UTF8.GetString(rsa_key);

				rsa2048.FromXmlString(EncryptionHelper.Decrypt(sRsakeyPrivateKeyBase64));

				// 214 bytes per block, the largest plaintext RSA-OAEP with SHA-1 accepts for a
				// 2048-bit key.
				int n = 2048/8 - 42;
				int len = licence.Length ;


				int nrsa = len / n ;

				StringBuilder sb = new StringBuilder() ;
				// The loop runs nrsa + 1 times to cover the remainder; for example, 500 bytes give
				// blocks of 214, 214 and 72.
				for (int i = 0 ; i <= nrsa ; ++i)
				{
					byte[] sub = new byte[(len-n*i)>n?n:len-n*i] ;
					Buffer.BlockCopy(licence, n*i, sub, 0, sub.Length) ;
					byte[] clNext = rsa2048.Encrypt(sub, true) ;
					Array.Reverse(clNext);
					sb.Append(Convert.ToBase64String(clNext)) ;
				}

				return sb.ToString() ;
			}

		}



		public static Licence GetLicence(string AEnvName)
		{
			return ReadLicence(false, AEnvName) ;
		}

		public static Licence GetLicenceInf()
		{
			return ReadLicence(true, "") ;
		}

		private static Licence ReadLicence(bool getlicinf, string AEnvName)
		{
			string sLicence ;
			string sNameEnv ;
			Licence lic = new Licence() ;

			// -1 means no instance matched; it stays -1 when AEnvName is empty.
			lic.idxInst = -1 ;

			// Lit La clef cryptée dans la BDR
			using (RegistryKey RegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Soldebex\GTServer"))
			{
				if (RegKey == null)
				{
					throw new EGtNoLicenceInstalled() ;
				}
				sLicence = Convert.ToString(RegKey.GetValue("LicRight")) ;
			}
			// A missing key and an empty LicRight value both mean no licence is installed.
			if (string.IsNullOrEmpty(sLicence))
			{
				throw new EGtNoLicenceInstalled() ;
			}

			try
			{
				using (XmlReader tr1 = XmlReader.Create(new MemoryStream(DecryptLicence(sLicence))))
				{
					XElement root = XElement.Load(tr1) ;
					lic.Name = XmlUtils.ReadXmlEltStr(root, XML_LIC_NAME) ;
					lic.FP = XmlUtils.ReadXmlEltStr(root, XML_LIC_FP) ;
					lic.Logid = XmlUtils.ReadXmlEltInt32(root, XML_LIC_LOGID) ;
					lic.InstDate = XmlUtils.ReadXmlEltDateTime(root, XML_LIC_TS) ;
					lic.DateEnd = XmlUtils.ReadXmlEltDateTime(root, XML_LIC_DAYEND) ;
					lic.nInst = XmlUtils.ReadXmlEltInt32(root, XML_LIC_NINST) ;
					lic.PubCom = XmlUtils.ReadXmlEltStr(root, XML_LIC_PUBCOM) ;
					lic.InstLimits = new Licence.InstLim[lic.nInst] ;
					XElement insts = root.Element(XML_LIC_INSTS) ;
					// An empty name reads the limits of every instance, Inst0 to Inst(nInst-1),
					// into InstLimits. A named lookup fills only the single-instance fields below.
					if (AEnvName == "")
					{
						for (int lim_idx = 0 ; lim_idx < lic.nInst ; ++lim_idx)
						{
							XElement xlim = insts.Element(XML_LIC_INST + lim_idx.ToString()) ;
							lic.InstLimits[lim_idx].nAdmin = XmlUtils.ReadXmlEltInt32(xlim, XML_LIC_NADMIN) ;
							lic.InstLimits[lim_idx].nDev = XmlUtils.ReadXmlEltInt32(xlim, XML_LIC_NDEV) ;
							lic.InstLimits[lim_idx].nAuto = XmlUtils.ReadXmlEltInt32(xlim, XML_LIC_NAUTO) ;
							lic.InstLimits[lim_idx].nGest = XmlUtils.ReadXmlEltInt32(xlim, XML_LIC_NGEST) ;
							lic.InstLimits[lim_idx].nVal = XmlUtils.ReadXmlEltInt32(xlim, XML_LIC_NVAL) ;
							lic.InstLimits[lim_idx].nRep = XmlUtils.ReadXmlEltInt32(xlim, XML_LIC_NREP) ;
							lic.InstLimits[lim_idx].nQst = XmlUtils.ReadXmlEltInt32(xlim, XML_LIC_NQST) ;
							lic.InstLimits[lim_idx].nXls = XmlUtils.ReadXmlEltInt32(xlim, XML_LIC_NXLS) ;
						}
					}
					else
					{

						// Lit La BDR pour trouver le numero d'instance
						for (int lim_idx = 0 ; lim_idx < lic.nInst && lic.idxInst == -1 ; ++lim_idx)
						{
							// Each index is checked against the registry value Inst<index> under
							// Instances, and the loop stops at the first name equal to AEnvName. A
							// missing Instances key counts as no match.
							using (RegistryKey RegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Soldebex\GTServer"))
							{
								using (RegistryKey Instances = RegKey.OpenSubKey("Instances"))
								{
									if (Instances == null)
									{
										sNameEnv = "";
									}
									else
									{
										sNameEnv = Convert.ToString(Instances.GetValue(XML_LIC_INST + lim_idx.ToString()));
									}
								}
							}
							if (sNameEnv == AEnvName)								
							{
								lic.idxInst = lim_idx ;
							}
						}
					}
					if (lic.idxInst != -1)
					{
						XElement lim = insts.Element(XML_LIC_INST + lic.idxInst.ToString()) ;
						lic.nAdmin = XmlUtils.ReadXmlEltInt32(lim, XML_LIC_NADMIN) ;
						lic.nDev = XmlUtils.ReadXmlEltInt32(lim, XML_LIC_NDEV) ;
						lic.nAuto = XmlUtils.ReadXmlEltInt32(lim, XML_LIC_NAUTO) ;
						lic.nGest = XmlUtils.ReadXmlEltInt32(lim, XML_LIC_NGEST) ;
						lic.nVal = XmlUtils.ReadXmlEltInt32(lim, XML_LIC_NVAL) ;
						lic.nRep = XmlUtils.ReadXmlEltInt32(lim, XML_LIC_NREP) ;
						lic.nQst = XmlUtils.ReadXmlEltInt32(lim, XML_LIC_NQST) ;
						lic.nXls = XmlUtils.ReadXmlEltInt32(lim, XML_LIC_NXLS) ;
					}
					else if (AEnvName != "")
					{
						throw new EGtInstanceWithoutLicence("Instance {0} without licence", AEnvName) ;
					}

					// OA day numbers above 72685 make the licence unlimited. Otherwise
					// Convert.ToInt32 rounds each OA date to the nearest day, so a DateEnd ten
					// days after today gives Daysleft 10. A negative count throws only when
					// getlicinf is false, that is, for GetLicence.
					if (Convert.ToInt32(lic.DateEnd.ToOADate()) > 72685)
					{
						// Duree non limitée
						lic.Daysleft = 99999 ;
					}
					else
					{
						lic.Daysleft = Convert.ToInt32(lic.DateEnd.ToOADate()) - Convert.ToInt32(DateTime.Now.Date.ToOADate()) ;
						if (!getlicinf)
						{
							if (lic.Daysleft < 0)
							{
								throw new EGtLicenceExpired("Licence {0} expired on {1} UTC", lic.Name, lic.DateEnd.ToUniversalTime()) ;
							}
						}
					}
					return lic ;
				}
			}
			catch (EGtException we)
			{
				// Licence exceptions raised above propagate unchanged after their stack trace is
				// written to the console.
				Console.Write(we.StackTrace);
				throw;
			}
			catch (Exception e)
			{
				Console.Write(e.Message);
				Console.Write(e.StackTrace);
				// Any other failure, such as a Base64 or decryption error, surfaces as a generic
				// internal EGtException.
				throw new EGtException("Internal error: {0}", e.Message) ;
			}

		}


		/// <summary>
		/// Returns the encrypted text that ReadLicence expects in the registry. AInstLim needs at
		/// least AnInst entries, and TimeStamp is always the current UTC time. Any exception,
		/// including a short AInstLim, is swallowed and yields an empty string, so callers must
		/// treat "" as failure.
		/// </summary>
		public static String WriteLicence(String aFingerPrint, String AName, DateTime aDateEnd, String APubCom, int AnInst, Licence.InstLim[] AInstLim, int aLogid)
		{
			// Creeation de la Licence
			try
			{
				MemoryStream ms;
				using (XmlWriter WriterRO = XmlUtils.GetNewWriter(out ms, false))
				{
					//Write the licence
					WriterRO.WriteStartElement(XML_LIC_RO);
					XmlUtils.WriteStringToXml(WriterRO, XML_LIC_NAME, AName);
					XmlUtils.WriteStringToXml(WriterRO, XML_LIC_FP, aFingerPrint);
					XmlUtils.WriteIntToXml(WriterRO, XML_LIC_LOGID, aLogid);
					XmlUtils.WriteStringToXml(WriterRO, XML_LIC_TS, ConvertUtils.AsZuluStr(DateTime.UtcNow));
					XmlUtils.WriteStringToXml(WriterRO, XML_LIC_DAYEND, ConvertUtils.AsZuluStr(aDateEnd));
					XmlUtils.WriteIntToXml(WriterRO, XML_LIC_NINST, AnInst);
					XmlUtils.WriteStringToXml(WriterRO, XML_LIC_PUBCOM, APubCom);
					WriterRO.WriteStartElement(XML_LIC_INSTS);
					for (int lim_idx = 0; lim_idx < AnInst; ++lim_idx)
					{
						WriterRO.WriteStartElement(XML_LIC_INST + lim_idx.ToString());
						XmlUtils.WriteIntToXml(WriterRO, XML_LIC_NADMIN, AInstLim[lim_idx].nAdmin);
						XmlUtils.WriteIntToXml(WriterRO, XML_LIC_NDEV, AInstLim[lim_idx].nDev);
						XmlUtils.WriteIntToXml(WriterRO, XML_LIC_NAUTO, AInstLim[lim_idx].nAuto);
						XmlUtils.WriteIntToXml(WriterRO, XML_LIC_NGEST, AInstLim[lim_idx].nGest);
						XmlUtils.WriteIntToXml(WriterRO, XML_LIC_NVAL, AInstLim[lim_idx].nVal);
						XmlUtils.WriteIntToXml(WriterRO, XML_LIC_NREP, AInstLim[lim_idx].nRep);
						XmlUtils.WriteIntToXml(WriterRO, XML_LIC_NQST, AInstLim[lim_idx].nQst);
						XmlUtils.WriteIntToXml(WriterRO, XML_LIC_NXLS, AInstLim[lim_idx].nXls);
						WriterRO.WriteFullEndElement();
					}
					WriterRO.WriteFullEndElement();
					WriterRO.WriteFullEndElement();

					// Closing the writer flushes its output into ms before the bytes are taken for
					// encryption.
					WriterRO.Close();

					return CryptLicence(ms.ToArray());
				}
			}
			catch (Exception e)
			{
				string s = e.Message;
				return "";
			}
		}
	}
}
