namespace CSharpForIP
{
  /// <summary>
  /// The file formats of a trace report (TraceWrap.CreateReport).
  /// </summary>
  public enum ReportFileFormat
  {
    PDF,
    Word,
    Excel
  }
}
