using System;
using System.Data;
using System.IO;
using System.Linq;
using JalviLix;
using LORECaBL;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LibraryTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("tmt").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PNP_ENTITIES", null);
        SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Initialization_TakesTheUsbToSerialPortAndRefusesCom1OrNone()
    {
        // The path only has to name the port inside the adapter's entity name. The library takes
        // it over the plain COM1 entry.
        string port = Path.Combine(dir, "COM7");
        Environment.SetEnvironmentVariable("PNP_ENTITIES", "Communications Port (COM1);Prolific USB-to-Serial Comm Port (" + port + ")");
        SelvedexTMT tmt = new SelvedexTMT();
        Assert.Equal(0, tmt.Initialization(0));
        Assert.Equal(port, tmt.sp.PortName);
        // Interface type 6 is accepted and type 1 is refused.
        Assert.Equal(0, tmt.Set_interface_type(6));
        Assert.Equal(-1, tmt.Set_interface_type(1));

        // Three setups are refused: COM1 alone, two Communications Ports with no USB-to-Serial
        // adapter, and no entities at all.
        Environment.SetEnvironmentVariable("PNP_ENTITIES", "Communications Port (COM1)");
        Assert.Equal(-1, new SelvedexTMT().Initialization(0));
        Environment.SetEnvironmentVariable("PNP_ENTITIES", "Communications Port (COM1);Communications Port (COM3)");
        Assert.Equal(-1, new SelvedexTMT().Initialization(0));
        Environment.SetEnvironmentVariable("PNP_ENTITIES", null);
        Assert.Equal(-1, new SelvedexTMT().Initialization(0));
    }

    [Fact]
    public void LoadTMTFre_CreatesTheTableAndCalibratesByTheSeriesRow()
    {
        DataAccesscs.DataPath = Path.Combine(dir, "TMT.db");
        SelvedexTMT tmt = new SelvedexTMT();
        // With an empty database, the first load creates TMTTable, which the query then finds.
        // With no row in it, every point stays at 0x7FFFFF.
        int[] beq = Enumerable.Repeat(90, 256).ToArray();
        tmt.Load_TMTFre(0, 0, 0, 0, beq);
        DataTable dt = null;
        Assert.Equal(0, new DataAccesscs(DataAccesscs.DataPath).QueryInfo("select * from TMTTable", ref dt));
        Assert.All(tmt.PointdB, v => Assert.Equal(SelvedexTMT.Hex7FFFFF, v));

        using (SqliteConnection conn = new SqliteConnection("Data Source=" + DataAccesscs.DataPath))
        using (SqliteCommand cmd = conn.CreateCommand())
        {
            conn.Open();
            string[] columns = Enumerable.Range(0, 256).Select(i => "dB" + i).ToArray();
            // Fills all 256 columns, dB0 to dB255, with 83 for TypeName 3809, passed as
            // parameters.
            cmd.CommandText = "insert into TMTTable(TypeName, " + string.Join(", ", columns) + ") values (@type, @" + string.Join(", @", columns) + ")";
            cmd.Parameters.AddWithValue("@type", "3809");
            foreach (string column in columns)
                cmd.Parameters.AddWithValue("@" + column, "83");
            cmd.ExecuteNonQuery();
        }
        tmt.Load_TMTFre(0, 0, 0, 0, beq);
        // With the row present, each point lands near 4204262, about half of 0x7FFFFF. That is the
        // value 84 dB gives in DeviceTests, and the range allows for rounding.
        Assert.All(tmt.PointdB, v => Assert.InRange(v, 4204250, 4204270));
    }
}
