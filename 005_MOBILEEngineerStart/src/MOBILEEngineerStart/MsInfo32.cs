namespace MOBILEEngineerStart
{
  using System.Diagnostics;
  using System.IO;

  /// <summary>Wrapper for the command line tool msinfo32.exe.</summary>
  public static class MsInfo32
  {
    /// <summary>Opens the msinfo32 process and saves its result to a file.</summary>
    /// <param name="result">
    ///   Contains the content of the msinfo32 report file.
    /// </param>
    /// <returns>
    ///   <c>true</c> if the report is not empty. Otherwise <c>false</c>.
    /// </returns>
    public static bool Call(out string result)
    {
      // It is not possible to have msinfo32.exe write its content to a
      // file without a fileextension. So the TempfileName must be saved
      // and renamed by using a txt file extension.
      var tempFilePath = Path.GetTempFileName();
      var tempFilepathWithExtension = Path.ChangeExtension(tempFilePath, ".txt");
      // After the move only the .txt path exists, so that is the one file to delete.
      File.Move(tempFilePath, tempFilepathWithExtension);
      try
      {
        using (var process = new Process())
        {
          process.EnableRaisingEvents = true;
          process.StartInfo.UseShellExecute = false;
          process.StartInfo.FileName = "msinfo32.exe";
          process.StartInfo.CreateNoWindow = true;
          // Quotes keep a temp path with spaces as one argument.
          process.StartInfo.Arguments = "/report \"" + tempFilepathWithExtension + "\"";
          process.StartInfo.WorkingDirectory =
            Path.GetDirectoryName(tempFilepathWithExtension) ?? string.Empty;

          process.Start();
          // Blocks the caller until msinfo32 exits, so the report is read only once it is written.
          process.WaitForExit();

          result = File.ReadAllText(tempFilepathWithExtension);
          return !string.IsNullOrEmpty(result);
        }
      }
      finally
      {
        // Runs even if starting or reading throws, so the report file is removed.
        File.Delete(tempFilepathWithExtension);
      }
    }
  }
}
