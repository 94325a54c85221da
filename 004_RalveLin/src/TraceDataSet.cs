/*
 * Holds a trace's data in three parts: a DataSet that exposes the first row of its traceProperties
 * table as typed properties, a counter that splits elapsed milliseconds into minute, second and
 * millisecond parts for CTool.GetTimeFormatForTrace, and a holder for the current and last trace
 * mode. The holder reads and writes the last mode as Name/Value rows of a DataTable, keyed by the
 * Name column.
 */
using System;
using System.Data;


namespace RalveLin
{
    public class TraceDataSet : System.Data.DataSet
    {
        bool HasPropertyRow()
        {
            return Tables["traceProperties"] != null && Tables["traceProperties"].Rows.Count > 0;
        }

        /// <summary>
        /// Row[0] of table "traceProperties", null when the table is missing or empty.
        /// </summary>
        public DataRow PropertyRow { get {
                // Both getters and both setters go through this check, so with no row a read gives
                // null and a write is dropped without error.
                if (!HasPropertyRow())
                {
                    return null;
                }
                return Tables["traceProperties"].Rows[0];
            }
        }

        /// <summary>
        /// Read/Write property handling the column "SelectedTraceType", null when there is no property row or no value.
        /// </summary>
        public string SelectedTraceType { 
            get { 
                if (PropertyRow != null)
                { return PropertyRow["SelectedTraceType"] as string; }
                return null;
            } 
            set {
                if (PropertyRow != null)
                {  PropertyRow["SelectedTraceType"] = value; }
            } 
        }

        /// <summary>
        /// Read/Write property handling the column "LastTraceUploadTimeStampUtc", null when there is no property row or no value.
        /// </summary>
        public DateTime? LastTraceUploadTimeStampUtc{
            get {
                var propertyValue = PropertyRow?["LastTraceUploadTimeStampUtc"];
                // An unset column in a DataRow holds DBNull.Value rather than null, so both must
                // be treated as no value.
                if (propertyValue == null || propertyValue == DBNull.Value)
                    return null;
                return CTool.FromIsoDateTimeUtc(propertyValue);
                }
            set {
                if (PropertyRow != null)
                    PropertyRow["LastTraceUploadTimestampUtc"] = CTool.ToIsoDateTimeUtc( value);
            } 
        }
    }


    public class TraceInterval
    {
        decimal Ms;
    
        public void Reset()
        {
            Ms = 0;
        }
        public string Next(float IntervalMs,out decimal timeInMs)
        {
            decimal Interval = (decimal)IntervalMs;

            // The step is split into whole minutes, whole seconds and the remaining milliseconds.
            // For example, Ms = 125500 gives m = 2, s = floor(5500 / 1000) = 5 and ms = 500.
            int m = Convert.ToInt32(Math.Floor(Ms / 60000));
            int s = Convert.ToInt32(Math.Floor((Ms - m * 60000) / 1000));
            decimal ms = Ms - m * 60000 - s * 1000;
            // The value reported is the start of this step, taken before Ms advances, so the first
            // call after Reset yields 0.
            timeInMs = Ms;

            Ms += Interval;

            return CTool.GetTimeFormatForTrace(m, s, ms);
        }
    }


    public class TraceMode
    {
        public DTrace DTrace;

        public TraceModes TraceModes;
        public TraceModes LastTraceMode;
        public TraceMode(DTrace DTrace)
        {
            this.DTrace = DTrace;
            TraceModes = TraceModes.None;

            LastTraceMode = TraceModes.None;
        }
        public static TraceMode Copy(TraceMode Original)
        {
            // Only TraceModes is copied, so the copy's LastTraceMode keeps the None set by the
            // constructor.
            TraceMode New = new TraceMode(Original.DTrace);

            lock (New)
            {
                New.TraceModes = Original.TraceModes;
            }

            return New;
        }

        string Get(DataTable tbl, string Name)
        {
            int i = CTool.Locate(tbl, "Name", Name);
            if (i >= 0)
            {
                return CTool.ToString(tbl.Rows[i]["Value"]);
            }
            return "";
        }
        void Set(DataTable tbl, string Name, string Value)
        {
            // Each call appends a new row with this control's ID instead of updating an existing
            // one. AcceptChanges then marks the row as unchanged.
            DataRow row = tbl.NewRow();
            row.BeginEdit();
            row["ControlID"] = DTrace.ID;
            row["Name"] = Name;
            row["Value"] = Value;
            row.EndEdit();
            tbl.Rows.Add(row);
            tbl.AcceptChanges();
        }

        public void OpenFromXml(DataTable tbl)
        {
            string value = Get(tbl, "LastTraceMode");
            // An empty string means no row was found. Enum.Parse throws if the stored text is not
            // a TraceModes name.
            if (value != "") { LastTraceMode = (TraceModes)Enum.Parse(typeof(TraceModes), value); }
        }
        public void SaveToXml(DataTable tbl)
        {
            Set(tbl, "LastTraceMode", LastTraceMode.ToString());
        }
    }
}
