/*
 * Reads an XML device description and turns it into rows of a caller-supplied DataTable: one row
 * for each Object element without SubObjects, or one row per SubObject. It then normalizes data
 * type names, limits, default values, timeouts and access types on every row. Next it compares the
 * new rows with the caller's previous table by index and subindex. For unchanged entries it copies
 * per-entry values back unless defaults are being loaded, and it returns a text report of
 * unchanged, changed, deleted and new entries. Group memberships from the old groups table are
 * re-created in the new groups table, pointing at freshly generated row IDs; two scratch tables on
 * the instance are cleared for each Object element.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml;

namespace RalveLin
{
    /// <summary>
    /// Each instance owns its scratch tables, so one instance processes one document at a time; the
    /// static helpers do the numeric normalization and can also be called on their own.
    /// </summary>
    public class ObjectDictionaryXmlParser
    {
        // Create temporary datatables
        private DataTable tblObject;
        /// <summary>
        /// tblObject above holds exactly one row, for the Object element being processed;
        /// tblSubobject holds one row per SubObject child of that Object, in document order. Both
        /// are cleared at the start of each Object element.
        /// </summary>
        private DataTable tblSubobject;

        /// <summary>
        /// These names are used both as XML attribute names, matched case-sensitively by
        /// GetNamedItem, and as tblTable column names for copying, so an attribute not listed here
        /// is never read. "name" is special-cased later and lands in nameIndex.
        /// </summary>
        private static string[] objectAttr = new string[] {"sysLabel", "subNumber", "objectType", "name",
            "lowLimit", "length", "index", "highLimit", "defaultValue", "dataType", "callback",
			"compactSubObj", "accessType", "PDOmapping", "Description", "scalingRef", "cat",
			"timeOutAtBegin", "timeOutAtEnd", "timeOut", "helpTopic", "fileType"};

        /// <summary>
        /// The SubObject list has subIndex instead of index because a SubObject inherits its
        /// Object's index; "name" from this list lands in nameSubindex.
        /// </summary>
        private static string[] subobjectAttr = new string[] {"sysLabel", "subIndex", "scalingRef", "objectType",
            "name", "lowLimit", "length", "highLimit", "defaultValue", "dataType", "callback",
			"accessType", "PDOmapping", "Description", "cat", "timeOutAtBegin", "timeOutAtEnd", "timeOut",
			"helpTopic", "fileType"};


        //---------------------------------------------------------------
        // Constructor
        //---------------------------------------------------------------
        public ObjectDictionaryXmlParser()
        {
            // Create tblObject
            tblObject = new DataTable();
            for (int i = 0; i < objectAttr.Length; i++)
            {
                // Every column is a string, so attribute text is stored verbatim and only
                // interpreted later; an attribute absent from the element leaves its cell DBNull.
                tblObject.Columns.Add(objectAttr[i], Type.GetType("System.String"));
            }

            // Create tblSubobject
            tblSubobject = new DataTable();
            for (int i = 0; i < subobjectAttr.Length; i++)
            {
                tblSubobject.Columns.Add(subobjectAttr[i], Type.GetType("System.String"));
            }
        }

        //---------------------------------------------------------------
        // Parse Xml file
        //---------------------------------------------------------------        
        public string ParseXMLFile(string xmlData, DataTable oldTblTable, DataTable tblTable, DataTable oldGroups, DataTable newGroups, bool isLoadDefaultValues, List<string> helpFiles)
        {
            XmlDocument XmlD;

            // Open document
            XmlD = new XmlDocument();
            // LoadXml throws XmlException on malformed text; it is not caught here, so the caller
            // sees it before any table is touched.
            XmlD.LoadXml(xmlData);

            // Both entry points share the core, so a caller holding an already loaded XmlDocument
            // can skip the string parsing.
            return ParseXMLDocCore(XmlD, oldTblTable, tblTable, oldGroups, newGroups, isLoadDefaultValues, helpFiles);
        }

        //---------------------------------------------------------------
        // Parse Xml document (core)
        //---------------------------------------------------------------
        public string ParseXMLDocCore(XmlDocument XmlD, DataTable oldTblTable, DataTable tblTable, DataTable oldGroups, DataTable newGroups, bool isLoadDefaultValues, List<string> helpFiles)
        {
            // Right after these locals, isLoadDefaultValues is forced true when oldTblTable has no
            // rows: with nothing to compare against, every entry keeps its freshly computed
            // default, and the report says so.
            XmlNode XmlObjectList;
            XmlNode XmlObject;
            XmlNode XmlObSub;
            XmlNode oAttr;
            DataRow newRow;

            // this set value will be used for inconsistency checking after upgrade
            isLoadDefaultValues |= (oldTblTable.Rows.Count == 0);

            // Check if SAG Xml file
            XmlObjectList = XmlD.SelectSingleNode("/Device/ApplicationLayers/ObjectList");
            // Without /Device/ApplicationLayers/ObjectList the document is rejected before any row
            // is added to tblTable or newGroups and before helpFiles is touched.
            if (XmlObjectList == null)
                throw new Exception("Not SAG Xml file!");
            // Help file names are appended to the caller's list rather than replacing it. Any
            // failure while reading them is swallowed, so a broken help list does not stop the
            // parse.
            try
            {
                XmlNode XmlHelpList = XmlD.SelectSingleNode("/Device/ApplicationLayers/helpFileList");
                if (XmlHelpList != null)
                    for (int i = 0; i < XmlHelpList.ChildNodes.Count; i++)
                        helpFiles.Add(XmlHelpList.ChildNodes[i].InnerText);
            }
            catch { }


            //------------------------------
            // Start parsing
            //------------------------------
            // Go through every Object element in ObjectList element
            for (int i = 0; i < XmlObjectList.ChildNodes.Count; i++)
            {
                // Child nodes of ObjectList include whitespace, text and comment nodes whose
                // Attributes is null, and the next line skips them. Any element, whatever its
                // name, is treated as an Object.
                XmlObject = XmlObjectList.ChildNodes[i];
                if (XmlObject.Attributes != null)
                {
                    //----------------------
                    // Object element
                    //----------------------
                    tblObject.Clear();
                    // The single row at position 0 carries the Object's attributes for the rest of
                    // this iteration; all later code in the loop addresses it as Rows[0].
                    tblObject.Rows.Add(tblObject.NewRow());
                    tblObject.Rows[0].BeginEdit();

                    // Only attributes that have a matching column are copied; extra attributes are
                    // ignored and missing ones stay DBNull.
                    for (int j = 0; j < tblObject.Columns.Count; j++)
                        if ((oAttr = XmlObject.Attributes.GetNamedItem(tblObject.Columns[j].ColumnName)) != null)
                            tblObject.Rows[0][tblObject.Columns[j].ColumnName] = oAttr.Value;

                    tblObject.Rows[0].EndEdit();
                    tblObject.AcceptChanges();


                    //----------------------
                    // SubObject elements
                    //----------------------
                    tblSubobject.Clear();
                    // subobnr is the position of the row just appended to tblSubobject. It stays
                    // in step with Rows.Count because, after the Clear above, rows are only ever
                    // appended.
                    int subobnr = 0;

                    for (int j = 0; j < XmlObject.ChildNodes.Count; j++)
                    {
                        // Handle SubObject elements
                        XmlObSub = XmlObject.ChildNodes[j];
                        // Only element children named SubObject become rows; other children are
                        // skipped here, and a Description child of the Object is handled further
                        // down.
                        if (XmlObSub.Name == "SubObject" && XmlObSub.Attributes != null)
                        {
                            tblSubobject.Rows.Add(tblSubobject.NewRow());
                            tblSubobject.Rows[subobnr].BeginEdit();

                            for (int k = 0; k < tblSubobject.Columns.Count; k++)
                                if ((oAttr = XmlObSub.Attributes.GetNamedItem(tblSubobject.Columns[k].ColumnName)) != null)
                                    tblSubobject.Rows[subobnr][tblSubobject.Columns[k].ColumnName] = oAttr.Value;

                            // Handle Description element
                            for (int k = 0; k < XmlObSub.ChildNodes.Count; k++)
                            {
                                XmlNode childNode = XmlObSub.ChildNodes[k];
                                // A Description child element overrides the SubObject's
                                // Description attribute; when there are several such children, the
                                // last one wins.
                                if (childNode.Name == "Description")
                                    tblSubobject.Rows[subobnr]["Description"] = CTool.ReplaceLFCharacter(childNode.InnerText);
                            }

                            tblSubobject.Rows[subobnr].EndEdit();
                            subobnr++;
                        }

                        // Handle Description element
                        if (XmlObSub.Name == "Description")
                        {
                            // The Object's Description child element overwrites the attribute
                            // value copied earlier, the same rule as for SubObjects.
                            tblObject.Rows[0].BeginEdit();
                            tblObject.Rows[0]["Description"] = CTool.ReplaceLFCharacter(XmlObSub.InnerText);
                            tblObject.Rows[0].EndEdit();
                            tblObject.AcceptChanges();
                        }
                    }

                    // Accepting marks the SubObject rows as unchanged; the copy below reads them
                    // by position.
                    tblSubobject.AcceptChanges();


                    //----------------------
                    // Copy data to tblTable
                    //----------------------
                    if (tblSubobject.Rows.Count == 0)
                    {
                        // Both sides of each comparison are uppercased, so "0x1a00" and "0X1A00"
                        // count as the same index. "0x00" uppercased is "0X00", which also matches
                        // a stored "0x00".
                        string index = tblObject.Rows[0]["index"].ToString().ToUpper();
                        string subIndex = "0x00".ToUpper();
                        for (int row = 0; row < tblTable.Rows.Count; row++)
                        {
                            if ((tblTable.Rows[row]["index"].ToString().ToUpper() == index)
                                    && (tblTable.Rows[row]["subIndex"].ToString().ToUpper() == subIndex))
                            {
                                // The check runs against tblTable as it grows. It therefore
                                // catches a repeated index/subindex within the document and also a
                                // clash with any rows the table already held before the call.
                                throw new MultipleRowsException(tblObject.Rows[0]["index"].ToString(), "0x00");
                            }
                        }

                        // Set values if subObject doesn't exist.
                        newRow = tblTable.NewRow();
                        newRow.BeginEdit();
                        // Each new row gets a fresh uppercase GUID as its RowID. Group rows point
                        // at this key, so it must be set before the group copy below.
                        newRow["RowID"] = Guid.NewGuid().ToString().ToUpper();
                        for (int k = 0; k < tblObject.Columns.Count; k++)
                        {
                            // The Object's name goes to nameIndex rather than name, because name
                            // is composed later from nameIndex and nameSubindex. Other attributes
                            // are copied only when tblTable has a column of that name.
                            if (tblObject.Columns[k].ColumnName.ToUpper() != "NAME")
                            {
                                if (tblTable.Columns.Contains(tblObject.Columns[k].ColumnName))
                                    newRow[tblObject.Columns[k].ColumnName] = tblObject.Rows[0][tblObject.Columns[k].ColumnName];
                            }
                            else
                                newRow["nameIndex"] = tblObject.Rows[0][tblObject.Columns[k].ColumnName];

                        }
                        // An Object without SubObjects is stored as subindex 0x00. DataRow lookups
                        // by name fall back to case-insensitive matching when no exact match
                        // exists, which is how "subindex", "RowId" and "RowID" reach their
                        // columns.
                        newRow["subindex"] = "0x00";
                        newRow.EndEdit();
                        tblTable.Rows.Add(newRow);

                        // Add PDO group if exist
                        for (int row = 0; row < oldGroups.Rows.Count; row++)
                        {
                            // Every old group row for this index/subindex yields a new group row
                            // in newGroups that points at the new RowID. This is how group
                            // memberships survive the reload even though row IDs change.
                            if ((oldGroups.Rows[row]["index"].ToString().ToUpper() == index)
                                    && (oldGroups.Rows[row]["subIndex"].ToString().ToUpper() == subIndex))
                            {
                                DataRow groupRow = newGroups.NewRow();
                                groupRow["DeviceId"] = oldGroups.Rows[row]["DeviceId"];
                                groupRow["GroupName"] = oldGroups.Rows[row]["GroupName"];
                                groupRow["RowId"] = newRow["RowId"];
                                newGroups.Rows.Add(groupRow);

                                // Accepting the new group row marks it as unchanged right away.
                                newGroups.Rows[newGroups.Rows.Count - 1].AcceptChanges();
                            }
                        }
                    }				// If SubObject exist
                    else
                    {
                        // With SubObjects present, each one becomes its own row: the Object's
                        // attributes overlaid with the SubObject's.
                        for (int subi = 0; subi < tblSubobject.Rows.Count; subi++)
                        {
                            string index = tblObject.Rows[0]["index"].ToString().ToUpper();
                            // "subindex" reaches the subIndex column by case-insensitive lookup;
                            // an absent subIndex attribute gives an empty string here.
                            string subIndex = tblSubobject.Rows[subi]["subindex"].ToString().ToUpper();

                            for (int row = 0; row < tblTable.Rows.Count; row++)
                            {
                                if ((tblTable.Rows[row]["index"].ToString().ToUpper() == index)
                                        && (tblTable.Rows[row]["subIndex"].ToString().ToUpper() == subIndex))
                                {
                                    // Same duplicate rule as in the branch above, using the
                                    // SubObject's subIndex text.
                                    throw new MultipleRowsException(tblObject.Rows[0]["index"].ToString(), tblSubobject.Rows[subi]["subIndex"].ToString());
                                }
                            }

                            newRow = tblTable.NewRow();
                            newRow.BeginEdit();
                            newRow["RowID"] = Guid.NewGuid().ToString().ToUpper();

                            // Transfer Object element data	
                            for (int k = 0; k < tblObject.Columns.Count; k++)
                            {
                                if (tblObject.Columns[k].ColumnName.ToUpper() != "NAME")
                                {
                                    if (tblTable.Columns.Contains(tblObject.Columns[k].ColumnName))
                                        newRow[tblObject.Columns[k].ColumnName] = tblObject.Rows[0][tblObject.Columns[k].ColumnName];
                                }
                                else
                                    newRow["nameIndex"] = tblObject.Rows[0][tblObject.Columns[k].ColumnName];
                            }

                            // Transfer SubObject element data; attributes the SubObject leaves out keep
                            // the Object's values
                            for (int k = 0; k < tblSubobject.Columns.Count; k++)
                            {
                                // The Object's values were copied first, so this overlay only
                                // replaces them where the SubObject sets a value. Example: an
                                // Object with dataType UNSIGNED8 and a SubObject without a
                                // dataType attribute yields UNSIGNED8, while a SubObject with
                                // dataType INTEGER16 overrides it.
                                if (tblSubobject.Columns[k].ColumnName.ToUpper() != "NAME")
                                {
                                    // Skipping DBNull cells is how an attribute the SubObject
                                    // leaves out keeps the Object's value. The SubObject's name is
                                    // written to nameSubindex even when it is DBNull.
                                    if (tblTable.Columns.Contains(tblSubobject.Columns[k].ColumnName) && tblSubobject.Rows[subi][k] != DBNull.Value)
                                        newRow[tblSubobject.Columns[k].ColumnName] = tblSubobject.Rows[subi][tblSubobject.Columns[k].ColumnName];
                                }
                                else
                                    newRow["nameSubindex"] = tblSubobject.Rows[subi][tblSubobject.Columns[k].ColumnName];
                            }

                            newRow.EndEdit();
                            tblTable.Rows.Add(newRow);

                            // Add PDO group if exit
                            for (int row = 0; row < oldGroups.Rows.Count; row++)
                            {
                                if ((oldGroups.Rows[row]["index"].ToString().ToUpper() == index)
                                        && (oldGroups.Rows[row]["subIndex"].ToString().ToUpper() == subIndex))
                                {
                                    DataRow groupRow = newGroups.NewRow();
                                    groupRow["DeviceId"] = oldGroups.Rows[row]["DeviceId"];
                                    groupRow["GroupName"] = oldGroups.Rows[row]["GroupName"];
                                    groupRow["RowId"] = newRow["RowId"];
                                    newGroups.Rows.Add(groupRow);

                                    newGroups.Rows[newGroups.Rows.Count - 1].AcceptChanges();
                                }
                            }
                        }
                    }
                }
            }
            // From here on every row of tblTable exists and is processed in place; accepting
            // changes first makes the following edits start from an unchanged state.
            tblTable.AcceptChanges();

            for (int i = 0; i < tblTable.Rows.Count; i++)
            {
                tblTable.Rows[i].BeginEdit();
                // The display name joins both parts when the subindex part is non-empty. Example:
                // nameIndex "Status" with nameSubindex "Word 1" gives "Status : Word 1"; with
                // nameSubindex empty or DBNull, the name is just "Status".
                if (CTool.ToString(tblTable.Rows[i]["nameSubindex"]) == "")
                {
                    tblTable.Rows[i]["name"] = tblTable.Rows[i]["nameIndex"];
                }
                else
                {
                    tblTable.Rows[i]["name"] = CTool.ToString(tblTable.Rows[i]["nameIndex"]) +
                        " : " + CTool.ToString(tblTable.Rows[i]["nameSubindex"]);
                }
                tblTable.Rows[i].EndEdit();
            }

            for (int i = 0; i < tblTable.Rows.Count; i++)
            {
                tblTable.Rows[i].BeginEdit();
                // The long INTEGERn spellings are mapped to the INTn names so that Enum.Parse
                // below accepts them. The stored text is uppercased before matching, so
                // "integer16" also becomes "INT16"; other names are left untouched.
                if (CTool.ToString(tblTable.Rows[i]["DataType"]).ToUpper() == "INTEGER8")
                {
                    tblTable.Rows[i]["DataType"] = "INT8";
                }
                if (CTool.ToString(tblTable.Rows[i]["DataType"]).ToUpper() == "INTEGER16")
                {
                    tblTable.Rows[i]["DataType"] = "INT16";
                }
                if (CTool.ToString(tblTable.Rows[i]["DataType"]).ToUpper() == "INTEGER32")
                {
                    tblTable.Rows[i]["DataType"] = "INT32";
                }
                if (CTool.ToString(tblTable.Rows[i]["DataType"]).ToUpper() == "INTEGER64")
                {
                    tblTable.Rows[i]["DataType"] = "INT64";
                }
                tblTable.Rows[i].EndEdit();
            }

            for (int i = 0; i < tblTable.Rows.Count; i++)
            {
                try
                {
                    // Enum.Parse is case-sensitive here, so the data type text must match an
                    // ODDataType name exactly. Any failure in this row, including an unknown type,
                    // is rethrown below with the row's index and subindex, and that aborts the
                    // whole parse.
                    var objDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(tblTable.Rows[i]["DataType"]));
                    string objLowLimit = CTool.ToString(tblTable.Rows[i]["lowLimit"]);
                    string objHighLimit = CTool.ToString(tblTable.Rows[i]["highLimit"]);

                    tblTable.Rows[i].BeginEdit();
                    float floatValue;

                    // Types for which OD.isNumeric holds get their limits checked and their
                    // default value parsed into value and valuerep; all other types copy
                    // defaultvalue through unchanged.
                    if (OD.isNumeric(objDataType))
                    {
                        string defValue = CTool.ToString(tblTable.Rows[i]["defaultvalue"]);

                        switch (objDataType)
                        {
                            // REAL32, REAL64 and UNSIGNED64 have their own handlers, and every
                            // other numeric type goes through the Int64-based integer handler.
                            // Each handler writes lowLimit, highLimit and their Rep columns for
                            // row i before the default value is parsed.
                            case ODDataType.REAL32:
                                CheckAndSetLowHighLimitREAL32(tblTable, i, objDataType, ref objLowLimit, ref objHighLimit);
                                tblTable.Rows[i]["value"] = CTool.ToString(GetReal32DefaultValue(defValue));
                                tblTable.Rows[i]["valuerep"] = tblTable.Rows[i]["value"];
                                break;
                            case ODDataType.REAL64:
                                CheckAndSetLowHighLimitREAL64(tblTable, i, objDataType, ref objLowLimit, ref objHighLimit);
                                tblTable.Rows[i]["value"] = CTool.ToString(GetReal64DefaultValue(defValue));
                                tblTable.Rows[i]["valuerep"] = tblTable.Rows[i]["value"];
                                break;
                            case ODDataType.UNSIGNED64:
                                CheckAndSetLowHighLimitUInt64(tblTable, i, objDataType, ref objLowLimit, ref objHighLimit);
                                tblTable.Rows[i]["value"] = CTool.ToString(GetUInt64DefaultValue(objDataType, defValue));
                                tblTable.Rows[i]["valuerep"] = tblTable.Rows[i]["value"];
                                break;
                            default:
                                CheckAndSetLowHighLimitInteger(tblTable, i, objDataType, ref objLowLimit, ref objHighLimit);
                                // The parsed default replaces the text, so an unparsable or
                                // out-of-range default becomes "0".
                                tblTable.Rows[i]["value"] = CTool.ToString(GetIntegerDefaultValue(objDataType, defValue));
                                tblTable.Rows[i]["valuerep"] = tblTable.Rows[i]["value"];
                                break;
                        }

                        // Set representation
                        if (tblTable.Rows[i]["ScalingRef"].ToString() == "")
                        {
                            // An empty ScalingRef selects decimal representation; this includes a
                            // missing one, since DBNull prints as an empty string. Any ScalingRef
                            // text selects scaled.
                            tblTable.Rows[i]["representation"] = Representation.Dec;
                        }
                        else
                        {
                            tblTable.Rows[i]["representation"] = Representation.Scaled;
                        }
                    }
                    else // Not Integer or Real
                    {
                        // Non-numeric types keep the default text as it is, so value and valuerep
                        // equal the file's defaultValue.
                        tblTable.Rows[i]["value"] = tblTable.Rows[i]["defaultvalue"];
                        tblTable.Rows[i]["valuerep"] = tblTable.Rows[i]["value"];
                        tblTable.Rows[i]["representation"] = Representation.Default;

                        if (objDataType == ODDataType.VISIBLE_STRING)
                        {
                            if (tblTable.Rows[i]["lowLimit"].ToString() == "")
                            {
                                // A VISIBLE_STRING without lowLimit gets "0" for both lowLimit and
                                // lowLimitRep. With a lowLimit, the Rep column takes the text read
                                // before the edit began.
                                tblTable.Rows[i]["lowLimit"] = "0";
                                tblTable.Rows[i]["lowLimitRep"] = "0";
                            }
                            else
                            {
                                tblTable.Rows[i]["lowLimitRep"] = objLowLimit;
                            }

                            // -1 marks "no usable length". The parse below fails on empty, DBNull
                            // or non-numeric text and leaves it at -1.
                            int len = -1;

                            try
                            {
                                len = int.Parse(tblTable.Rows[i]["length"].ToString());
                            }
                            catch
                            {
                                //ignore
                            }

                            // Without a usable length, highLimit, its Rep and length all become
                            // "255"; otherwise highLimit copies length. Example: length "32" gives
                            // highLimit "32", while length "" gives length "255". A parsed
                            // negative such as "-4" also takes the 255 path.
                            if (len < 0)
                            {
                                tblTable.Rows[i]["highLimit"] = "255";
                                tblTable.Rows[i]["highLimitRep"] = "255";
                                tblTable.Rows[i]["length"] = "255";
                            }
                            else
                            {
                                tblTable.Rows[i]["highLimit"] = CTool.ToString(len);
                                tblTable.Rows[i]["highLimitRep"] = CTool.ToString(len);
                            }
                        }
                    }
                    // The file's default value is replaced by the normalized value. The comparison
                    // with the old table further down therefore sees normalized text on the new
                    // side.
                    tblTable.Rows[i]["defaultValue"] = tblTable.Rows[i]["value"];
                    tblTable.Rows[i]["defaultValueRep"] = tblTable.Rows[i]["valueRep"];

                    // Update consistency column
                    tblTable.Rows[i]["consistency"] = "Inconsistent";

                    // Check time out of all types
                    // Set default value if timeout is not correct
                    floatValue = 1;

                    // The timeout defaults to 1 when the cell is missing (Convert.ToSingle throws
                    // on DBNull) or is not a number under invariant culture, such as "abc"; "2.5"
                    // parses as 2.5.
                    try
                    {
                        floatValue = Convert.ToSingle(tblTable.Rows[i]["timeout"], CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        // Ignore
                    }

                    tblTable.Rows[i]["timeout"] = CTool.ToString(floatValue);

                    floatValue = 0;

                    // Begin and end timeouts are read only for UNICODE_STRING and VISIBLE_STRING.
                    // Every other type, and any unparsable value, gets 0.
                    try
                    {
                        switch (objDataType)
                        {
                            case ODDataType.UNICODE_STRING:
                            case ODDataType.VISIBLE_STRING:
                            {
                                floatValue = Convert.ToSingle(tblTable.Rows[i]["timeoutatbegin"], CultureInfo.InvariantCulture);
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // Ignore
                    }

                    tblTable.Rows[i]["timeoutatbegin"] = CTool.ToString(floatValue);

                    floatValue = 0;

                    try
                    {
                        switch (objDataType)
                        {
                            case ODDataType.UNICODE_STRING:
                            case ODDataType.VISIBLE_STRING:
                            {
                                floatValue = Convert.ToSingle(tblTable.Rows[i]["timeoutatend"], CultureInfo.InvariantCulture);
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // Ignore
                    }

                    tblTable.Rows[i]["timeoutatend"] = CTool.ToString(floatValue);

                    // An accessType that is not an ODAccessType name, including an empty or
                    // missing one, is replaced with "RO".
                    try
                    {
                        Enum.Parse(typeof(ODAccessType), tblTable.Rows[i]["accessType"].ToString());
                    }
                    catch { tblTable.Rows[i]["accessType"] = ODAccessType.RO.ToString(); }

                    tblTable.Rows[i].EndEdit();
                }
                catch (Exception err)
                {
                    // The wrapping exception carries only the original message, prefixed with the
                    // row's index and subindex, which identifies the offending entry.
                    throw new Exception(
                        string.Format("Index:{0}, SubIndex:{1}\n{2}", tblTable.Rows[i]["index"], tblTable.Rows[i]["subindex"], err.Message));
                }
            }
            // Comparison phase: for each old row, look up the new row with the same index and
            // subindex, compared in lowercase.
            tblTable.AcceptChanges();
            List<string> changedOD = new List<string>();
            List<string> deletedOD = new List<string>();
            // modifiedGroupOD and deletedGroupOD count entries that belong to at least one group,
            // not the number of group memberships.
            int modifiedGroupOD = 0;
            int deletedGroupOD = 0;
            int unChangedRows = 0;
            // The lookup is a nested scan, so its cost grows with the product of the two table
            // sizes; only the first matching new row is used.
            for (int row = 0; row < oldTblTable.Rows.Count; row++)
            {
                string oldIndex = oldTblTable.Rows[row]["index"].ToString().ToLower();
                string oldSubIndex = oldTblTable.Rows[row]["subindex"].ToString().ToLower();
                bool existsInNewTable = false;
                int newRowIndex = -1;
                for (int row2 = 0; row2 < tblTable.Rows.Count; row2++)
                {
                    if (tblTable.Rows[row2]["index"].ToString().ToLower() == oldIndex && tblTable.Rows[row2]["subindex"].ToString().ToLower() == oldSubIndex)
                    {
                        existsInNewTable = true;
                        newRowIndex = row2;
                        break;
                    }
                }
                // ignoreAttrs are per-entry values that are restored from the old row for
                // unchanged entries. attrs are the definition columns whose difference marks an
                // entry as changed. Description is in neither list, so a description-only edit
                // counts as unchanged, as the report states.
                string[] ignoreAttrs = { "errormessage", "consistency", "value", "representation", "valuerep", "lowlimitrep", "highlimitrep" };
                string[] attrs = { "timeout", "accesstype", "datatype", "defaultvalue", "name", "objecttype", "highlimit", "lowlimit", "syslabel", "pdomapping", "scalingref", "nameindex", "namesubindex", "timeoutatbegin", "timeoutatend", "length", "cat", "callback", "helpTopic", "fileType" };
                if (existsInNewTable)
                {
                    bool changed = false;
                    for (int attrIx = 0; attrIx < attrs.Length; attrIx++)
                    {
                        // Values are compared lowercase as text, so "0x1A" and "0x1a" are equal
                        // but "10" and "0xA" differ; the first differing attribute decides.
                        if (oldTblTable.Rows[row][attrs[attrIx]].ToString().ToLower() != tblTable.Rows[newRowIndex][attrs[attrIx]].ToString().ToLower())
                        {
                            changed = true;
                            break;
                        }
                    }

                    if (changed)
                    {
                        // An entry is printed as lowercase index/subindex, a tab, and the old
                        // row's quoted name, e.g. 0x2000/0x01 then "Speed". Using the old name
                        // means a renamed entry shows its previous name.
                        string entryLine = string.Format("{0}/{1}\t\"{2}\"", oldIndex, oldSubIndex, oldTblTable.Rows[row]["name"].ToString());
                        // Group membership is looked up by the old row's RowID, not by index,
                        // because old group rows are tied to row IDs.
                        string oldRowID = oldTblTable.Rows[row]["rowid"].ToString().ToLower();
                        List<string> groups = new List<string>();
                        for (int row2 = 0; row2 < oldGroups.Rows.Count; row2++)
                        {
                            if (oldGroups.Rows[row2]["rowid"].ToString().ToLower() == oldRowID)
                            {
                                groups.Add(oldGroups.Rows[row2]["groupname"].ToString());
                            }
                        }
                        if (groups.Count != 0)
                        {
                            // Group names are appended comma-separated after "In group(s):"; with
                            // groups A and B the suffix reads "In group(s): A, B".
                            entryLine = string.Format("{0}\tIn group(s): {1}", entryLine, groups[0]);
                            modifiedGroupOD++;
                            for (int i = 1; i < groups.Count; i++)
                            {
                                entryLine += string.Format(", {0}", groups[i]);
                            }
                        }
                        changedOD.Add(entryLine);
                    }
                    else
                    {
                        // When defaults are not being loaded, an unchanged entry gets back its old
                        // value, representation, consistency and the other ignored columns,
                        // overwriting what was set above. Changed entries always keep the new
                        // defaults.
                        if (!isLoadDefaultValues)
                        {
                            for (int i = 0; i < ignoreAttrs.Length; i++)
                            {
                                tblTable.Rows[newRowIndex][ignoreAttrs[i]] = oldTblTable.Rows[row][ignoreAttrs[i]];
                            }
                        }
                        unChangedRows++;
                    }

                }
                else
                {
                    // An old row with no counterpart in the new table is reported as deleted, with
                    // its groups listed the same way as for changed rows.
                    string entryLine = string.Format("{0}/{1}\t\"{2}\"", oldIndex, oldSubIndex, oldTblTable.Rows[row]["name"].ToString());
                    string oldRowID = oldTblTable.Rows[row]["rowid"].ToString().ToLower();
                    List<string> groups = new List<string>();
                    for (int row2 = 0; row2 < oldGroups.Rows.Count; row2++)
                    {
                        if (oldGroups.Rows[row2]["rowid"].ToString().ToLower() == oldRowID)
                        {
                            groups.Add(oldGroups.Rows[row2]["groupname"].ToString());
                        }
                    }
                    if (groups.Count != 0)
                    {
                        entryLine = string.Format("{0}\tIn group(s): {1}", entryLine, groups[0]);
                        deletedGroupOD++;
                        for (int i = 1; i < groups.Count; i++)
                        {
                            entryLine += string.Format(", {0}", groups[i]);
                        }
                    }
                    deletedOD.Add(entryLine);
                }
            }
            // Reverse scan: a new row with no old row of the same index and subindex is a new
            // entry, printed with its composed new name.
            List<string> newOD = new List<string>();
            for (int row = 0; row < tblTable.Rows.Count; row++)
            {
                string newIndex = tblTable.Rows[row]["index"].ToString().ToLower();
                string newSubIndex = tblTable.Rows[row]["subindex"].ToString().ToLower();
                string name = tblTable.Rows[row]["name"].ToString();
                bool newEntry = true;
                for (int row2 = 0; row2 < oldTblTable.Rows.Count; row2++)
                {
                    if (oldTblTable.Rows[row2]["index"].ToString().ToLower() == newIndex && oldTblTable.Rows[row2]["subindex"].ToString().ToLower() == newSubIndex)
                    {
                        newEntry = false;
                        break;
                    }
                }

                if (newEntry)
                {
                    newOD.Add(string.Format("{0}/{1}\t\"{2}\"", newIndex, newSubIndex, name));
                }
            }

            // Accepting here makes the values copied back from the old table part of the committed
            // state.
            tblTable.AcceptChanges();
            StringBuilder sb = new StringBuilder();
            sb.Append("\n");
            if (changedOD.Count != 0 || deletedOD.Count != 0 || newOD.Count != 0)
            {

                // In this format string, {0} is a tab and {7} is a leading note when defaults were
                // loaded. {8} ("(value kept)") and {9} ("(set to default value)") are each filled
                // only when defaults were not loaded. Example: defaults not loaded and 5 unchanged
                // rows give "Unchanged entries:", four tabs, 5, a tab and "(value kept)".
                sb.Append(string.Format("Overview\n========\n{7}Unchanged entries:\t\t\t{0}{1}{8}\n(Description changes are not considered)\nChanged entries in total:\t\t{0}{2}{9}\nChanged entries in user-defined group(s):{0}{3}{9}\nDeleted entries in total:\t\t{0}{4}\nDeleted entries from user-defined group(s):{0}{5}\nNew entries:\t\t\t{0}{6}{9}\n",
                    "\t", unChangedRows, changedOD.Count, modifiedGroupOD, deletedOD.Count, deletedGroupOD, newOD.Count,
                    isLoadDefaultValues ? "All entry values are set to default values.\n" : "",
                    isLoadDefaultValues ? "" : "\t(value kept)",
                    isLoadDefaultValues ? "" : "\t(set to default value)"
                    ));

                // changedOD fills the "Changed entries" section.
                if (changedOD.Count != 0)
                {
                    // Each detail section is written only when its list is non-empty, with one
                    // entry per line.
                    sb.Append("\n");
                    sb.Append("Changed entries:\n================" +
                        "\n- Description changes are not considered.\n" +
                        "- For changed entries, values are set to the default.\n" +
                        "- If the name changed, the old name is shown.\n");
                    sb.Append("\n");
                    for (int i = 0; i < changedOD.Count; i++)
                    {
                        sb.Append(string.Format("{0}\n", changedOD[i]));
                    }
                }

                // deletedOD holds the entries missing from the new table and fills the "Deleted
                // entries" section.
                if (deletedOD.Count != 0)
                {
                    sb.Append("\n");
                    sb.Append("Deleted entries:\n================\n");
                    sb.Append("\n");
                    for (int i = 0; i < deletedOD.Count; i++)
                    {
                        sb.Append(string.Format("{0}\n", deletedOD[i]));
                    }
                }
                if (newOD.Count != 0)
                {
                    sb.Append("\n");
                    sb.Append("New entries:\n============\n");
                    sb.Append("\n");
                    for (int i = 0; i < newOD.Count; i++)
                    {
                        sb.Append(string.Format("{0}\n", newOD[i]));
                    }
                }
            }
            else
            {
                // Reached only when no old entry changed or vanished and no new entry appeared;
                // the closing sentence still reflects whether defaults were loaded.
                sb.Append(string.Format("No changes done. (Description changes are not considered)\n{0}",
                    isLoadDefaultValues ? "All entry values are set to default values." : "All entry values are kept."));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Hex text, as judged by CTool.isHexPrefix, has its first two characters dropped and is
        /// converted using the type name. Other text is tried as an integer, then as a number
        /// floored to an integer, so "2.7" gives 2 and "-2.5" gives -3. Any parse failure leaves 0,
        /// and a result outside CTool's range for the type is replaced by 0.
        /// </summary>
        public static long GetIntegerDefaultValue(ODDataType ODDataType, string DefValue)
        {
            long ret = 0;
            try
            {
                if (CTool.isHexPrefix(DefValue))
                    ret = CTool.ToInt64(CTool.HexToDec(DefValue.Remove(0, 2), ODDataType.ToString()));
                else
                {
                    try { ret = CTool.ToInt64(DefValue); }
                    catch { ret = CTool.ToInt64(Math.Floor(CTool.ToDouble(DefValue))); }
                }
            }
            catch (Exception)
            {
                //ignore
            }

            if (ret < CTool.MinValueOfDataType(ODDataType.ToString()) || ret > CTool.MaxValueOfDataType(ODDataType.ToString()))
                ret = 0;

            return ret;
        }
        /// <summary>
        /// Same steps as the integer version, but in UInt64, with the range check against CTool's
        /// UInt64 bounds instead of a per-type range; failures give 0.
        /// </summary>
        public static UInt64 GetUInt64DefaultValue(ODDataType ODDataType, string DefValue)
        {
            UInt64 ret = 0;
            try
            {
                if (CTool.isHexPrefix(DefValue))
                    ret = CTool.ToUInt64(CTool.HexToDec(DefValue.Remove(0, 2), ODDataType.ToString()));
                else
                {
                    try { ret = CTool.ToUInt64(DefValue); }
                    catch { ret = CTool.ToUInt64(Math.Floor(CTool.ToDouble(DefValue))); }
                }
            }
            catch (Exception)
            {
                //ignore
            }

            if (ret < CTool.MinValueOfUInt64() || ret > CTool.MaxValueOfUInt64())
                ret = 0;

            return ret;
        }

        /// <summary>
        /// Unparsable text, including empty text, yields 0.
        /// </summary>
        public static float GetReal32DefaultValue(string DefValue)
        {
            float ret = 0;
            try
            {
                ret = CTool.ToSingle(DefValue);
            }
            catch
            {
                //ignore
            }
            return ret;
        }

        /// <summary>
        /// Same rule as the REAL32 version, in double precision.
        /// </summary>
        public static double GetReal64DefaultValue(string DefValue)
        {
            double ret = 0;
            try
            {
                ret = CTool.ToDouble(DefValue);
            }
            catch
            {
                //ignore
            }
            return ret;
        }

        /// <summary>
        /// Normalizes each limit through its ref parameter and writes the result to both the limit
        /// column and its Rep column of row i. Empty text becomes the type's minimum or maximum,
        /// and hex text is converted using the type name. Decimal text is kept if it parses as
        /// Int64, floored if it parses only as a double, otherwise defaulted. A result outside the
        /// type's range is also defaulted. Example: INT8 lowLimit "-200" becomes "-128", and
        /// highLimit "12.9" becomes "12".
        /// </summary>
        public static void CheckAndSetLowHighLimitInteger(DataTable tblTable, int i, ODDataType ODDataType, ref string LowLimit, ref string HighLimit)
        {
            // LowLimit
            if (LowLimit == "")
            {
                LowLimit = GetDefaultMinValue(ODDataType);
                tblTable.Rows[i]["lowLimit"] = LowLimit;
            }
            else
            {
                if (CTool.isHexPrefix(LowLimit))
                {
                    try { LowLimit = CTool.ToString(CTool.HexToDec(LowLimit.Remove(0, 2), ODDataType.ToString())); }
                    catch { LowLimit = GetDefaultMinValue(ODDataType); }
                }
                else
                {
                    try { CTool.ToInt64(LowLimit); }
                    catch { try { LowLimit = CTool.ToString(CTool.ToInt64(Math.Floor(CTool.ToDouble(LowLimit)))); } catch { LowLimit = GetDefaultMinValue(ODDataType); } }
                }

                // This range check runs after every branch and converts the text once more, so the
                // preceding steps must have left Int64 text.
                if (CTool.ToInt64(LowLimit) < CTool.MinValueOfDataType(ODDataType.ToString()) || CTool.ToInt64(LowLimit) > CTool.MaxValueOfDataType(ODDataType.ToString()))
                    LowLimit = GetDefaultMinValue(ODDataType);

                tblTable.Rows[i]["lowLimit"] = LowLimit;
            }
            tblTable.Rows[i]["lowLimitRep"] = LowLimit;

            // HighLimit
            if (HighLimit == "")
            {
                HighLimit = GetDefaultMaxValue(ODDataType);
                // "HighLimit" and "highLimit" reach the same column through case-insensitive
                // lookup.
                tblTable.Rows[i]["HighLimit"] = HighLimit;
            }
            else
            {
                if (CTool.isHexPrefix(HighLimit))
                {
                    try { HighLimit = CTool.ToString(CTool.HexToDec(HighLimit.Remove(0, 2), ODDataType.ToString())); }
                    catch { HighLimit = GetDefaultMaxValue(ODDataType); }
                }
                else
                {
                    try { CTool.ToInt64(HighLimit); }
                    catch { try { HighLimit = CTool.ToString(CTool.ToInt64(Math.Floor(CTool.ToDouble(HighLimit)))); } catch { HighLimit = GetDefaultMaxValue(ODDataType); } }

                }

                if (CTool.ToInt64(HighLimit) < CTool.MinValueOfDataType(ODDataType.ToString()) || CTool.ToInt64(HighLimit) > CTool.MaxValueOfDataType(ODDataType.ToString()))
                    HighLimit = GetDefaultMaxValue(ODDataType);

                tblTable.Rows[i]["highLimit"] = HighLimit;
            }
            tblTable.Rows[i]["highLimitRep"] = HighLimit;
        }

        /// <summary>
        /// Same steps as the integer version, with UInt64 parsing and CTool's UInt64 bounds; empty
        /// or rejected text falls back to GetDefaultMinValue or GetDefaultMaxValue for the given
        /// type.
        /// </summary>
        public static void CheckAndSetLowHighLimitUInt64(DataTable tblTable, int i, ODDataType ODDataType, ref string LowLimit, ref string HighLimit)
        {
            // LowLimit
            if (LowLimit == "")
            {
                LowLimit = GetDefaultMinValue(ODDataType);
                tblTable.Rows[i]["lowLimit"] = LowLimit;
            }
            else
            {
                if (CTool.isHexPrefix(LowLimit))
                {
                    try { LowLimit = CTool.ToString(CTool.HexToDec(LowLimit.Remove(0, 2), ODDataType.ToString())); }
                    catch { LowLimit = GetDefaultMinValue(ODDataType); }
                }
                else
                {
                    try { CTool.ToUInt64(LowLimit); }
                    catch { try { LowLimit = CTool.ToString(CTool.ToUInt64(Math.Floor(CTool.ToDouble(LowLimit)))); } catch { LowLimit = GetDefaultMinValue(ODDataType); } }
                }

                if (CTool.ToUInt64(LowLimit) < CTool.MinValueOfUInt64() || CTool.ToUInt64(LowLimit) > CTool.MaxValueOfUInt64())
                    LowLimit = GetDefaultMinValue(ODDataType);

                tblTable.Rows[i]["lowLimit"] = LowLimit;
            }
            tblTable.Rows[i]["lowLimitRep"] = LowLimit;

            // HighLimit
            if (HighLimit == "")
            {
                HighLimit = GetDefaultMaxValue(ODDataType);
                tblTable.Rows[i]["HighLimit"] = HighLimit;
            }
            else
            {
                if (CTool.isHexPrefix(HighLimit))
                {
                    try { HighLimit = CTool.ToString(CTool.HexToDec(HighLimit.Remove(0, 2), ODDataType.ToString())); }
                    catch { HighLimit = GetDefaultMaxValue(ODDataType); }
                }
                else
                {
                    try { CTool.ToUInt64(HighLimit); }
                    catch { try { HighLimit = CTool.ToString(CTool.ToUInt64(Math.Floor(CTool.ToDouble(HighLimit)))); } catch { HighLimit = GetDefaultMaxValue(ODDataType); } }
                }

                if (CTool.ToUInt64(HighLimit) < CTool.MinValueOfUInt64() || CTool.ToUInt64(HighLimit) > CTool.MaxValueOfUInt64())
                    HighLimit = GetDefaultMaxValue(ODDataType);

                tblTable.Rows[i]["highLimit"] = HighLimit;
            }
            tblTable.Rows[i]["highLimitRep"] = HighLimit;
        }

        /// <summary>
        /// Float version of the limit check. Decimal text is kept if it parses as a single,
        /// otherwise it is tried as Int64, otherwise defaulted; the range is checked against
        /// CTool's REAL32 bounds.
        /// </summary>
        public static void CheckAndSetLowHighLimitREAL32(DataTable tblTable, int i, ODDataType ODDataType, ref string LowLimit, ref string HighLimit)
        {
            // LowLimit
            if (LowLimit == "")
            {
                LowLimit = GetDefaultMinValue(ODDataType);
                tblTable.Rows[i]["lowLimit"] = LowLimit;
            }
            else
            {
                if (CTool.isHexPrefix(LowLimit))
                {
                    // Unlike the integer handlers, the whole text including its prefix is passed
                    // to CTool.HexToInt64, and the resulting integer is converted with
                    // CTool.ToSingle.
                    try { LowLimit = CTool.ToString(CTool.ToSingle(CTool.HexToInt64(LowLimit))); }
                    catch { LowLimit = GetDefaultMinValue(ODDataType); }
                }
                else
                {
                    try { CTool.ToSingle(LowLimit); }
                    catch { try { LowLimit = CTool.ToString(CTool.ToSingle(CTool.ToInt64(LowLimit))); } catch { LowLimit = GetDefaultMinValue(ODDataType); } }
                }

                if (CTool.ToSingle(LowLimit) < CTool.MinValueOfReal32() || CTool.ToSingle(LowLimit) > CTool.MaxValueOfReal32())
                    LowLimit = GetDefaultMinValue(ODDataType);

                tblTable.Rows[i]["lowLimit"] = LowLimit;
            }
            tblTable.Rows[i]["lowLimitRep"] = LowLimit;

            // HighLimit
            if (HighLimit == "")
            {
                HighLimit = GetDefaultMaxValue(ODDataType);
                tblTable.Rows[i]["HighLimit"] = HighLimit;
            }
            else
            {
                if (CTool.isHexPrefix(HighLimit))
                {
                    try { HighLimit = CTool.ToString(CTool.ToSingle(CTool.HexToInt64(HighLimit))); }
                    catch { HighLimit = GetDefaultMaxValue(ODDataType); }
                }
                else
                {
                    try { CTool.ToSingle(HighLimit); }
                    catch { try { HighLimit = CTool.ToString(CTool.ToSingle(CTool.ToInt64(HighLimit))); } catch { HighLimit = GetDefaultMaxValue(ODDataType); } }
                }

                if (CTool.ToSingle(HighLimit) < CTool.MinValueOfReal32() || CTool.ToSingle(HighLimit) > CTool.MaxValueOfReal32())
                    HighLimit = GetDefaultMaxValue(ODDataType);

                tblTable.Rows[i]["highLimit"] = HighLimit;
            }
            tblTable.Rows[i]["highLimitRep"] = HighLimit;
        }

        /// <summary>
        /// Same steps as the REAL32 version, using doubles and CTool's REAL64 bounds.
        /// </summary>
        public static void CheckAndSetLowHighLimitREAL64(DataTable tblTable, int i, ODDataType ODDataType, ref string LowLimit, ref string HighLimit)
        {
            // LowLimit
            if (LowLimit == "")
            {
                LowLimit = GetDefaultMinValue(ODDataType);
                tblTable.Rows[i]["lowLimit"] = LowLimit;
            }
            else
            {
                if (CTool.isHexPrefix(LowLimit))
                {
                    try { LowLimit = CTool.ToString(CTool.ToDouble(CTool.HexToInt64(LowLimit))); }
                    catch { LowLimit = GetDefaultMinValue(ODDataType); }
                }
                else
                {
                    try { CTool.ToDouble(LowLimit); }
                    catch { try { LowLimit = CTool.ToString(CTool.ToDouble(CTool.ToInt64(LowLimit))); } catch { LowLimit = GetDefaultMinValue(ODDataType); } }
                }

                if (CTool.ToDouble(LowLimit) < CTool.MinValueOfReal64() || CTool.ToDouble(LowLimit) > CTool.MaxValueOfReal64())
                    LowLimit = GetDefaultMinValue(ODDataType);

                tblTable.Rows[i]["lowLimit"] = LowLimit;
            }
            tblTable.Rows[i]["lowLimitRep"] = LowLimit;

            // HighLimit
            if (HighLimit == "")
            {
                HighLimit = GetDefaultMaxValue(ODDataType);
                tblTable.Rows[i]["HighLimit"] = HighLimit;
            }
            else
            {
                if (CTool.isHexPrefix(HighLimit))
                {
                    try { HighLimit = CTool.ToString(CTool.ToDouble(CTool.HexToInt64(HighLimit))); }
                    catch { HighLimit = GetDefaultMaxValue(ODDataType); }
                }
                else
                {
                    try { CTool.ToDouble(HighLimit); }
                    catch { try { HighLimit = CTool.ToString(CTool.ToDouble(CTool.ToInt64(HighLimit))); } catch { HighLimit = GetDefaultMaxValue(ODDataType); } }

                }

                if (CTool.ToDouble(HighLimit) < CTool.MinValueOfReal64() || CTool.ToDouble(HighLimit) > CTool.MaxValueOfReal64())
                    HighLimit = GetDefaultMaxValue(ODDataType);

                tblTable.Rows[i]["highLimit"] = HighLimit;
            }
            tblTable.Rows[i]["highLimitRep"] = HighLimit;
        }

        /// <summary>
        /// Supplies the fallback lower limit for each numeric type as text. Any other type throws,
        /// and inside the row loop that surfaces as the Index/SubIndex error.
        /// </summary>
        private static string GetDefaultMinValue(ODDataType DataType)
        {
            switch (DataType)
            {
                case ODDataType.INT8:
                    return SByte.MinValue.ToString();
                case ODDataType.INT16:
                    return Int16.MinValue.ToString();
                case ODDataType.INT32:
                    return Int32.MinValue.ToString();
                case ODDataType.INT64:
                    return Int64.MinValue.ToString();
                case ODDataType.UNSIGNED8:
                    return Byte.MinValue.ToString();
                case ODDataType.UNSIGNED16:
                    return UInt16.MinValue.ToString();
                case ODDataType.UNSIGNED32:
                    return UInt32.MinValue.ToString();
                case ODDataType.UNSIGNED64:
                    return UInt64.MinValue.ToString();
                case ODDataType.REAL32:
                    return Single.MinValue.ToString();
                case ODDataType.REAL64:
                    return CTool.ToString(Double.MinValue);
                default:
                    throw new Exception("Wrong Data Type.");
            }
        }

        /// <summary>
        /// Upper-limit counterpart of GetDefaultMinValue, with the same type coverage and the same
        /// exception for any other type.
        /// </summary>
        private static string GetDefaultMaxValue(ODDataType DataType)
        {
            switch (DataType)
            {
                case ODDataType.INT8:
                    return SByte.MaxValue.ToString();
                case ODDataType.INT16:
                    return Int16.MaxValue.ToString();
                case ODDataType.INT32:
                    return Int32.MaxValue.ToString();
                case ODDataType.INT64:
                    return Int64.MaxValue.ToString();
                case ODDataType.UNSIGNED8:
                    return Byte.MaxValue.ToString();
                case ODDataType.UNSIGNED16:
                    return UInt16.MaxValue.ToString();
                case ODDataType.UNSIGNED32:
                    return UInt32.MaxValue.ToString();
                case ODDataType.UNSIGNED64:
                    return UInt64.MaxValue.ToString();
                case ODDataType.REAL32:
                    return CTool.ToString(Single.MaxValue);
                case ODDataType.REAL64:
                    return CTool.ToString(Double.MaxValue);
                default:
                    throw new Exception("Wrong Data Type.");
            }
        }

        /// <summary>
        /// Raised when two rows would share an index and subindex; for example: Multiple rows with
        /// same index: 0x1000 and subindex: 0x00.
        /// </summary>
        public class MultipleRowsException : Exception
        {
            public MultipleRowsException(string index, string subIndex) : base($"Multiple rows with same index: {index} and subindex: {subIndex}") { }
        }
    }
}
