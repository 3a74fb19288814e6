/*
 * Checks whether a licence server is reachable and exchanges activation requests with it. LicActiv
 * builds an XML request that carries a newly generated Rijndael key and IV. It encrypts the
 * request in chunks with an RSA public key parsed from the embedded PEM resource by
 * DecodeOpenSSLPublicKey and then DecodeX509PublicKey. It then either returns that ciphertext
 * (nmode 1) or posts it and decrypts the reply with the Rijndael key it sent. Both HTTP calls use
 * network credentials obtained by RC4-decrypting stored strings.
 */
using Ionic.Zip;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Reflection;
using System.Web;
using System.Security.Cryptography;
using System.Xml;

namespace Soldebex.GT
{
	public class UpdateActiv
	{
		/// <summary>
		/// Returns the DER bytes between the PEM header and footer. It returns null when either
		/// marker is missing or the Base64 body is malformed. FromBase64String ignores the line
		/// breaks left inside the body.
		/// </summary>
		private static byte[] DecodeOpenSSLPublicKey(string instr)
		{
			// Récupère la clé.
			const string pempubheader = "-----BEGIN PUBLIC KEY-----";
			const string pempubfooter = "-----END PUBLIC KEY-----";
			string pempubkey = instr.Trim();
			if (!pempubkey.StartsWith(pempubheader) || !pempubkey.EndsWith(pempubfooter))
			{
				return null;
			}
			StringBuilder peb64 = new StringBuilder(pempubkey);
			peb64.Replace(pempubheader, "");
			peb64.Replace(pempubfooter, "");
			byte[] x509key;
			string b64 = peb64.ToString().Trim();
			try
			{
				x509key = Convert.FromBase64String(b64);
			}
			catch (FormatException)
			{
				return null;
			}
			return x509key;
		}

		/// <summary>
		/// Walks the DER public-key structure by hand: the outer SEQUENCE, the algorithm identifier
		/// compared byte for byte with SeqOID, the BIT STRING, and then the inner SEQUENCE of
		/// modulus and exponent INTEGERs. An unexpected tag or length form, or a read past the end,
		/// returns null.
		/// </summary>
		private static RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509key)
		{
			byte[] SeqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };
			// --- Set up stream to decode the asn.1 encoded RSA public key, InitRsaPublicKey
			var reader = new BinaryReader(new MemoryStream(x509key));

			try
			{
				// ---- SEQUENCE  30 81 9F 
				ushort twobytes = reader.ReadUInt16();
				// ReadUInt16 is little-endian, so bytes 30 81 read as 0x8130. That is a SEQUENCE
				// with a one-byte length, which ReadByte skips; 30 82 carries a two-byte length.
				if (twobytes == 0x8130)
				{
					reader.ReadByte();
				}
				else if (twobytes == 0x8230)
				{
					reader.ReadInt16();
				}
				else
				{
					return null;
				}

				// ---- Algorithm ---- 
				if (!CompareBytearrays(reader.ReadBytes(SeqOID.Length), SeqOID)) return null;

				// ---- Key ----
				twobytes = reader.ReadUInt16();
				// 03 81 and 03 82 mark a BIT STRING with a one- or two-byte length. The byte after
				// the length must be the zero unused-bits count.
				if (twobytes == 0x8103)
				{
					reader.ReadByte();
				}
				else if (twobytes == 0x8203)
				{
					reader.ReadInt16();
				}
				else
				{
					return null;
				}

				// Skip null byte
				if (reader.ReadByte() != 0x00) return null;

				// ---- SEQUENCE ----
				twobytes = reader.ReadUInt16();
				if (twobytes == 0x8130)
				{
					reader.ReadByte();
				}
				else if (twobytes == 0x8230)
				{
					reader.ReadInt16();
				}
				else
				{
					return null;
				}

				// The modulus INTEGER is 02 81 with a one-byte length, or 02 82 with a two-byte
				// big-endian length read as highbyte then lowbyte.
				twobytes = reader.ReadUInt16();
				byte lowbyte = 0x00;
				byte highbyte = 0x00;

				// ---- Integer ----
				if (twobytes == 0x8102)
				{
					lowbyte = reader.ReadByte();
				}
				else if (twobytes == 0x8202)
				{
					highbyte = reader.ReadByte();
					lowbyte = reader.ReadByte();
				}
				else
				{
					return null;
				}

				// Rebuilds the length from little-endian bytes. For example, 02 82 01 01 gives
				// highbyte 1, lowbyte 1 and modlen 257.
				var modlen = BitConverter.ToInt32(new byte[] { lowbyte, highbyte, 0x00, 0x00 }, 0);
				byte firstbyte = reader.ReadByte();
				reader.BaseStream.Seek(-1, SeekOrigin.Current);   // seek relative to current position back 1 position

				// if first byte is zero, skip the byte 
				if (firstbyte == 0x00)
				{
					reader.ReadByte();
					// A leading 00 only keeps the INTEGER positive. Dropping it leaves 256
					// magnitude bytes in the 257 example.
					modlen -= 1;
				}
				// ---- Modulus ----
				byte[] modulus = reader.ReadBytes(modlen);
				// The exponent INTEGER must follow with a one-byte length; for example, a length
				// byte of 03 reads three exponent bytes.
				if (reader.ReadByte() != 0x02) return null;

				int exponentlen = reader.ReadByte();
				byte[] exponent = reader.ReadBytes(exponentlen);
				var rsaKey = new RSACryptoServiceProvider();
				rsaKey.ImportParameters(new RSAParameters() { Modulus = modulus, Exponent = exponent });
				return rsaKey;
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				// Closing the reader also closes the MemoryStream, and finally runs even after the
				// returns above.
				reader.Close();
			}
		}

		/// <summary>
		/// ReadBytes returns fewer bytes when the key runs short, so a truncated key fails the
		/// length test.
		/// </summary>
		private static bool CompareBytearrays(byte[] a, byte[] b)
		{
			if (a.Length != b.Length)
				return false;
			int i = 0;
			foreach (byte c in a)
			{
				if (c != b[i])
					return false;
				i++;
			}
			return true;
		}

		private static string LIC_URL = "https://licences.example/licman/klic";
		/// <summary>
		/// Returns true only for a 200 response to a GET of index.html. Any exception gives false,
		/// including a 401 or 404 that GetResponse raises as a WebException.
		/// </summary>
		public static bool CheckLicSiteAvailable()
		{
			string AuthLogin = "<encrypted-login>";
			string AuthPassword = "<encrypted-password>";
			HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(LIC_URL + "/index.html");
			webReq.Credentials = new NetworkCredential(RC4.DecryptString(AuthLogin), RC4.DecryptString(AuthPassword));
			webReq.PreAuthenticate = true;
			webReq.Method = "GET";
			HttpWebResponse resp = null;
			try
			{
				resp = (HttpWebResponse)webReq.GetResponse();
				if (resp != null)
				{
					return (resp.StatusCode == System.Net.HttpStatusCode.OK);
				}
				else
				{
					return false;
				}
			}
			catch
			{
				return false;
			}
			finally
			{
				// Closes the response on every path, including after the OK return.
				if (resp != null) resp.Close();
			}
		}

		// Contacte le serveur pour activer la licence ou prendre un abonnement.
		// nmode=1 : compose juste la requête ; sinon : envoi normal
		// aLicname : nom de la licence.
		// afinfgerprint : fingerprint de l'activation en cours (peut être le même que la clé d'activation)
		// astupfp : fingerprint de la licence après la mise à jour
		// prevlogid : Identifiant de la ligne dans le fichier de log que l'on essaye de mettre à jour
		// sxmlout : pour nmode=1 : sortie : contient la requête (XML chiffré par blocs en RSA)
		//           sinon : sortie : contient la réponse
		// Retourne les codes suivants :
		// 0 : OK
		// 1 : Erreur RSA , cache ou autre
		// 2 : Erreur WEB
		public static int LicActiv(int nmode, string aLicname, string afingerprint, string astupfp, int prevlogid, out string sxmlout)
		{
			Uri urllic = new Uri(LIC_URL);
			sxmlout = "";
			Random rnd = new Random(54321);
			string sdata = null;
			int nrnd = rnd.Next(10000);

			// Creates a fresh Rijndael key and IV for each call; with 256-bit blocks the IV is 32
			// bytes. They travel inside the RSA-encrypted request and later decrypt the server's
			// reply. Zeros padding is why NULs are stripped from the decrypted result.
			Rijndael rkey = Rijndael.Create();
			rkey.BlockSize = 256;
			rkey.KeySize = 256;
			rkey.Mode = CipherMode.CBC;
			rkey.Padding = PaddingMode.Zeros;

			try
			{
				// Créer le données envoyées au serveur
				MemoryStream msout;
				using (XmlWriter wr = XmlUtils.GetNewWriter(out msout, false))
				{
					wr.WriteStartElement("root");
					XmlUtils.WriteStringToXml(wr, "LicName", aLicname);
					XmlUtils.WriteStringToXml(wr, "Timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
					XmlUtils.WriteStringToXml(wr, "FP", afingerprint);
					XmlUtils.WriteStringToXml(wr, "SFP", astupfp);
					// If GetEntryAssembly returns null, the resulting exception is caught below
					// and the method returns 1.
					var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
					XmlUtils.WriteStringToXml(wr, "GTVersion", fvi.FileVersion);
					XmlUtils.WriteStringToXml(wr, "PrevLogid", prevlogid.ToString());
					XmlUtils.WriteStringToXml(wr, "nRnd", nrnd.ToString());
					XmlUtils.WriteStringToXml(wr, "rkey", Convert.ToBase64String(rkey.Key));
					XmlUtils.WriteStringToXml(wr, "riv", Convert.ToBase64String(rkey.IV));
					// klicmode 2 marks a request that is only composed and returned; klicmode 1
					// marks one that is posted.
					if (nmode == 1)
					{
						XmlUtils.WriteStringToXml(wr, "klicmode", "2");
					}
					else
					{
						XmlUtils.WriteStringToXml(wr, "klicmode", "1");
					}
					wr.WriteFullEndElement();
					wr.Close();
					sdata = StringUtils.StreamToString(msout);
				}

				// Chiffrement RSA de la requête
				// On utilise la clé embarquée dans le code (Res.pubkey) 
				RSACryptoServiceProvider rsa = null;
				string pubkeyenc = System.Text.Encoding.UTF8.GetString(Res.pubkey);
				// Only a PEM that ends with a newline after the footer is accepted. Otherwise rsa
				// stays null, Encrypt below throws, and the outer catch returns 1.
				if (pubkeyenc.StartsWith(@"-----BEGIN PUBLIC KEY-----") &&
					(pubkeyenc.EndsWith("-----END PUBLIC KEY-----\n") || pubkeyenc.EndsWith("-----END PUBLIC KEY-----\r\n")))
				{
					byte[] x509key = DecodeOpenSSLPublicKey(pubkeyenc);
					if (x509key != null)
					{
						rsa = DecodeX509PublicKey(x509key);
					}
				}

				int ninputblocksize = 256;
				byte[] bdata = Encoding.UTF8.GetBytes(sdata);

				// OAEP with SHA-1, selected by Encrypt's true argument, costs 42 bytes per block.
				// A 256-byte modulus therefore leaves 214 input bytes per chunk.
				int blocksize = ninputblocksize-42;
				int toload = bdata.Length;
				int nblock = toload / blocksize;
				StringBuilder lenc = new StringBuilder();
				// Runs nblock+1 times so the remainder is included. For example, 500 bytes gives
				// nblock 2 and chunks of 214, 214 and 72. When the length is an exact multiple,
				// the last chunk is empty and is still encrypted.
				for (int i=0; i<=nblock; i++)
				{
					byte[] bmsg = new byte[toload-(blocksize*i)>blocksize ? blocksize : toload - (blocksize * i)];
					Buffer.BlockCopy(bdata, blocksize * i, bmsg, 0, bmsg.Length);
					byte[] lbytes = rsa.Encrypt(bmsg, true);
					lenc.Append(Convert.ToBase64String(lbytes));
				}
				string senc = lenc.ToString();

				// Mode 1 returns the encrypted request without any network call.
				if (nmode == 1)	// Version par containeur
				{
					sxmlout = senc;
					return 0;
				}

				// Requête HTTP
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urllic);
				string AuthLogin = "<encrypted-login>";
				string AuthPassword = "<encrypted-password>";
				request.Credentials = new NetworkCredential(RC4.DecryptString(AuthLogin), RC4.DecryptString(AuthPassword));
				request.PreAuthenticate = true;
				// UrlEncode escapes the '+', '/' and '=' characters of Base64 so they survive form
				// decoding.
				string postData = "enc=" + HttpUtility.UrlEncode(senc);		// urlencode côpmatible avec le rawurldecode de PHP
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				byte[] encodedBytes = Encoding.UTF8.GetBytes(postData);
				request.ContentLength = encodedBytes.Length;
				HttpWebResponse response = null;
				try
				{
					var writeStream = request.GetRequestStream();
					writeStream.Write(encodedBytes, 0, encodedBytes.Length);
					writeStream.Close();
					// GetResponse throws WebException for non-success statuses, and the inner
					// catch maps that to 2.
					response = (HttpWebResponse)request.GetResponse();
					StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);

					sdata = reader.ReadToEnd();

					// On décode
					byte[] benc = Convert.FromBase64String(sdata);
					var decryptor = rkey.CreateDecryptor(rkey.Key, rkey.IV);
					MemoryStream memoryStream = new MemoryStream(benc);
					CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
					byte[] tofill = new byte[benc.Length];
					// The plaintext is never longer than the ciphertext, so tofill is sized to
					// benc, and rl holds the number of bytes read.
					int rl = cryptoStream.Read(tofill, 0, tofill.Length);
					memoryStream.Close();
					cryptoStream.Close();
					decryptor.Dispose();
					memoryStream.Dispose();
					cryptoStream.Dispose();
					sxmlout = Encoding.UTF8.GetString(tofill, 0, rl);
					// Zeros padding leaves trailing NUL bytes that the decryptor keeps. Removing
					// every \0 drops them, along with any NUL inside the text.
					sxmlout = sxmlout.Replace("\0", "");
					response.Close();
					reader.Close();
					return 0;
				}
				catch (Exception)
				{
					// Network, Base64 and decryption failures after the request is built all
					// return 2.
					return 2;
				}
			}
			catch
			{
				// Failures while building or RSA-encrypting the request return 1.
				return 1;
			}
		}
	}
}
