/*
 * Creates a TestScripts table for a DSystem with name and content columns, pre-filled with three
 * rows of empty strings.
 */
using System;
using System.Data;

namespace RalveLin
{
	public class DTestScripts
	{
		private DSystem FSystem;

		public DataTable tblTestScripts;

		public DSystem System
		{
			get
			{
				return FSystem;
			}
		}

		public DTestScripts(DSystem System)
		{
			this.FSystem = System;

			tblTestScripts = new DataTable("TestScripts");
			tblTestScripts.Columns.Add("TestScriptName", Type.GetType("System.String"));
			tblTestScripts.Columns.Add("TestScriptContent", Type.GetType("System.String"));

			// Exactly three slots; AcceptChanges afterwards marks them Unchanged, so only later
			// edits count as modifications.
			for (int i = 0; i < 3; i++)
			{
				DataRow dataRow = tblTestScripts.NewRow();
				dataRow.BeginEdit();
				dataRow["TestScriptName"] = "";
				dataRow["TestScriptContent"] = "";

				dataRow.EndEdit();
				tblTestScripts.Rows.Add(dataRow);
			}

			tblTestScripts.AcceptChanges();
		}
	}
}
