using System;
using System.IO;
using Microsoft.Win32;

// Interfaces which tell what a mail account can do, and constants shared by mail accounts

namespace Soldebex.GT.Processes
{
/// <summary>Marks a mail account which can be used to send emails</summary>
public interface IMailSender
{
} // interface IMailSender

/// <summary>Marks a mail account which can be used to retrieve emails (polling)</summary>
public interface IMailRetriever
{
} // interface IMailRetriever

/// <summary>Constants and defaults shared by mail accounts</summary>
public static class GTMailConsts
{
  // Registry keys written by the Lotus (IBM, HCL) Notes installer, 64 bits view then 32 bits view
  private static readonly String[] NOTES_REG_KEYS = new String[]
  {
    @"SOFTWARE\Lotus\Notes",
    @"SOFTWARE\Wow6432Node\Lotus\Notes",
  };
  private const String NOTES_REG_PATH = "Path";   // Value which holds the Notes program directory
  private const String NOTES_DLL      = "nnotes.dll";

  /// <summary>
  /// Returns the Lotus Notes program directory (the one which holds nnotes.dll, and vim32.dll for Vim), 
  /// as registered by the Notes installer, without trailing backslash. 
  /// Returns an empty string when Notes is not installed on this machine: the user must then choose the directory.
  /// </summary>
  public static String GetNotesPath()
  {
    String Result = ReadNotesPath(Registry.LocalMachine);
    if(String.IsNullOrEmpty(Result))
      Result = ReadNotesPath(Registry.CurrentUser);
    return Result;
  }

  /// <summary>
  /// Reads the Notes directory under ARoot : the first registered one which holds nnotes.dll, 
  /// else the first registered one, else ""
  /// </summary>
  private static String ReadNotesPath(RegistryKey ARoot)
  {
    String FirstDir = "";
    foreach(String KeyName in NOTES_REG_KEYS)
    {
      try
      {
        using(RegistryKey Key = ARoot.OpenSubKey(KeyName, false))
        {
          if(Key == null)
            continue;
          String Dir = Convert.ToString(Key.GetValue(NOTES_REG_PATH));
          if(String.IsNullOrEmpty(Dir))
            continue;
          Dir = Dir.Trim().TrimEnd('\\', '/');
          if(File.Exists(Dir + "\\" + NOTES_DLL))
            return Dir;
          if(String.IsNullOrEmpty(FirstDir))
            FirstDir = Dir;
        }
      }
      catch(Exception)
      {
        // No access to registry : this key is skipped
      }
    }
    return FirstDir;
  }
} // class GTMailConsts

} // namespace
