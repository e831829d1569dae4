/*
 * Exercises the library against a TmtDevice on a pseudo-terminal, checking both what the device
 * stored and what the library parsed. xUnit builds a new instance for each test, so every test
 * gets its own device, database and initialized SelvedexTMT. Each test sends a command and waits
 * with WaitFor for the device or library state to change. LetTheHandlerFinish then pauses before
 * the next command, so that replies are not merged into one. Dispose closes the port before the
 * device removes its link and the directory is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JalviLix;
using LORECaBL;
using Stubs;
using Xunit;

public class DeviceTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("tmt").FullName;
    private readonly TmtDevice device;
    private readonly SelvedexTMT tmt = new SelvedexTMT();

    public DeviceTests()
    {
        string port = Path.Combine(dir, "COM5");
        // 1201 and 4711 come back as MANF_ID and MANF_reserve_1.
        device = new TmtDevice(port, 1201, 4711, 2, 3, 4);
        Environment.SetEnvironmentVariable("PNP_ENTITIES", "Prolific USB-to-Serial Comm Port (" + port + ")");
        DataAccesscs.DataPath = Path.Combine(dir, "TMT.db");
        // Asserting here fails a test before its body runs if the USB serial port is not found.
        Assert.Equal(0, tmt.Initialization(0));
    }

    public void Dispose()
    {
        LetTheHandlerFinish();
        tmt.Close();
        device.Dispose();
        Environment.SetEnvironmentVariable("PNP_ENTITIES", null);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Unlike Program.Wait, this asserts after the 5 s limit, so a reply that never comes fails the
    /// test.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < 5000)
            Thread.Sleep(20);
        Assert.True(condition());
    }

    // The library's handler reads what came 150 ms after a reply's first byte and takes it as one
    // reply, answering D0 or D2 then: the next command or the end of a test waits until then.
    private static void LetTheHandlerFinish()
    {
        Thread.Sleep(500);
    }

    [Fact]
    public void ReadManuInfo_FillsTheIdentityAndDetectsTheDevice()
    {
        // The value is preset to -5 to show that a failed detection still writes 0.
        long type = -5;
        Assert.Equal(-1, tmt.Set_Detect_type(ref type));
        Assert.Equal(0, type);
        Assert.Equal(0, tmt.Read_MANU_INFO());
        WaitFor(() => tmt.ReceiveID_Finished);
        Assert.Equal(1201, tmt.selvedexConfig[0].MANF_ID);
        Assert.Equal(4711, tmt.selvedexConfig[0].MANF_reserve_1);
        Assert.True(tmt.timerSeriesID.Enabled);
        Assert.Equal(0, tmt.Set_Detect_type(ref type));
        Assert.Equal(15, type);

        // An identity frame the library never asked for is still taken in. The 0x00 right after it
        // falls inside the 150 ms window, and the frame is parsed anyway.
        device.Identity[1] = 4712;
        device.Send(0xF2, device.Identity);  // an identity frame, and a stray byte after it
        device.Send(0x00);
        WaitFor(() => tmt.selvedexConfig[0].MANF_reserve_1 == 4712);
        device.Send(0x00);  // a stray byte alone
        LetTheHandlerFinish();
        // A lone stray byte is discarded and not left in the receive buffer.
        Assert.Empty(tmt.StrRecive);
    }

    [Fact]
    public void LoadConfig_WritesTheValuesThatReadConfigBringsBack()
    {
        // Levels become 0x7FFFFF times 10^((dB−90)/20), truncated. For example 70 gives 838860.7,
        // so 838860; 84 gives 4204262 and 60 gives 265271. MidFre values are stored unchanged.
        SelvedexConfig config = new SelvedexConfig(0) { number_of_programs = 3, Now_Program = 2 };
        config.Ampower = new[] { 84, 70, 60, 90 };
        config.MidFre = new[] { 5, 10, 15, 20 };
        Assert.Equal(0, tmt.Load_Config(config));
        // The device replaces its whole Config array after reading all 25 values, so one changed
        // entry means the write is complete.
        WaitFor(() => device.Config[1] == 3);
        LetTheHandlerFinish();
        Assert.Equal(new[] { 2, 3 }, device.Config.Take(2));
        Assert.Equal(new[] { 4204262, 838860, 265271, TmtDevice.Hex7FFFFF }, device.Config.Skip(9).Take(4));
        Assert.Equal(config.MidFre, device.Config.Skip(17).Take(4));

        bool ran = false;
        tmt.configthreading = new Thread(() => ran = true);
        Assert.Equal(0, tmt.Read_Config());
        WaitFor(() => ran);
        Assert.True(tmt.ReadConfig_Finished);
        Assert.Equal(new[] { 2, 3 }, new[] { tmt.selvedexConfig[0].Now_Program, tmt.selvedexConfig[0].number_of_programs });
        Assert.Equal(config.Ampower, tmt.selvedexConfig[0].Ampower);
        Assert.Equal(config.MidFre, tmt.selvedexConfig[0].MidFre);

        // After this second write, the read-back is expected to give 0 rather than the 7 that was
        // written.
        config.Now_Program = 7;
        tmt.Load_Config(config);
        WaitFor(() => device.Config[0] == 7);
        LetTheHandlerFinish();
        tmt.Read_Config();  // configthreading has run already
        WaitFor(() => tmt.selvedexConfig[0].Now_Program == 0);

        // A SelvedexTMT that was never initialized returns 1 from Read_Config.
        Assert.Equal(1, new SelvedexTMT().Read_Config());
    }

    [Fact]
    public void LoadTMTFre_SendsTheLevelsToTheDevice()
    {
        // Alternating 70 and 90 dB arrive as 838860 and 0x7FFFFF, the same scale as the
        // configuration levels.
        tmt.Load_TMTFre(0, 0, 0, 0, Enumerable.Range(0, 256).Select(i => i % 2 == 0 ? 70 : 90).ToArray());
        WaitFor(() => device.Spectrum[0] != TmtDevice.Hex7FFFFF);
        Assert.Equal(838860, device.Spectrum[0]);
        Assert.Equal(TmtDevice.Hex7FFFFF, device.Spectrum[1]);
        Assert.Equal(tmt.PointdB, device.Spectrum);
    }

    [Fact]
    public void ReadFreGain_ReadsTheSpectrumBack()
    {
        int[] beq = Enumerable.Range(0, 256).Select(i => 40 + i % 50).ToArray();
        tmt.Load_TMTFre(0, 0, 0, 0, beq);
        WaitFor(() => device.Spectrum[0] != TmtDevice.Hex7FFFFF);
        LetTheHandlerFinish();
        // The reference is kept so that WaitFor can see the array being replaced. The expected
        // result is each level minus 50: 40 becomes −10 and 89 becomes 39.
        int[] before = tmt.data;
        Assert.Equal(1, tmt.Read_Fre_Gain());
        WaitFor(() => tmt.data != before);
        Assert.Equal(beq.Select(v => v - 50), tmt.data);
    }

    [Fact]
    public void Locks_ReachTheDevice()
    {
        Assert.Equal(0, tmt.Lock_Fre_Gain());
        Assert.Equal(0, tmt.Lock_All());
        WaitFor(() => device.FreGainLocked && device.AllLocked);
    }

    [Fact]
    public void Sound_PlaysTheToneAndTheAnswerStopsTheRepeat()
    {
        Assert.Equal(0, tmt.AudionMeterOpen());
        WaitFor(() => device.MeterOn);
        tmt.RepeatAudionMeterParam_send = true;
        // Both the timer and the repeat flag are set, so the test can check that the EE answer
        // clears both.
        tmt.soundTimer.Enabled = true;
        Assert.Equal(0, tmt.SoundTitle());
        Assert.Equal(0, tmt.Sound(1000, 70, 500));
        WaitFor(() => device.Tone != null);
        // Frequency and duration go out unchanged; 70 dB goes out as 83886, one hundredth of
        // 0x7FFFFF.
        Assert.Equal(new[] { 1000, 83886, 500 }, device.Tone);
        WaitFor(() => !tmt.RepeatAudionMeterParam_send);
        Assert.False(tmt.soundTimer.Enabled);
        Assert.Equal(0, tmt.AudionMeterClose());
        WaitFor(() => !device.MeterOn);
    }

    [Fact]
    public void Close_ClosesThePort()
    {
        tmt.Lock_All();
        Assert.True(tmt.sp.IsOpen);
        // Close comes 50 ms later, while the handler is still inside its 150 ms wait, and the port
        // must close anyway.
        device.Send(0xEE);  // an answer that the handler reads 150 ms later
        Thread.Sleep(50);
        tmt.Close();
        Assert.False(tmt.sp.IsOpen);
    }
}
