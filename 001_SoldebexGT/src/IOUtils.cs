/*
 * Static helpers for file and directory paths. They split a path at its last '\' or '/', replace
 * characters the platform rejects, and pick an unused numbered file or directory name. They also
 * delete and create directories while refusing volume roots, read and write whole files as bytes,
 * and test extensions case-insensitively. GetNextFileName and GetNextDirName share one static
 * lock, so their probing loops do not interleave within the process. DeleteFile reports failures
 * through the GTEnvironment log instead of throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace Soldebex.GT
{
    /// <summary>
    /// Utilitaire de gestion de fichiers et répertoires
    /// </summary>
    public sealed class IOUtils
    {
        /// <summary>
        /// Shared by GetNextFileName and GetNextDirName. It is held only while probing names;
        /// nothing is created under it.
        /// </summary>
        private static object lockThis = new object();

        /// <summary>
        /// Does nothing when the file is absent. Any exception from the delete is swallowed and
        /// written as a Debug log entry.
        /// </summary>
        public static void DeleteFile(string AFileName)
        {
            if (System.IO.File.Exists(AFileName))
            {
                try
                {
                    System.IO.File.Delete(AFileName);
                }
                catch
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Cannot delete file \"{0}\"", AFileName);
                }
            }
        }

        /// <summary>
        /// With AFirstAtZero false, the base name itself is returned when it is free. Otherwise a
        /// counter starting at 0 is inserted before the extension until a free name is found:
        /// C:\out\report.xlsx gives C:\out\report0.xlsx, then report1.xlsx if that exists. The
        /// directory part comes from GetDirectory and is rejoined with a backslash.
        /// </summary>
        public static string GetNextFileName(string ABaseFileName, bool AFirstAtZero)
        {
            int Counter;
            lock (lockThis)
            {
                // cas où existe pas
                if (!AFirstAtZero && !System.IO.File.Exists(ABaseFileName))
                    return ABaseFileName;

                // sinon chercher un libre
                Counter = 0;
                for (; ; )
                {
                    string Str = IOUtils.GetDirectory(ABaseFileName)+"\\"+
                        System.IO.Path.GetFileNameWithoutExtension(ABaseFileName)+Counter.ToString()+
                        System.IO.Path.GetExtension(ABaseFileName);
                    if (!System.IO.File.Exists(Str))
                        return Str;
                    Counter++;
                }
            }
        }

        /// <summary>
        /// Always numbers the name, even when the base file does not exist.
        /// </summary>
        public static string GetNextFileName(string ABaseFileName)
        {
            return GetNextFileName(ABaseFileName, true);
        }

        /// <summary>
        /// Récupérer le répertoire d'un nom complet de fichier
        /// </summary>
        public static string GetDirectory(string AFilePath)
        {
            if (String.IsNullOrEmpty(AFilePath)) return "";

            // Scans back to the last '\' or '/'. For a\b/c.txt the result is a\b, and a name with
            // no separator yields an empty string.
            int Index = AFilePath.Length-1;
            while ((Index >= 0) && (AFilePath[Index] != '\\') && (AFilePath[Index] != '/'))
                Index--;
            if (Index >= 0)
                return AFilePath.Remove(Index);
            return "";
        }

        /// <summary>
        /// Récupérer le nom de fichier complet sans le répertoire 
        /// </summary>
        public static string GetFileName(string AFilePath)
        {
            if (String.IsNullOrEmpty(AFilePath)) return "";

            // Same backward scan as GetDirectory. a\b/c.txt gives c.txt, and a name with no
            // separator is returned whole.
            int Index = AFilePath.Length-1;
            while ((Index >= 0) && (AFilePath[Index] != '\\') && (AFilePath[Index] != '/'))
                Index--;
            if (Index >= 0)
                return AFilePath.Substring(Index+1);
            return AFilePath;
        }

        /// <summary>
        /// Récupérer le répertoire avec les invalides remplacés par '_'
        /// </summary>
        public static string GetValidDirName(string ADirName)
        {
            // Only characters in GetInvalidPathChars are replaced, so separators survive. The
            // whole string is processed, not just its last part.
            char[] InvChars = Path.GetInvalidPathChars();
            StringBuilder st = new StringBuilder();

            foreach (char spec in ADirName)
            {
                if (InvChars.Contains(spec))
                    st.Append('_');
                else
                    st.Append(spec);
            }
            return st.ToString();
        }

        /// <summary>
        /// Récupérer le nom complet de fichier avec les invalides remplacés par '_'
        /// </summary>
        public static string GetValidFileName(string AFileName)
        {
            // Unlike GetValidDirName, this drops the directory part first, so the result is only
            // the sanitized final name.
            string FileName = GetFileName(AFileName);
            char[] InvChars = System.IO.Path.GetInvalidFileNameChars();
            StringBuilder st = new StringBuilder();
            foreach (char spec in FileName)
            {
                if (InvChars.Contains(spec))
                    st.Append("_");
                else
                    st.Append(spec);
            }
            return st.ToString();
        }

        public static bool IsDirectoryRoot(string ADirectory)
        {
            string lPath = ADirectory;
            if (String.IsNullOrEmpty(lPath) || (lPath.IndexOf(System.IO.Path.VolumeSeparatorChar) < 0))
                return false;
            while ((lPath.EndsWith("/")) || (lPath.EndsWith(@"\")))
                lPath = lPath.Remove(lPath.Length - 1);
            lPath = lPath + "\\";
            return String.Compare(System.IO.Path.GetPathRoot(lPath), lPath, true) == 0;
        }

        /// <summary>
        /// Efface un repertoire (la racine est interdite)
        /// </summary>
        public static bool DeleteDirectory(string ADirectory)
        {
            return DeleteDirectory(ADirectory, false);
        }

        public static bool DeleteDirectory(string ADirectory, bool ANoException)
        {
            // Empty input and volume roots are refused with false before the disk is touched.
            if (String.IsNullOrEmpty(ADirectory) || IsDirectoryRoot(ADirectory))
                return false;

            if (System.IO.Directory.Exists(ADirectory))
            {
                try
                {
                    // Recursive delete. Only IOException is caught, and it becomes false only when
                    // ANoException is set; other exceptions propagate.
                    System.IO.Directory.Delete(ADirectory, true);
                    return true;
                }
                catch (IOException)
                {
                    if (!ANoException)
                        throw;
                    return false;
                }
            }

            // pas d'échec si n'existe pas
            return false;
        }

        public static void CreateDirectory(string ADirectory, bool DeleteFirst = false)
        {
            // Roots are skipped silently: they are neither deleted nor created.
            if (IsDirectoryRoot(ADirectory)) return;

            if (DeleteFirst)
                DeleteDirectory(ADirectory);

            System.IO.Directory.CreateDirectory(ADirectory);
        }

        public static string GetNextDirName(string ADirectory)
        {
            lock (lockThis)
            {
                // Numbering starts at 1 and is appended with no separator: C:\tmp\run gives
                // C:\tmp\run1, then run2.
                int NumDir = 1;
                while (System.IO.Directory.Exists(ADirectory + NumDir.ToString()))
                    NumDir++;
                return ADirectory + NumDir.ToString();
            }
        }

        public static byte[] FileToBytes(string AFileName)
        {
            using (FileStream fs = new FileStream(AFileName, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    // Reads the whole file in one call, sized from the stream length.
                    byte[] Res = reader.ReadBytes((int)fs.Length);
                    reader.Close();
                    return Res;
                }
            }
        }

        public static void SaveBytesToFile(string AFileName, byte[] Buffer)
        {
            // FileMode.Create truncates an existing file before the buffer is written.
            using (FileStream fs = new FileStream(AFileName, FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    writer.Write(Buffer);
                    writer.Flush();
                    writer.Close();
                }
            }
        }
        
        public static bool IsXLSXorM(string AFilePath)
        {
            // Extensions are compared case-insensitively through GetExtension, so Book.XLSM
            // matches. .xls does not match .xlsx.
            string Ext = Path.GetExtension(AFilePath);
            return (String.Compare(Ext, ".xlsx", true) == 0) || (String.Compare(Ext, ".xlsm", true) == 0);
        }

        public static bool IsXLSM(string AFilePath)
        {
            return String.Compare(Path.GetExtension(AFilePath), ".xlsm", true) == 0;
        }

        public static bool IsXLS(string AFilePath)
        {
            return String.Compare(Path.GetExtension(AFilePath), ".xls", true) == 0;
        }

        public static bool IsQST(string AFilePath)
        {
            return String.Compare(Path.GetExtension(AFilePath), ".qstx", true) == 0;
        }

        public static bool IsOldQST(string AFilePath)
        {
            return String.Compare(Path.GetExtension(AFilePath), ".qst", true) == 0;
        }

    }

}
