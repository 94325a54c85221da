/*
 * Builds a one-row TestSpecifications table for a DSystem that describes a test, its target and
 * its setup. The single row is filled with empty strings, TypeID 0 and the current time and then
 * accepted, so callers can read and write Rows[0] straight away without adding a row first.
 * bDeviceXmlLoaded is a separate flag kept beside the table.
 */
using System;
using System.Xml.Serialization;
using System.Data;

namespace RalveLin
{
	public class DTestSpecifications
	{
		private DSystem FSystem;

		public DataTable tblTestSpecifications;
		/// <summary>
		/// Starts false; nothing in this class changes it.
		/// </summary>
		public bool bDeviceXmlLoaded = false;

		public DSystem System
		{
			get
			{
				return this.FSystem;
			}
		}

		public DTestSpecifications(DSystem System)
		{
			this.FSystem = System;

			tblTestSpecifications = new DataTable("TestSpecifications");
			tblTestSpecifications.Columns.Add("TestReferenceNum", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("TestDescription", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("Module", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("Type", Type.GetType("System.String"));
			// TypeID is the only Int32 column and DateTimeOfTest the only DateTime column; all
			// other columns hold strings.
			tblTestSpecifications.Columns.Add("TypeID", Type.GetType("System.Int32"));
			tblTestSpecifications.Columns.Add("TestCriteria", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("Project", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("DeviceXML", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("DeviceXmlPath", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("Product", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("ProductComment", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("SWVersion", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("SWVersionComment", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("HWVersion", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("HWVersionComment", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("Controlboard", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("ControlboardRemarks", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("Testbench", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("TestbenchRemarks", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("Motors", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("MotorsRemarks", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("FeedbackSystem", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("FeedbackSystemRemarks", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("Load", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("LoadRemarks", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("Tester", Type.GetType("System.String"));
			tblTestSpecifications.Columns.Add("DateTimeOfTest", Type.GetType("System.DateTime"));

			// Every column gets a value here, so no field of the default row is DBNull and string
			// casts on it succeed.
			DataRow dataRow = tblTestSpecifications.NewRow();

			dataRow.BeginEdit();
			dataRow["TestReferenceNum"] = "";
			dataRow["TestDescription"] = "";
			dataRow["Module"] = "";
			dataRow["Type"] = "";
			dataRow["TypeID"] = 0;
			dataRow["TestCriteria"] = "";
			dataRow["Project"] = "";
			dataRow["DeviceXml"] = "";
			dataRow["DeviceXmlPath"] = "";
			dataRow["Product"] = "";
			dataRow["ProductComment"] = "";
			dataRow["SWVersion"] = "";
			dataRow["SWVersionComment"] = "";
			dataRow["HWVersion"] = "";
			dataRow["HWVersionComment"] = "";
			dataRow["Controlboard"] = "";
			dataRow["ControlboardRemarks"] = "";
			dataRow["Testbench"] = "";
			dataRow["TestbenchRemarks"] = "";
			dataRow["Motors"] = "";
			dataRow["MotorsRemarks"] = "";
			dataRow["FeedbackSystem"] = "";
			dataRow["FeedbackSystemRemarks"] = "";
			dataRow["Load"] = "";
			dataRow["LoadRemarks"] = "";
			dataRow["Tester"] = "";
			// Defaults to the moment this object is constructed, not to any test run, until a
			// caller overwrites it.
			dataRow["DateTimeOfTest"] = DateTime.Now;

			dataRow.EndEdit();
			tblTestSpecifications.Rows.Add(dataRow);

			// Accepting changes leaves the default row Unchanged, so GetChanges on the table
			// reports only edits made later.
			tblTestSpecifications.AcceptChanges();
		}
	}	
}
