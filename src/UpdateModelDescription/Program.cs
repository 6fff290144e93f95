/*
 * Runs a series of cleanup passes over a SQL Server database whose instance is read from the
 * registry. The passes rewrite AssetHistory messages whose root element is DevInfo so the root
 * becomes Event, fill in unknown model names from an XML part list, and merge duplicate device
 * types, families, objects and attributes while re-pointing the rows that reference them. A last
 * pass replaces device names that fail a naming pattern. Main builds one SqlConnection and hands
 * it to each pass in a fixed order. Each pass opens the connection and closes it again, so session
 * state such as temp tables or a USE switch lasts only within that pass.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;

namespace UpdateModelDescription
{
    class Program
    {
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE whose SQLInstance value names the SQL Server
        /// instance that dbConnect connects to.
        /// </summary>
        private const string SS_ROOT_KEY = @"Software\Intermec\SmartSystem";
        static void Main(string[] args)
        {
            // A null connection means the registry lookup or the connection string failed, and
            // then no pass runs.
            SqlConnection conn = dbConnect();
            if (conn == null)
                return;

            DevInfoToEventFixup(conn);
            SSOneWire(conn);
            // Device types and families are merged before objects because the object key includes
            // DeviceTypeID and FamilyID. Objects that differed only by a now-merged type or family
            // then group together.
            FixUpTFM(conn);
            // Merging objects moves children onto the kept parent, which can make those children
            // duplicates under one parent in turn. The pass therefore repeats until its batch
            // reports no affected rows, and starting cnt at 1 forces at least one run.
            int cnt = 1;
            while (cnt != 0)
           {
                cnt = FixUpObjects(conn);
            }
            // Runs after the object merge, which moves the attributes of deleted objects onto the
            // kept object and can leave two attributes with the same name on one object.
            RemoveDupAttributes(conn);
            // Runs last because its batch switches the session to the SystemMonitor database.
            FixUpDeviceNames(conn);
        }

        /// <summary>
        /// Returns an unopened connection to the IDRS database on the instance named in the
        /// registry, or null if the lookup or the connection string fails. Each pass opens the
        /// connection itself.
        /// </summary>
        private static SqlConnection dbConnect()
        {
            string sqlInst = string.Empty;
            SqlConnection conn = null;

            // Get the SmartSystems Central database instance from the registry...
            RegistryKey rKey = Registry.LocalMachine;
            RegistryKey sKey;
            try
            {
                // A missing key makes OpenSubKey return null, so GetValue throws; a value that
                // isn't a string fails the cast. Either way the catch turns this into a null
                // result.
                sKey = rKey.OpenSubKey(SS_ROOT_KEY);
                sqlInst = (string)sKey.GetValue("SQLInstance");
            }
            catch
            {
                Console.WriteLine("Unable to get SmartSystems Sql Instance");
                return null;
            }

            // Integrated Security=SSPI logs in with the Windows account that runs the program.
            string connString = "Server=" + sqlInst + ";Database=" + "IDRS" + ";Integrated Security=SSPI;";
            Console.WriteLine("DB connect string - " + connString);

            // Create the connection:

            try
            {
                // The constructor only parses the string and doesn't contact the server until
                // Open, so this catch sees only a malformed string.
                conn = new SqlConnection(connString);
            }
            catch
            {
                Console.WriteLine("Failed DB Connection string");
                return null;
            }
            return (conn);
        }

        /// <summary>
        /// Fills in ModelName for models still named 'Unknown' whose Model code is known, using the
        /// Part entries of SSOneWirePartNumbers.xml, which is opened relative to the current
        /// directory.
        /// </summary>
        private static void SSOneWire(SqlConnection conn)
        {
            SqlCommand cmd = null;

            try
            {
                cmd = new SqlCommand("Select Model,ModelName from Models where (ModelName = 'Unknown') and (Model <> 'Unknown')", conn);
            }
            catch
            {
                Console.WriteLine("Failed DB Command string");
                return;
            }
            DataTable table = new DataTable("Models");

            conn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            // All matching rows are copied into the table so the XML loop can scan them again for
            // every part.
            table.Load(dr);

            //
            // Read in from XML
            //
            XmlTextReader reader = new XmlTextReader("SSOneWirePartNumbers.xml");
            // A null resolver keeps the reader from fetching any external DTD or entity that the
            // file refers to.
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element &&
                    reader.Name == "Part")
                {
                    reader.MoveToFirstAttribute();
                    // Positioning on the Number attribute makes Value return that attribute's
                    // text.
                    reader.MoveToAttribute("Number");

                    string pn = reader.Value;
                    // The part number is compared and stored with its hyphens removed, so a Number
                    // of 123-45 matches a Model of 12345.
                    string opn = pn.Replace("-", "");
                    reader.MoveToAttribute("Desc");
                    string desc = reader.Value;
                    Console.WriteLine("Part = " + pn + " " + desc);

                    // Every buffered row is checked, so one part updates each matching row. The
                    // comparison is a culture-sensitive string comparison against column 0, which
                    // is Model.
                    for (int i = 0; i < table.Rows.Count; i++)
                    {
                        if (opn.CompareTo(table.Rows[i].ItemArray.GetValue(0)) == 0)
                        {
                            Console.WriteLine("**** Part Match ****");
                            string cmdTemp = "UPDATE Models SET ModelName = @desc WHERE Model = @model";
                            Console.WriteLine("  cmd = " + cmdTemp);
                            try
                            {
                                cmd = new SqlCommand(cmdTemp, conn);
                                cmd.Parameters.AddWithValue("@desc", desc);
                                cmd.Parameters.AddWithValue("@model", opn);
                            }
                            catch
                            {
                                Console.WriteLine("Failed creating DB Update Command");
                            }
                            // A failed update is only logged, and the scan goes on with the next
                            // row.
                            try
                            {
                                cmd.ExecuteNonQuery();
                            }
                            catch
                            {
                                Console.WriteLine("Failed DB Update");
                            }
                        }
                    }
                }
            }
            conn.Close();
        }


        /// <summary>
        /// Rewrites each AssetHistory message whose first XML node is a DevInfo element so that the
        /// same attributes and children sit under an Event element. Each row is replaced by a
        /// delete and an insert inside one transaction.
        /// </summary>
        private static void DevInfoToEventFixup(SqlConnection conn)
        {
            SqlCommand cmd = null;
            int cntFixed = 0;

            try
            {
                cmd = new SqlCommand("Select * from AssetHistory", conn);
            }
            catch
            {
                Console.WriteLine("Failed DB Command string");
                return;
            }
            DataTable table = new DataTable("Msgs");

            conn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            table.Load(dr);
            
            Console.WriteLine("loaded Msgs Count = " + table.Rows.Count.ToString());

            XmlTextReader oReader;

            // process the first entry before the loop...
            StringReader sr = new StringReader(table.Rows.Count > 0 ? table.Rows[0]["AssetMessage"].ToString() : string.Empty);
            oReader = new XmlTextReader(sr);
            oReader.XmlResolver = null;

            for (int j = 1; j <= table.Rows.Count; j++)
            {
                TextWriter tw = new StringWriter();
                XmlTextWriter tempXmlTxtWriter = new XmlTextWriter(tw);

                // Only one Read happens per row, so only the first node of each message is tested.
                oReader.Read();
                if (oReader.NodeType == XmlNodeType.Element &&
                    oReader.Name == "DevInfo")
                {
                    // Stepping j back makes it index the row this reader came from, and the j += 1
                    // below restores it. For example, at j = 3 the reader holds row 2, so row 2 is
                    // replaced and j returns to 3.
                    j--;
                    tempXmlTxtWriter.WriteStartElement("Event");

                    HandleInnerXML(oReader, tempXmlTxtWriter);

                    tempXmlTxtWriter.WriteEndElement();

                    // Delete the row
                    try
                    {
                        // The delete and the insert share one transaction and are committed only
                        // after the insert succeeds. The same HistoryID is inserted again with the
                        // new message and keeps its UniqueID and ServerTimeStamp.
                        cmd.Transaction = conn.BeginTransaction();
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@historyID", table.Rows[j]["HistoryID"]);
                        cmd.CommandText = "DELETE FROM AssetHistory WHERE(HistoryID = @historyID)";
                        cmd.ExecuteNonQuery();
                    }
                    catch
                    {
                        // Any failure stops the whole pass, and rows already rewritten stay
                        // committed.
                        Console.WriteLine("Failure deleting DB row " + j);
                        conn.Close();
                        return;
                    }


                    // Insert new row in AssetHistory Table
                    try
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@historyID", table.Rows[j]["HistoryID"]);
                        cmd.Parameters.AddWithValue("@uniqueID", table.Rows[j]["UniqueID"]);
                        cmd.Parameters.AddWithValue("@serverTimeStamp", table.Rows[j]["ServerTimeStamp"]);
                        // tw now holds the Event element built from the DevInfo node.
                        cmd.Parameters.AddWithValue("@assetMessage", tw.ToString());
                        cmd.CommandText = "Insert INTO AssetHistory (HistoryID, UniqueID, ServerTimeStamp, AssetMessage) " +
                                          "VALUES(@historyID, @uniqueID, @serverTimeStamp, @assetMessage)";

                        cmd.ExecuteNonQuery();
                        cmd.Transaction.Commit();
                    }
                    catch 
                    {
                        Console.WriteLine("Failure inserting DB row " + j);
                        // Rolling back restores the deleted row before the pass stops.
                        cmd.Transaction.Rollback();
                        conn.Close();
                        return;
                    }

                    j += 1;
                    cntFixed += 1;   // track the number of updated entries...
                }

                // process the next row in the loop...
                sr = new StringReader(j < table.Rows.Count ? table.Rows[j]["AssetMessage"].ToString() : string.Empty);
                oReader = new XmlTextReader(sr);
                oReader.XmlResolver = null;
            }
            Console.WriteLine("Fixed " + cntFixed + " entries in AssetHistory Table");
            conn.Close();
        }


        /// <summary>
        /// Copies the contents of the reader's current element into the writer's open element:
        /// first each attribute by local name and value, then every child node up to the element's
        /// end tag. It is called with the reader on a DevInfo start tag and leaves the reader on
        /// that element's end tag or at EOF.
        /// </summary>
        private static void HandleInnerXML(XmlTextReader xmlTxtRdr, XmlTextWriter xmlTxtWrtr)
        {
            if (xmlTxtRdr.HasAttributes)
            {
                // From the element, MoveToNextAttribute lands on the first attribute. Attributes
                // are visited in order, so GetAttribute(i) is the value of the one just positioned
                // on.
                xmlTxtRdr.MoveToNextAttribute();
                for (int i = 0; i < xmlTxtRdr.AttributeCount; i++)
                {
                    xmlTxtWrtr.WriteAttributeString(xmlTxtRdr.LocalName, xmlTxtRdr.GetAttribute(i));
                    xmlTxtRdr.MoveToNextAttribute();
                }
            }

            // Read from an attribute moves to the first node after the element's start tag.
            xmlTxtRdr.Read();
            while (!xmlTxtRdr.EOF && xmlTxtRdr.NodeType != XmlNodeType.EndElement)
            {
                // WriteNode writes the current node with its whole subtree and moves the reader
                // past it, so the loop steps one child at a time.
                xmlTxtWrtr.WriteNode(xmlTxtRdr, true);
            }

        }

        /// <summary>
        /// Collapses Attributes rows that share an AttributeName and an ObjectID into one surviving
        /// AttributeID. Their AttributeValues are moved or merged onto it before the extra
        /// attribute rows are deleted.
        /// </summary>
        private static void RemoveDupAttributes(SqlConnection conn)
        {
            SqlCommand cmd = null;

            try
            {
                // The batch builds #temp1 with each duplicated name-plus-ObjectID key and #temp2
                // with every stored value under those keys. It returns one row per key with the
                // smallest AttributeID among attributes that have values, so a duplicated pair
                // with no values never appears. For example, 'Serial' and 42 give the key
                // 'Serial42'.
                cmd = new SqlCommand("SELECT AttributeName, AttributeName+CAST(ObjectID AS nvarchar(30)) as AttributeKey, MIN(AttributeID) as MinAttributeID into #temp1 " +
                    "FROM Attributes " +
                    "group by AttributeName, objectid " +
                    "HAVING(COUNT(AttributeName+CAST(ObjectID AS nvarchar(30))) > 1);\r\n" +
                    " SELECT v.DeviceID, v.AttributeID, v.AttributeValueID, v.AttributeValue, a.AttributeName, a.objectId, o.ObjectName, o.ParentObjectID, a.AttributeName+CAST(a.ObjectID AS nvarchar(30)) as attributeKey " +
                    "into #temp2 " +
                    "from AttributeValues v join Attributes a on v.AttributeID=a.AttributeID join Objects o on a.ObjectID = o.ObjectID join #Temp1 on a.AttributeName+CAST(a.ObjectID AS nvarchar(30)) = #temp1.AttributeKey;\r\n" +
                    " SELECT attributename, MIN(ObjectID) as ObjectID, Min(attributeID)as AttributeID from #temp2 group by attributeKey, attributeName ORDER BY AttributeName;\r\n",
                    conn);
            }
            catch
            {
                Console.WriteLine("Failed DB Command string");
                return;
            }
            DataTable table = new DataTable("LoopHdlr");
            Console.WriteLine("SQL - " + cmd.CommandText + " \r\n");

            // The connection stays open until the end so that the session-scoped #temp tables last
            // until they are dropped.
            conn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            table.Load(dr);

            Console.WriteLine("Duplicate ID Count = " + table.Rows.Count.ToString());
            DataRow[] rows = table.Select();
            // Each reader is closed before the command is reused, because the connection string
            // doesn't enable multiple active result sets.
            dr.Close();

            // init vars
            int objID = -1, attrID = -1;
            string attrName = "";
            int totalUp = 0;
            int totalDel = 0;

            for (int i = 0; i < rows.GetLength(0); i++)
            {
                // Get the duplicate keys
                objID = (Int32)rows[i]["objectID"];
                attrID = (Int32)rows[i]["AttributeID"];
                attrName = rows[i]["attributeName"].ToString();

                // Get the rows that match the duplicate key
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@attrName", attrName);
                // Selects the values of every other attribute with this name on this object. The
                // integer IDs are formatted into the text, while the name is passed as a
                // parameter.
                cmd.CommandText = string.Format("SELECT * from AttributeValues where AttributeID in (select AttributeID from attributes where ((objectid = {1}) and (Attributename = @attrName) and (AttributeID != {0})))", attrID, objID);
                Console.WriteLine("SQL - " + cmd.CommandText + " \r\n");
                DataTable retVals = new DataTable("AttrValues");
                dr = cmd.ExecuteReader();
                retVals.Load(dr);
                DataRow[] retRows = retVals.Select();
                dr.Close();

                int cntUp = 0;
                int cntDel = 0;

                // For each matching row
                for (int j = 0; j < retRows.GetLength(0); j++)
                {
                    int valueID = (Int32)retRows[j]["AttributeValueID"];
                    int deviceID = (Int32)retRows[j]["DeviceID"];
                    int instance = (Int32)retRows[j]["Instance"];
                    int id = (Int32)retRows[j]["AttributeID"];
                    string value = retRows[j]["AttributeValue"].ToString();


                    // HACK - 
                    // Look for unique deviceID and instance using the matching AttributeID's ...so
                    // I can copy the old value (valueID) to the new existing attrID
                    cmd.CommandText = string.Format("SELECT * from AttributeValues where AttributeID = {0} and Instance = {1} and DeviceID = {2}", attrID, instance, deviceID);
                    Console.WriteLine("SQL - " + cmd.CommandText + " \r\n");
                    DataTable retVals2 = new DataTable("AttrValues2");
                    dr = cmd.ExecuteReader();
                    retVals2.Load(dr);
                    DataRow[] retRows2 = retVals2.Select();
                    dr.Close();
                    // When both values exist, the survivor keeps its own value unless it is NULL
                    // and the moved one isn't; in that case the moved value is copied over. The
                    // moved row is deleted either way.
                    if (retRows2.GetLength(0) > 0)     // Found an existing, matching attrID on the devices instace...
                    {
                        // if both entries have values, I've got a concern that I'm loosing a value.  So raise a flag for
                        // manual intervention
                        int id2 = (Int32)retRows2[0]["AttributeValueID"];
                        if ((retRows2[0]["AttributeValue"] == System.DBNull.Value) && (retRows[j]["AttributeValue"] != System.DBNull.Value))
                        {
                            // update the exiting entry with the old value...
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@value", value);
                            cmd.CommandText = string.Format("Update AttributeValues set AttributeValue = @value where AttributeValueID = {0}", id2);
                            Console.WriteLine("SQL - " + cmd.CommandText + " \r\n");
                            cntUp += cmd.ExecuteNonQuery();
                        }
                        // delete the dup - old value...
                        cmd.CommandText = string.Format("Delete from AttributeValues where AttributeValueID = {0}", valueID);
                        Console.WriteLine("SQL - " + cmd.CommandText + " \r\n");
                        cntDel += cmd.ExecuteNonQuery();
                    }
                    else  // no match on the instance...
                    {
                        // update with the new attrID...
                        cmd.CommandText = string.Format("Update AttributeValues set AttributeID = '{0}' where AttributeValueID = {1}", attrID, valueID);
                        Console.WriteLine("SQL - " + cmd.CommandText + " \r\n");
                        cntUp += cmd.ExecuteNonQuery();
                    }
                }
                Console.WriteLine("Updated " + cntUp + " duplicates of AttributeName '" + attrName + "' and ObjectID " + objID);
                totalUp += cntUp;

                // update the attributes table once I have the values pointed at the right AttrID
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@attrName", attrName);
                // Runs after the values above were re-pointed or deleted, so the attribute rows
                // removed here have no values left under them.
                cmd.CommandText = string.Format("delete from attributes where ObjectID = {1} and AttributeName = @attrName and AttributeID != {0}", attrID, objID);
                Console.WriteLine("SQL - " + cmd.CommandText + " \r\n");
                cntDel += cmd.ExecuteNonQuery();
                // cntDel counts both the value rows and the attribute rows removed for this key.
                Console.WriteLine("Deleted " + cntDel + " duplicates of AttributeName '" + attrName + "' and ObjectID " + objID);
                totalDel += cntDel;

            }
            // The temp tables are dropped while the same session is still open.
            cmd.CommandText = "drop table #temp1 drop table #temp2";
            Console.WriteLine("SQL - " + cmd.CommandText + " \r\n");
            dr = cmd.ExecuteReader();
            Console.WriteLine("Updated " + totalUp + " total rows.");
            Console.WriteLine("Deleted " + totalDel + " total rows.");
            conn.Close();
        }

        /// <summary>
        /// Merges DeviceTypes rows that share a DeviceType name, then Family rows that share a
        /// Family name and DeviceTypeID, keeping the smallest ID in each group.
        /// </summary>
        private static void FixUpTFM(SqlConnection conn)
        {
            SqlCommand cmd = null;

            try
            {
                // Each merge re-points the referencing rows before deleting the extras: Family and
                // Objects move to the kept device type, then Models and Objects move to the kept
                // family. Families are grouped only after device types are merged. Example: device
                // types 5 and 9 both named X keep 5, and a family on 9 moves to 5.
                cmd = new SqlCommand("SELECT DeviceType, COUNT(DeviceType) AS NumOccurrences, MIN(DeviceTypeID) AS MinDeviceTypeID " +
                                                        "into #temp1 " +
                                                        "FROM DeviceTypes " +
                                                        "GROUP BY DeviceType " +
                                                        "HAVING(COUNT(DeviceType) > 1);\r\n" +
                                                     " Update Family set DeviceTypeID = #temp1.MinDeviceTypeID from Family f join DeviceTypes t on f.DeviceTypeID=t.DeviceTypeID,#Temp1 where t.DeviceType = #temp1.DeviceType AND f.DeviceTypeID <> #temp1.MinDeviceTypeID;\r\n" +
                                                     " Update Objects set DeviceTypeID = #temp1.MinDeviceTypeID from Objects o join DeviceTypes t on o.DeviceTypeID=t.DeviceTypeID,#Temp1 where t.DeviceType = #temp1.DeviceType AND o.DeviceTypeID <> #temp1.MinDeviceTypeID;\r\n" +
                                                     " DELETE DeviceTypes FROM DeviceTypes, #temp1 WHERE DeviceTypes.DeviceType = #temp1.DeviceType AND DeviceTypes.DeviceTypeID <> #temp1.MinDeviceTypeID;\r\n" +
                                                     " SELECT Family, Family+CAST(DeviceTypeID AS nvarchar(30)) as FamilyKey, COUNT(Family) AS NumOccurrences, MIN(FamilyID) AS MinFamilyID" +
                                                                        " INTO #temp2 FROM Family" +
                                                                        " GROUP BY Family, DeviceTypeID" +
                                                                        " HAVING(COUNT(Family+CAST(DeviceTypeID AS nvarchar(30))) > 1);\r\n" +
                                                     " Update Models set FamilyID = #temp2.MinFamilyID from Models m join Family f on m.FamilyID = f.FamilyID join DeviceTypes t on f.DeviceTypeID=t.DeviceTypeID,#Temp2 where f.Family+CAST(f.DeviceTypeID AS nvarchar(30)) = #temp2.FamilyKey AND m.FamilyID <> #temp2.MinFamilyID;\r\n" +
                                                     " Update Objects set FamilyID = #temp2.MinFamilyID from Objects o join Family f on o.FamilyID = f.FamilyID join DeviceTypes t on f.DeviceTypeID=t.DeviceTypeID,#Temp2 where f.Family+CAST(f.DeviceTypeID AS nvarchar(30)) = #temp2.FamilyKey AND o.FamilyID <> #temp2.MinFamilyID;\r\n" +
                                                     " DELETE Family FROM Family, #temp2 WHERE Family.Family+CAST(DeviceTypeID AS nvarchar(30)) = #temp2.FamilyKey AND Family.FamilyID <> #temp2.MinFamilyID;\r\n" +
                                                     " drop table #temp1;\r\n" +
                                                     " drop table #temp2;\r\n",
                        conn);
            }
            catch
            {
                Console.WriteLine("Failed to parse Fixup TFM - Command string");
                return;
            }

            conn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            conn.Close();

        }

        /// <summary>
        /// Merges Objects rows that match in name, parent, device type, family and model into the
        /// row with the smallest ObjectID. It returns the affected-row count reported by the reader
        /// so Main can repeat it.
        /// </summary>
        private static int FixUpObjects(SqlConnection conn)
        {
            SqlCommand cmd = null;

            try
            {
                // The key joins the five columns with '|' and turns NULLs into -1, so Battery with
                // parent 3 and no other links gives 'Battery|3|-1|-1|-1'. Attributes and children
                // of group members move to MinObjectID, and only then are the other members
                // deleted. Objects 12 and 17 with that key keep 12.
                cmd = new SqlCommand("SELECT  ObjectName, ObjectName+'|'+ CAST(ISNULL(ParentObjectID,-1) AS nvarchar(30)) +'|'+ CAST(ISNULL(DeviceTypeID,-1) AS nvarchar(30))  +'|'+ CAST(ISNULL(FamilyID,-1) AS nvarchar(30)) +'|'+ CAST(ISNULL(ModelID,-1) AS nvarchar(30)) as ObjectKey, COUNT(ObjectName) AS NumOccurrences, MIN(ISNULL(ParentObjectID,-1)) AS MinParent, MAX(ISNULL(ParentObjectID,-1)) AS MaxParent, MIN(ObjectID) as MinObjectID, MAX(ObjectID) as MaxObjectID, ModelID, FamilyID, DeviceTypeID " +
             "into #temp1 FROM Objects " +
             "GROUP BY ObjectName, ParentObjectID, ModelID, FamilyID, DeviceTypeID " +
             "HAVING(COUNT(ObjectName+'|'+ CAST(ISNULL(ParentObjectID,-1) AS nvarchar(30)) +'|'+ CAST(ISNULL(DeviceTypeID,-1) AS nvarchar(30))  +'|'+ CAST(ISNULL(FamilyID,-1) AS nvarchar(30)) +'|'+ CAST(ISNULL(ModelID,-1) AS nvarchar(30))) > 1);" +
                   " Update Attributes set ObjectID = #temp1.MinObjectID from Attributes join Objects on Attributes.ObjectID=Objects.ObjectID join #Temp1 on (Objects.ObjectName+'|'+ CAST(ISNULL(Objects.ParentObjectID,-1) AS nvarchar(30)) +'|'+ CAST(ISNULL(Objects.DeviceTypeID,-1) AS nvarchar(30))  +'|'+ CAST(ISNULL(Objects.FamilyID,-1) AS nvarchar(30)) +'|'+ CAST(ISNULL(Objects.ModelID,-1) AS nvarchar(30)) = #temp1.ObjectKey );"+
             " Select Objects.ObjectID, Objects.ObjectName, Objects.ParentObjectID, #temp1.ObjectKey, #temp1.MinObjectID, Objects.ObjectName+'|'+ CAST(ISNULL(Objects.ObjectID,-1) AS nvarchar(30)) +'|'+ CAST(ISNULL(Objects.DeviceTypeID,-1) AS nvarchar(30))  +'|'+ CAST(ISNULL(Objects.FamilyID,-1) AS nvarchar(30)) +'|'+ CAST(ISNULL(Objects.ModelID,-1) AS nvarchar(30)) as ThisObjKey " +
             "into #temp2 " +
             "FROM Objects join #temp1 on Objects.ObjectName+'|'+ CAST(ISNULL(Objects.ParentObjectID,-1) AS nvarchar(30)) +'|'+ CAST(ISNULL(Objects.DeviceTypeID,-1) AS nvarchar(30))  +'|'+ CAST(ISNULL(Objects.FamilyID,-1) AS nvarchar(30)) +'|'+ CAST(ISNULL(Objects.ModelID,-1) AS nvarchar(30)) = #temp1.ObjectKey;" +
                   " Update Objects set ParentObjectId = #temp2.MinObjectID from Objects Join #temp2 on Objects.ParentObjectID = #temp2.ObjectID;" +
                   " DELETE FROM Objects where objectID in (Select objectID from #temp2 where objectID <> MinObjectID);" +
                   " drop table #temp1;" +
                   " drop table #temp2;",
                        conn);
            }
            catch
            {
                Console.WriteLine("Failed to parse Fix Objects - Command string");
                return 0;
            }

            conn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            conn.Close();

            return (dr.RecordsAffected);

        }

        
        /// <summary>
        /// Replaces each NetworkDevices name that fails the naming pattern with the device's
        /// UniqueID bytes read as ASCII text.
        /// </summary>
        private static void FixUpDeviceNames(SqlConnection conn)
        {
            // A name must be a letter followed by 1 to 14 word characters or hyphens, which is 2
            // to 15 characters in all. 'PC-01' passes, while '1PC' and a one-letter name fail.
            Regex valid = new Regex(@"^[A-Za-z]{1}[\w\-]{1,14}$");
            SqlCommand cmd = null;

            try
            {
                // USE switches this session to the SystemMonitor database, so the UPDATE commands
                // below also run there.
                cmd = new SqlCommand("Use SystemMonitor;\r\n" +
                                     "Select QueueName, Name, UniqueID from NetworkDevices;\r\n",
                                     conn);
            }
            catch
            {
                Console.WriteLine("Failed to parse Fix Objects - Command string");
                return;
            }

            conn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            DataTable devTable = new DataTable("Devices");
            devTable.Load(dr);
            Console.WriteLine("Device Count = " + devTable.Rows.Count.ToString());
            DataRow[] rows = devTable.Select();
            dr.Close();

            for (int i = 0; i < rows.GetLength(0); i++)
            {
                if (!valid.IsMatch(rows[i]["Name"].ToString()))
                {
                    Encoding ascii = System.Text.Encoding.ASCII;
                    // UniqueID must hold a byte array for this cast. Each byte becomes one
                    // character, and bytes above 127 become '?'.
                    int numOfChar = ascii.GetCharCount((byte[])rows[i]["UniqueID"]);
                    char[] chars = new Char[numOfChar];
                    ascii.GetChars((byte[])rows[i]["UniqueID"], 0, numOfChar, chars, 0);
                    string newName = new string(chars);
                    Console.WriteLine("Device {0} not Valid. Updating to {1}...", rows[i]["Name"].ToString(), newName);
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@newName", newName);
                    cmd.Parameters.AddWithValue("@oldName", rows[i]["Name"].ToString());
                    cmd.Parameters.AddWithValue("@uniqueID", rows[i]["UniqueID"]);
                    // Matching on both the old name and UniqueID limits the update to this
                    // device's row.
                    cmd.CommandText = "Update NetworkDevices set Name=@newName where name = @oldName and UniqueID = @uniqueID";
                    int rowsUpd = cmd.ExecuteNonQuery();
                    Console.WriteLine("Rows Updated = {0}", rowsUpd);
                }
                else
                    Console.WriteLine("Device {0}  OK.", rows[i]["Name"].ToString());
            }

            conn.Close();
        }
    }
}
