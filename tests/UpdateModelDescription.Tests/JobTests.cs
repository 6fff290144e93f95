using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Xunit;

namespace UpdateModelDescription.Tests
{
    // Each test makes its own databases from the stand-in's schema scripts, starts the stand-in on a free port,
    // runs the program's exe under mono as the README starts it, then reads the SQLite files.
    public class JobTests
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        static readonly string Config = Path.GetFileName(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..")));
        readonly string dir = Directory.CreateTempSubdirectory("UpdateModelDescription").FullName;

        string Run(string idrsRows, string monitorRows = "", string parts = "<Parts/>", bool registry = true)
        {
            Make("IDRS", idrsRows);
            Make("SystemMonitor", monitorRows);
            File.WriteAllText(Path.Combine(dir, "SSOneWirePartNumbers.xml"), parts);
            File.WriteAllText(Path.Combine(dir, "ntlm"), "DOMAIN:user:password\n");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            if (registry)
                File.WriteAllText(Directory.CreateDirectory(Path.Combine(dir, "reg/LocalMachine/software/intermec/smartsystem")).FullName + "/values.xml",
                    $"<values><value name=\"SQLInstance\" type=\"string\">127.0.0.1,{port}</value></values>");
            using var server = Start("dotnet", $"{Root}/stubs/SqlServer/bin/{Config}/net10.0/SqlServer.dll {port} {dir}");
            server.StandardOutput.ReadLine();
            using var program = Start("mono", $"{Root}/src/UpdateModelDescription/bin/{Config}/net48/UpdateModelDescription.exe");
            var output = program.StandardOutput.ReadToEndAsync();
            bool exited = program.WaitForExit(120000);
            server.Kill();
            Assert.True(exited);
            return output.Result;
        }

        Process Start(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "reg");
            start.Environment["NTLM_USER_FILE"] = Path.Combine(dir, "ntlm");
            return Process.Start(start);
        }

        SqliteConnection Open(string db)
        {
            var connection = new SqliteConnection($"Data Source={dir}/{db}.db;Pooling=False");
            connection.Open();
            return connection;
        }

        void Make(string db, string rows)
        {
            using var connection = Open(db);
            new SqliteCommand(File.ReadAllText($"{Root}/stubs/SqlServer/{db}.sql") + rows, connection).ExecuteNonQuery();
        }

        string Query(string db, string sql)
        {
            using var connection = Open(db);
            using var reader = new SqliteCommand(sql, connection).ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i =>
                    reader.IsDBNull(i) ? "NULL" : reader.GetValue(i) is byte[] b ? Convert.ToHexString(b) : reader.GetValue(i).ToString())));
            return string.Join(";", rows);
        }

        [Fact]
        public void DevInfoMessagesBecomeEventMessages()
        {
            string output = Run("INSERT INTO AssetHistory VALUES (1, X'41', 't1', '<Other/>'), (2, X'4243', 't2', '<DevInfo Serial=\"S1\" Model=\"CK3\"><A x=\"1\"/><B>b</B><C/></DevInfo>')," +
                                "(3, X'44', 't3', '<Event q=\"2\"/>'), (4, X'45', 't4', '<DevInfo Serial=\"S2\"><A/>t<B/></DevInfo>');");
            Assert.Contains("Fixed 2 entries", output);
            Assert.Equal("1|41|t1|<Other/>;2|4243|t2|<Event Serial=\"S1\" Model=\"CK3\"><A x=\"1\" /><B>b</B><C /></Event>;" +
                         "3|44|t3|<Event q=\"2\"/>;4|45|t4|<Event Serial=\"S2\"><A />t<B /></Event>",
                         Query("IDRS", "SELECT * FROM AssetHistory ORDER BY HistoryID"));
        }

        [Fact]
        public void AFailedReinsertKeepsTheDevInfoRowAndTheOtherJobsRun()
        {
            string output = Run("INSERT INTO AssetHistory VALUES (1, X'41', 't1', '<DevInfo/>');" +
                                "CREATE TRIGGER identity BEFORE INSERT ON AssetHistory BEGIN SELECT RAISE(ABORT, 'explicit HistoryID'); END;",
                                "INSERT INTO NetworkDevices VALUES ('q', 'bad name', X'41');");
            Assert.Contains("Failure inserting DB row 0", output);
            Assert.Equal("1|<DevInfo/>", Query("IDRS", "SELECT HistoryID, AssetMessage FROM AssetHistory"));
            Assert.Equal("A", Query("SystemMonitor", "SELECT Name FROM NetworkDevices"));
        }

        [Fact]
        public void UnknownModelsTakeTheirPartDescription()
        {
            Run("INSERT INTO Models VALUES (1, '123456', 'Unknown', 1), (2, '999', 'Unknown', 1), (3, '654321', 'Named', 1);",
                parts: "<Parts><Part Number=\"12-34-56\" Desc=\"CK31\"/><Part Number=\"65-43-21\" Desc=\"CN3\"/></Parts>");
            Assert.Equal("1|CK31;2|Unknown;3|Named", Query("IDRS", "SELECT ModelID, ModelName FROM Models ORDER BY ModelID"));
        }

        [Fact]
        public void DuplicateDeviceTypesAndFamiliesAreMerged()
        {
            Run("INSERT INTO DeviceTypes VALUES (1, 'CK'), (2, 'CK'), (3, 'CN'); INSERT INTO Family VALUES (10, 'F1', 2), (11, 'F2', 1), (12, 'F2', 1), (13, 'F2', 3);" +
                "INSERT INTO Models VALUES (20, 'm', 'n', 12), (21, 'm', 'n', 13); INSERT INTO Objects VALUES (100, 'O', NULL, 2, 12, NULL), (101, 'O', NULL, 3, 13, NULL);");
            Assert.Equal("1|CK;3|CN", Query("IDRS", "SELECT * FROM DeviceTypes ORDER BY DeviceTypeID"));
            Assert.Equal("10|F1|1;11|F2|1;13|F2|3", Query("IDRS", "SELECT * FROM Family ORDER BY FamilyID"));
            Assert.Equal("11;13", Query("IDRS", "SELECT FamilyID FROM Models ORDER BY ModelID"));
            Assert.Equal("1|11;3|13", Query("IDRS", "SELECT DeviceTypeID, FamilyID FROM Objects ORDER BY ObjectID"));
        }

        [Fact]
        public void DuplicateObjectsAreMergedUntilNoneAreLeft()
        {
            Run("INSERT INTO Objects VALUES (100, 'Root', NULL, 1, 10, 20), (101, 'Root', NULL, 1, 10, 20), (102, 'Child', 100, 1, 10, 20), (103, 'Child', 101, 1, 10, 20);" +
                "INSERT INTO Attributes VALUES (200, 'A', 101), (201, 'B', 103);");
            Assert.Equal("100|NULL;102|100", Query("IDRS", "SELECT ObjectID, ParentObjectID FROM Objects ORDER BY ObjectID"));
            Assert.Equal("200|100;201|102", Query("IDRS", "SELECT AttributeID, ObjectID FROM Attributes ORDER BY AttributeID"));
        }

        [Fact]
        public void DuplicateAttributesAreMergedKeepingTheirValues()
        {
            Run("INSERT INTO Objects VALUES (100, 'O', NULL, NULL, NULL, NULL); INSERT INTO Attributes VALUES (200, 'A', 100), (201, 'A', 100);" +
                "INSERT INTO AttributeValues VALUES (300, 200, 1, 0, NULL), (301, 201, 1, 0, 'v1'), (302, 201, 2, 0, 'v2');");
            Assert.Equal("200", Query("IDRS", "SELECT AttributeID FROM Attributes"));
            Assert.Equal("300|200|1|0|v1;302|200|2|0|v2", Query("IDRS", "SELECT * FROM AttributeValues ORDER BY AttributeValueID"));
        }

        [Fact]
        public void InvalidDeviceNamesTakeTheirUniqueID()
        {
            // an empty AssetHistory stops no job
            Run("", "INSERT INTO NetworkDevices VALUES ('q', 'bad name', X'44455630'), ('q', 'Good-01', X'41'), ('q', 'bad name', X'44455631');");
            Assert.Equal("DEV0;Good-01;DEV1", Query("SystemMonitor", "SELECT Name FROM NetworkDevices ORDER BY rowid"));
        }

        [Fact]
        public void WithoutTheSqlInstanceNothingIsChanged()
        {
            string output = Run("INSERT INTO AssetHistory VALUES (2, X'42', 't2', '<DevInfo/>');", "INSERT INTO NetworkDevices VALUES ('q', 'bad name', X'41');", registry: false);
            Assert.Contains("Unable to get SmartSystems Sql Instance", output);
            Assert.Equal("2|<DevInfo/>", Query("IDRS", "SELECT HistoryID, AssetMessage FROM AssetHistory ORDER BY HistoryID"));
            Assert.Equal("bad name", Query("SystemMonitor", "SELECT Name FROM NetworkDevices"));
        }
    }
}
