/*
 * Sets up four empty DataTables for a DSystem's test results: name and result string pairs, a
 * concluding result string, a trace image, and a legend table describing trace channels. No rows
 * are added, so callers start from empty tables and fill them as needed.
 */
using System;
using System.Data;

namespace RalveLin
{
	public class DTestResults
	{
		private DSystem FSystem;

		public DataTable tblTestResults;
		public DataTable tblConcludingResult;
		public DataTable tblFinalTestResult;
		public DataTable tblFinalTestResultLegend;

		public DSystem System
		{
			get
			{
				return FSystem;
			}
		}

		public DTestResults(DSystem System)
		{
			this.FSystem = System;

			tblTestResults = new DataTable("TestResults");
			tblTestResults.Columns.Add("TestResultName", Type.GetType("System.String"));
			tblTestResults.Columns.Add("TestResultString", Type.GetType("System.String"));

			tblConcludingResult = new DataTable("ConcludingResult");
			tblConcludingResult.Columns.Add("ConcludingResultString", Type.GetType("System.String"));

			tblFinalTestResult = new DataTable("FinalTestResult");
			// TraceImage is the only non-string column in these tables and holds raw image bytes.
			tblFinalTestResult.Columns.Add("TraceImage", Type.GetType("System.Byte[]"));

			tblFinalTestResultLegend = new DataTable("FinalTestResultLegend");
			// Every legend column is typed String, GainPerDiv and Offset included, so their values
			// are kept as text.
			tblFinalTestResultLegend.Columns.Add("ChannelName", Type.GetType("System.String"));
			tblFinalTestResultLegend.Columns.Add("Unit", Type.GetType("System.String"));
			tblFinalTestResultLegend.Columns.Add("DataType", Type.GetType("System.String"));
			tblFinalTestResultLegend.Columns.Add("Representation", Type.GetType("System.String"));
			tblFinalTestResultLegend.Columns.Add("GainPerDiv", Type.GetType("System.String"));
			tblFinalTestResultLegend.Columns.Add("Offset", Type.GetType("System.String"));
			tblFinalTestResultLegend.Columns.Add("Color", Type.GetType("System.String"));
		}
	}
}
