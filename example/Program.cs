using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JalviLix;
using LORECaBL;
using Stubs;

// Drives the device stand-in through the library as a host program would.
public static class Program
{
    public static void Main()
    {
        string dir = Directory.CreateTempSubdirectory("tmt").FullName;
        string port = Path.Combine(dir, "COM3");
        // The identity values fill the device's Identity array; 1201 and 3809 come back as MANF_ID
        // and MANF_reserve_1. The using block removes the link only after Close has run.
        using (TmtDevice device = new TmtDevice(port, 1201, 3809, 0, 1, 0))
        {
            // As Windows lists the adapter among its PnP entities.
            Environment.SetEnvironmentVariable("PNP_ENTITIES", "Communications Port (COM1);Prolific USB-to-Serial Comm Port (" + port + ")");
            // Placed in the temporary directory, so the database file is deleted with it at the
            // end.
            DataAccesscs.DataPath = Path.Combine(dir, "TMT.db");
            SelvedexTMT tmt = new SelvedexTMT();
            Console.WriteLine("Initialization: " + tmt.Initialization(0) + " on " + tmt.sp.PortName);

            tmt.Read_MANU_INFO();
            // Read_MANU_INFO only sends the request. Wait gives up silently after 5 s, so the
            // lines below print whatever has arrived by then.
            Wait(() => tmt.ReceiveID_Finished);
            long type = 0;
            // The tests expect -1 and type 0 before the identity arrives, and 0 and type 15 after
            // it.
            int detected = tmt.Set_Detect_type(ref type);
            Console.WriteLine("Identity: MANF_ID " + tmt.selvedexConfig[0].MANF_ID + ", series " + tmt.selvedexConfig[0].MANF_reserve_1
                + "; Set_Detect_type " + detected + ", type " + type);

            // The device stores the four levels at Config 9 to 12 and MidFre at 17 to 20; 84 dB
            // reaches it as 4204262.
            SelvedexConfig config = new SelvedexConfig(0) { number_of_programs = 3, Now_Program = 2, Power_On_Delay = 1 };
            config.Ampower = new[] { 84, 70, 60, 90 };
            config.MidFre = new[] { 5, 10, 15, 20 };
            Console.WriteLine("Load_Config: " + tmt.Load_Config(config));
            Thread.Sleep(500);
            bool shown = false;
            // A new Thread is assigned before each Read_Config, because a Thread can be started
            // only once; it runs once the configuration reply has been taken in.
            tmt.configthreading = new Thread(() =>
            {
                SelvedexConfig read = tmt.selvedexConfig[0];
                Console.WriteLine("Read_Config: programs " + read.number_of_programs + ", program " + read.Now_Program
                    + ", levels " + string.Join("/", read.Ampower) + " dB, centre frequencies " + string.Join("/", read.MidFre));
                shown = true;
            });
            tmt.Read_Config();
            Wait(() => shown);

            // Gives the levels 60 to 89, repeating: i = 29 gives 89 and i = 30 gives 60 again.
            int[] beq = Enumerable.Range(0, 256).Select(i => 60 + i % 30).ToArray();
            tmt.Load_TMTFre(0, 0, 0, 0, beq);
            Thread.Sleep(500);
            // Wait compares references, so it ends only when Read_Fre_Gain replaces the array. The
            // tests expect the values to be the sent levels minus 50, so 60 61 62 prints as 10 11
            // 12.
            int[] before = tmt.data;
            tmt.Read_Fre_Gain();
            Wait(() => tmt.data != before);
            Console.WriteLine("Load_TMTFre " + string.Join(" ", beq.Take(8)) + " ... dB; Read_Fre_Gain " + string.Join(" ", tmt.data.Take(8)) + " ...");

            Console.WriteLine("Lock_Fre_Gain: " + tmt.Lock_Fre_Gain() + ", Lock_All: " + tmt.Lock_All());

            tmt.AudionMeterOpen();
            // Set before Sound so that the device's EE answer can be seen clearing it.
            tmt.RepeatAudionMeterParam_send = true;
            tmt.SoundTitle();
            Console.WriteLine("Sound 1000 Hz, 70 dB, 500 ms: " + tmt.Sound(1000, 70, 500));
            Wait(() => !tmt.RepeatAudionMeterParam_send);
            Console.WriteLine("Tone answered: RepeatAudionMeterParam_send " + tmt.RepeatAudionMeterParam_send);
            tmt.AudionMeterClose();

            // Lets the handler finish reading the EE answer before the port closes.
            Thread.Sleep(500);
            tmt.Close();
            Console.WriteLine("Close: port open " + tmt.sp.IsOpen);
        }
        Directory.Delete(dir, true);
    }

    private static void Wait(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < 5000)
            Thread.Sleep(20);
    }
}
