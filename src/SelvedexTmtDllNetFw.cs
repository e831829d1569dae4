/*
 * Drives a serial-attached device from a COM-visible class. Initialization picks the port from WMI
 * Plug and Play names and sets it to 19200 baud 8N1, and Spwrite opens it lazily on the first
 * command. Commands go out as single bytes or byte pairs, and multi-value payloads are packed as
 * big-endian 24-bit words, with dB levels converted to and from linear values against full scale
 * Hex7FFFFF. Replies arrive in sp_DataReceived, which hex-encodes them into StrRecive and
 * dispatches on the first byte. Those handlers fill data or selvedexConfig[RL], or, for d0 and d2
 * answers, send the payload left in byteString. Uploads therefore take two steps: Load_TMTFre or
 * Load_Config fills byteString and sends only a header byte, and the device's answer triggers the
 * payload write.
 */
using System;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.Data;
using System.Collections;
using System.Timers;
using LORECaBL;
using System.Runtime.InteropServices;

namespace JalviLix
{
    /// <summary>
    /// Members take the default values 0 upward in declaration order, so Wisdom_input_mux is 0 and
    /// VC_Enable is 18; inserting or reordering members changes the number behind every later one.
    /// </summary>
    public enum ComboBoxSign
    {
        Wisdom_input_mux,
        input_mux,
        Vanguard_3_input_mux,
        Power_On_Delay,
        Tone_Level,
        Low_Battery_Warning,
        Tone_Frequency,
        number_of_programs,
        POD,
        Noise_Reduction,
        FBC_Enable,
        Noise_Level,
        Vanguard23_Noise_Noise_Reduction,
        AD_Sens,
        Switch_Tone,
        FB_Notch,
        Low_Cut,
        High_Cut,
        VC_Enable
    }

    /// <summary>
    /// MulGetHardwareInfo puts a member's name straight into the query text, so each name must
    /// match a WMI class name exactly; renaming a member changes which class is queried.
    /// </summary>
    public enum HardwareEnum
    {
        // 硬件
        Win32_Processor, // CPU 处理器
        Win32_PhysicalMemory, // 物理内存条
        Win32_Keyboard, // 键盘
        Win32_PointingDevice, // 点输入设备，包括鼠标。
        Win32_FloppyDrive, // 软盘驱动器
        Win32_DiskDrive, // 硬盘驱动器
        Win32_CDROMDrive, // 光盘驱动器
        Win32_BaseBoard, // 主板
        Win32_BIOS, // BIOS 芯片
        Win32_ParallelPort, // 并口
        Win32_SerialPort, // 串口
        Win32_SerialPortConfiguration, // 串口配置
        Win32_SoundDevice, // 多媒体设置，一般指声卡。
        Win32_SystemSlot, // 主板插槽 (ISA & PCI & AGP)
        Win32_USBController, // USB 控制器
        Win32_NetworkAdapter, // 网络适配器
        Win32_NetworkAdapterConfiguration, // 网络适配器设置
        Win32_Printer, // 打印机
        Win32_PrinterConfiguration, // 打印机设置
        Win32_PrintJob, // 打印机任务
        Win32_TCPIPPrinterPort, // 打印机端口
        Win32_POTSModem, // MODEM
        Win32_POTSModemToSerialPort, // MODEM 端口
        Win32_DesktopMonitor, // 显示器
        Win32_DisplayConfiguration, // 显卡
        Win32_DisplayControllerConfiguration, // 显卡设置
        Win32_VideoController, // 显卡细节。
        Win32_VideoSettings, // 显卡支持的显示模式。

        // 操作系统
        Win32_TimeZone, // 时区
        Win32_SystemDriver, // 驱动程序
        Win32_DiskPartition, // 磁盘分区
        Win32_LogicalDisk, // 逻辑磁盘
        Win32_LogicalDiskToPartition, // 逻辑磁盘所在分区及始末位置。
        Win32_LogicalMemoryConfiguration, // 逻辑内存配置
        Win32_PageFile, // 系统页文件信息
        Win32_PageFileSetting, // 页文件设置
        Win32_BootConfiguration, // 系统启动配置
        Win32_ComputerSystem, // 计算机信息简要
        Win32_OperatingSystem, // 操作系统信息
        Win32_StartupCommand, // 系统自启动程序
        Win32_Service, // 系统安装的服务
        Win32_Group, // 系统管理组
        Win32_GroupUser, // 系统组帐号
        Win32_UserAccount, // 用户帐号
        Win32_Process, // 系统进程
        Win32_Thread, // 系统线程
        Win32_Share, // 共享
        Win32_NetworkClient, // 已安装的网络客户端
        Win32_NetworkProtocol, // 已安装的网络协议
        /// <summary>
        /// Initialization queries this class and reads each entity's Name property to find the
        /// device's port.
        /// </summary>
        Win32_PnPEntity,//all device
    }

    /// <summary>
    /// 错误，成功代码
    /// </summary>
    public enum Errorcode
    {
        Success=0,          //成功
        NoCom=-1,           //没有Com口
        Retry=2,            //重试
        ComDown=3,          //Com口掉线
        WriteError = 4,     //写数据失败
        ErrorData=5,        //错误数据
    }
    /// <summary>
    /// SelvedexConfig
    /// </summary>
    public struct SelvedexConfig
    {
        /// <summary>
        /// One device configuration. Load_Config and ReceiveConfig map it to a 25-value frame: five
        /// scalars, then four entries each of VC_Value, Ampower, NoiseType, MidFre and WideFre, so
        /// the arrays are indexed 0 to 3.
        /// </summary>
        public int number_of_programs;  // 0~4
        public int Now_Program;         // 0~4
        public int Power_On_Delay;      // 0~3
        public int VC_Enable;           // 0~1
        public int VC_Controltype;      // 0~1
        public int[] VC_Value;//00~01 psp edit.用来保存VC的值 // 0~1
        public int[] Ampower;           //0~120dB
        public int[] NoiseType;         // 0~3 : BWN
        public int[] MidFre;            // 0~3 : 0~31
        public int[] WideFre;           // 0~3 : 0~31
        /// <summary>
        /// Filled from the first value of an f2 reply through an Int16 cast, so a received 32768 is
        /// stored as -32768.
        /// </summary>
        public Int16 MANF_ID;           //0～2299
        /// <summary>
        /// Set from the second f2 value; while it is nonzero, Set_Detect_type succeeds and
        /// adjustFre uses it as the TMTTable row name.
        /// </summary>
        public long MANF_reserve_1;         //<=7.2秒 测试时间
        public long MANF_reserve_2;         //0~7 psp edit.此位用来保存Vanguard23 Noise Reduction的值
        public long MANF_reserve_3;         // 0 or 1 
        public long MANF_reserve_4;         //Judgement 测试结果
        public long MANF_reserve_5;         //0~1 psp edit.表示高频补偿，0为打开，1为关闭
        public long MANF_reserve_6;         //Distortion 失真结果
        public long MANF_reserve_7;         //0~7 psp edit.Distortion 失真偏移值，0~7分别为-4dB,-3dB,-2dB,-1dB,0dB,+1dB,+2dB,+3dB
        public long MANF_reserve_8;         //Input Level
        public long MANF_reserve_9;         //Input Level Shift
        public long MANF_reserve_10;        //Max Gain *u(h)
        /// <summary>
        /// Only this constructor allocates the four-entry arrays; a default SelvedexConfig has null
        /// arrays, which Load_Config and ReceiveConfig index without checking.
        /// </summary>
        public SelvedexConfig(int args)
        {
            number_of_programs =
            Now_Program =
            Power_On_Delay =
            VC_Enable =
            VC_Controltype =0;
            VC_Value=new int[4];
            Ampower = new int[4];
            NoiseType =new int[4];
            MidFre = new int[4];
            WideFre = new int[4];
            MANF_ID = 0;
            MANF_reserve_1=0;
            MANF_reserve_2 = 0;
            MANF_reserve_3=0;
            MANF_reserve_4 = 0;
            MANF_reserve_5 =0;
            MANF_reserve_6 = 0;
            MANF_reserve_7 = 0;
            MANF_reserve_8=0;
            MANF_reserve_9 = 0;
            MANF_reserve_10 = 0;

        }

    }
    /// <summary>
    /// COM API
    /// </summary>
    /// 

    [ComVisible(true)]
    [Guid("AB37BF1F-C755-4EA0-92A6-341D081D90B3")]
    [ProgId("JalviLix.SelvedexTMT")]
    public class SelvedexTMT : IMyClass
    {
        public static int ValueDiff = 131072; // Hex20000
        public static int ValueOutDiff = 20480; // 输入电平差值5000 * 256/63

        public static int maxValueOut = 151552; // 输入满电平37000 * 256/63
        public static int maxNoise = 2359296; // 噪音电平最大值576000 * 256/63
        /// <summary>
        /// 2^23 - 1, the largest positive 24-bit signed value: the full-scale reference for every
        /// dB conversion here and the clamp applied to parsed and computed levels.
        /// </summary>
        public static int Hex7FFFFF = 8388607;
        #region public
        /// <summary>
        /// sp_DataReceived enables this timer after it has parsed an f2 reply.
        /// </summary>
        public System.Timers.Timer timerSeriesID = new System.Timers.Timer(100);
        public System.Timers.Timer timerWriteSeriesID = new System.Timers.Timer(100);
        /// <summary>
        /// sp_DataReceived sets this true after parsing an f2 reply; nothing in this class sets it
        /// back to false.
        /// </summary>
        public bool ReceiveID_Finished = false; //要读写产品标识符，关闭计时器的时候必须完成工作
        public bool WriteID_Finished = false;   //写产品标识符
        public bool FristTimeFrash = true;  
        /// <summary>
        /// The one port shared by every command and by the receive handler. Initialization only
        /// configures it and closes it if it is open; Spwrite opens it on the first write.
        /// </summary>
        public SerialPort sp = new SerialPort();
        /// <summary>
        /// Readiness flag: 0 means a port was found and configured, -1 means not. GetPortName,
        /// Initialization and Lock_Fre_Gain set it; Read_Fre_Gain, Lock_All, Read_Config and
        /// Load_Config send only while it is 0.
        /// </summary>
        public int s = -1;//8050 port config True:successful. False:failed
        public int Flag = 0;//判断是否实验过
        public int Tflag = 0;//softName
        public int[] BEQ = new int[16];
        public int NoiseType;
        /// <summary>
        /// sp_DataReceived disables this timer when a 99 or ee reply arrives.
        /// </summary>
        public System.Timers.Timer soundTimer = new System.Timers.Timer(100);//声频计时器
        public System.Timers.Timer InitConfigTimer = new System.Timers.Timer(100);//参数配置计时器
        public bool RepeatAudionMeterParam_send = false;    //重复发送声频
        public bool RepeatSend_Finished = false;    //重复发送声频计时器标志位
        /// <summary>
        /// sp_DataReceived sets this true after any f1 reply has been passed to ReceiveConfig.
        /// </summary>
        public bool ReadConfig_Finished = false;    //读操作计时器标志位

        #endregion
        #region private
        /// <summary>
        /// Buffer of lowercase hex pairs that grows across DataReceived events. Each handled frame
        /// empties it, so a frame split over several events is put back together here.
        /// </summary>
        public string StrRecive = string.Empty;
        /// <summary>
        /// Two slots indexed by RL. Initialization replaces both with freshly allocated configs.
        /// </summary>
        public SelvedexConfig[] selvedexConfig=new SelvedexConfig[2];
        public SelvedexConfig a =new SelvedexConfig(0);
        /// <summary>
        /// Selects the slot in selvedexConfig and sName for every later call; Initialization sets
        /// it.
        /// </summary>
        public int RL=0;
        /// <summary>
        /// Port names found per RL slot; Initialization compares the two to decide whether to
        /// rename sp.
        /// </summary>
        public string[] sName = new string[2];

        /// <summary>
        /// 处理之后的19003 点频率数据
        /// </summary>
        public int[] PointdB = new int[256];
        /// <summary>
        /// Target of ReceiveAllData; a valid f0 frame replaces this array with a new 256-entry one
        /// through the ref parameter.
        /// </summary>
        public int[] data = new int[260];
        /// <summary>
        /// Scratch array for Load_Config, filled in the fixed 25-value frame order before packing.
        /// </summary>
        public int[] cfg = new int[25];
        #endregion

        #region COM Interface
        public void Initialize()
        {
            sp.DataReceived -= new SerialDataReceivedEventHandler(sp_DataReceived);
            sp.DataReceived += new SerialDataReceivedEventHandler(sp_DataReceived);
        }
        public Thread configthreading;    //17：参数计时器
        /// <summary>
        /// Payload written by sp_DataReceived after a d0 or d2 answer. Load_TMTFre and Load_Config
        /// rebuild it before sending their header byte, so a second upload started before the first
        /// answer replaces the payload the first answer sends.
        /// </summary>
        public byte[] byteString;
        #region Hardware Get
        /// <summary>
        /// Runs a WMI query for every instance of the given class and keeps each propKey value that
        /// contains "COM". Returns an empty array when none match and null if the query throws;
        /// Initialization treats both the same way.
        /// </summary>
        private string[] MulGetHardwareInfo(HardwareEnum hardType, string propKey)
        {
            List<string> strs = new List<string>();
            try
            {
                // The enum member's name becomes the class name in the query, for example "select
                // * from Win32_PnPEntity".
                using (var searcher = new ManagementObjectSearcher("select * from " + hardType))
                {
                    var hardInfos = searcher.Get();
                    foreach (var hardInfo in hardInfos)
                    {
                        if (hardInfo.Properties[propKey].Value != null)
                        {
                            // The match is case-sensitive, so only names containing the uppercase
                            // text "COM" are kept.
                            if (hardInfo.Properties[propKey].Value.ToString().Contains("COM"))
                            {
                                strs.Add(hardInfo.Properties[propKey].Value.ToString());
                            }
                        }
                    }
                }
                return strs.ToArray();
            }
            catch
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// 连接TMT噪音
        /// </summary>
        /// <param name="RL">0：左声道 1：右声道</param>
        /// <returns></returns>
        public int Initialization(int RL)
        {
            // RL is stored before anything can fail, so later calls use this slot even when no
            // port is found.
            this.RL = RL;
            // Both slots are reset, which also discards any config or series data already read for
            // the other RL.
            selvedexConfig[0] = new SelvedexConfig(0);
            selvedexConfig[1] = new SelvedexConfig(0);
            var hardInfos = MulGetHardwareInfo(HardwareEnum.Win32_PnPEntity, "Name");
            try
            {
                if (hardInfos == null || hardInfos.Length == 0)
                {
                    // No candidate names leaves s at -1, and the method reaches the final return
                    // of -1.
                    s = -1;
                }
                else
                {
                    // GetPortName writes the port name into sName[RL] and sets s to 0 only if some
                    // name contains "USB-to".
                    GetPortName(hardInfos, ref sName[RL]);
                    // When both slots hold the same name, for example a second call with RL 1 that
                    // finds the same port as RL 0, the port name is left as it already is.
                    if (sName[0] != sName[1])
                    {
                        sp.PortName = sName[RL];
                    }
                    // No USB-to name, or COM1, is treated as not being the device.
                    if (s != 0 || sName[RL] == "COM1" || sName[RL] == ""||sName[RL]==null)
                    {
                        sp.Close();
                        s = -1;
                        return s;
                    }
                    // These settings take effect when Spwrite later opens the port.
                    sp.ReadBufferSize = 8192;
                    sp.WriteBufferSize = 8192;
                    // Initialize removes the handler before adding it, so sp_DataReceived runs once
                    // for each reply however often either is called.
                    Initialize();
                    // 19200 baud, 8 data bits, no parity, one stop bit, with RTS and DTR raised.
                    sp.BaudRate = 19200;
                    sp.RtsEnable = true;
                    sp.DtrEnable = true;
                    sp.StopBits = StopBits.One;
                    sp.Parity = Parity.None;
                    sp.DataBits = 8;
                    // With these timeouts a write blocked for one second throws TimeoutException,
                    // which Spwrite turns into its failure result 1.
                    sp.ReadTimeout = 1000;
                    sp.WriteTimeout = 1000;
                    try
                    {
                        // An already-open port is closed here so the new settings apply when
                        // Spwrite reopens it; the 50 ms pause follows the close.
                        if (sp.IsOpen)
                        {
                            sp.Close();
                        }
                        Thread.Sleep(50);
                        // s becomes 0 here only after the port name checks have passed.
                        s = 0;
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {

            }
            
            // Returns 0 when the port is ready for commands and -1 otherwise.
            return s;

        }

        /// <summary>
        /// 设置接口类型
        /// </summary>
        /// <param name="type">6:TMT
        /// 成功：0
        /// 错误：-1</param>
        /// <returns></returns>
        public Int16 Set_interface_type(Int16 type)
        {
            // Only type 6 is accepted; no state changes either way.
            if (type == 6)
            {
                return 0;

            }
            else return -1;
        }

        /// <summary>
        /// 获取设备类型
        /// </summary>
        /// <param name="type">配置寄存器在该函数时默认成功，实验时获取
        /// 若未接入设备，则返回-1</param>
        /// <returns></returns>
        public Int16 Set_Detect_type(ref long type)
        {
            // MANF_reserve_1 becomes nonzero only after ReceiveSeriesID has parsed an f2 reply, so
            // Read_MANU_INFO must have been sent and answered first. Otherwise type is 0 and the
            // result is -1.
            if (selvedexConfig[RL].MANF_reserve_1 != 0)
            {
                type = 15;//1、2、3、4没有POD 5+15 
                return 0;
            }
            else
            {
                type = 0;
                return -1;
            }
        }

        /// <summary>
        /// 返回串口
        /// </summary>
        /// <returns></returns>
        public int GetPortName(string[] InfoData, ref string UsbCOM)
        {
            // Each entry overwrites UsbCOM with its first parenthesized text, and the loop stops
            // at the first name containing "USB-to". Example: ["Port (COM1)", "X USB-to Y (COM4)"]
            // gives "COM4" and s = 0. With no match, UsbCOM holds the last entry's text and s is
            // -1; an empty array leaves both unchanged.
            foreach (string arg in InfoData)
            {
                // The lazy pattern takes the first parentheses only, so "A (x) (COM3)" yields "x".
                // A name without parentheses yields an empty string.
                Regex regex = new Regex(@"\((.*?)\)");//正则表达式处理串口名称
                Match m = regex.Match(arg);
                UsbCOM = m.Groups[1].ToString();
                if (arg.Contains("USB-to"))
                {
                    s = 0;
                    break;
                }
                else
                {
                    s = -1;
                }

            }
            return s;
        }


        /// <summary>
        /// 引用TMT API
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Waits 150 ms so a whole reply can arrive before reading; a port closed meanwhile is left
            // alone. Replies are hex-encoded and added to StrRecive, which builds up across events
            // until a known frame is complete.
            string hexByte = string.Empty;
            Thread.Sleep(150);
            if (!sp.IsOpen) return;
            // The buffer is sized from BytesToRead after the pause, and Resize trims it to the
            // count Read actually returned.
            byte[] buf = new byte[sp.BytesToRead];
            Array.Resize(ref buf, sp.Read(buf, 0, buf.Length));

            foreach (byte mybyte in buf)//转换成文本
            {
                // Convert.ToString gives lowercase hex, which is why every case label below is
                // lowercase.
                hexByte = Convert.ToString(mybyte, 16);//十六进制
                hexByte = hexByte.PadLeft(2, '0');
                StrRecive += hexByte;

            }

            // If more bytes came in during conversion, dispatch waits for the event that delivers
            // them.
            if (sp.BytesToRead == 0)
            {
                if (StrRecive.Length >= 2)
                {
                    // The first byte, as two hex characters, selects the frame type. Text with an
                    // unknown prefix is dropped.
                    switch (StrRecive.Substring(0, 2))
                    {

                        case "f0"://ReadAll
                            // 1540 hex characters is a 1-byte header, 256 three-byte values and 1
                            // trailing byte. Shorter text stays in StrRecive for the next event.
                            if (StrRecive.Length >= 1540)
                            {
                                ReceiveAllData(StrRecive, ref data);
                                StrRecive = string.Empty;
                            }
                            break;

                        case "f1"://ReadCfg
                            // There is no length check here: ReceiveConfig parses only a 25-value
                            // frame and sends a new f1 request otherwise. Either way the buffer is
                            // cleared afterwards.
                            ReceiveConfig(StrRecive, ref selvedexConfig[RL]);
                            StrRecive = string.Empty;
                            ReadConfig_Finished = true;
                            // configthreading is started only when it has been assigned and not
                            // yet started, as a Thread can be started only once.
                            if (configthreading?.ThreadState == ThreadState.Unstarted)
                                configthreading.Start();

                            break;

                        case "f2":
                            // 70 hex characters is a 2-character header, 11 values of 6 characters
                            // each, and 2 trailing characters; shorter text waits for more data.
                            // ReceiveSeriesID reads only the first five values.
                            if (StrRecive.Length >= 70)
                            {
                                ReceiveSeriesID(StrRecive, ref selvedexConfig[RL]);
                                StrRecive = string.Empty;
                                ReceiveID_Finished = true;
                                timerSeriesID.Enabled = true;
                            }
                            break;

                        // The device's answer to the 0xD0 header from Load_TMTFre: the handler
                        // replies 0x19 and then the 768-byte level payload.
                        case "d0":////单个电流配置写？功能改变
                            StrRecive = string.Empty;//连接一次计算
                            byte[] answerD0 =
                            {
                                  0x19     };
                            // These writes run on the DataReceived thread and bypass Spwrite.
                            sp.Write(answerD0, 0, 1);
                            sp.Write(byteString, 0, byteString.Length);
                            break;

                        // The answer to the 0xD2 header from Load_Config: the handler replies 0x06
                        // and then the 75-byte config payload.
                        case "d2"://软件名称
                            StrRecive = string.Empty;//连接一次计算
                            byte[] answerD2 =
                            {
                        0x06
                    };
                            sp.Write(answerD2, 0, 1);
                            sp.Write(byteString, 0, byteString.Length);
                            // A 5 ms pause follows the payload before the handler returns.
                            Thread.Sleep(5);
                            break;
                        // A 99 or ee reply stops repeated audio sending by clearing the flag and
                        // disabling soundTimer.
                        case "99"://波特率
                        case "ee":
                            StrRecive = string.Empty;
                            RepeatAudionMeterParam_send = false;
                            soundTimer.Enabled = false;
                            break;
                        default:
                            StrRecive = string.Empty;
                            break;

                    }
                }
            }
        }

        /// <summary>
        /// spwrite重写
        /// </summary>
        /// <param name="byte1">要发送的数据</param>
        /// <param name="length">数据长度</param>
        /// <returns>成功：0；失败：1</returns>
        private int Spwrite(byte[] byte1, int length)
        {
            // A closed port is opened on demand. An open failure is ignored here, and the Write
            // that follows on the still-closed port throws, which returns 1.
            if (!sp.IsOpen)
            {
                try
                {
                    sp.Open();
                }
                catch
                {

                }
            }
            try
            {
                sp.Write(byte1, 0, length);
            }
            catch
            {
                return 1;
            }
            // Returns 0 only if the write succeeded and the port is still open.
            if (sp.IsOpen) return 0;
            else return 1;
        }

        /// <summary>
        /// value值写入设备
        /// </summary>
        /// <param name="value">设置的值</param>
        /// <returns>失败：未知 成功：TRUE</returns>
        private int SpwriteValue(int[] value)
        {
            // Each value is scaled by 74898 and sent as three separate one-byte writes, 2 ms
            // apart. Example: 1 gives 74898 = 0x012492, sent as 01, 24, 92.
            byte[] byte1;
            int counts = value.Length;
            byte1 = new byte[counts];
            for (int i = 0; i < counts; i++)
            {
                // A product above 0xFFFFFF has more than six digits, and only the first six are
                // sent. For example 300 gives 0x156DB18, sent as 15, 6d, b1.
                string strWrite = Convert.ToString(value[i] * 74898, 16);
                strWrite = strWrite.PadLeft(6, '0');
                for (int j = 0; j < 3; j++)
                {
                    byte1[0] = Byte.Parse(strWrite.Substring(2 * j, 2), System.Globalization.NumberStyles.HexNumber);
                    Spwrite(byte1, byte1.Length);
                    Thread.Sleep(2);
                }

            }
            // Returns 0 whatever Spwrite reported.
            return 0;
        }

        /// <summary>
        /// 解析数据
        /// </summary>
        /// <param name="StartIndex"></param>
        /// <param name="Length"></param>
        /// <param name="BEQValue"></param>
        /// <param name="dBPointValue"></param>
        public void  FreDive16(int StartIndex,int Length,int BEQValue,ref int[] dBPointValue)
        {
            // Length is the end index, not a count: entries StartIndex through Length - 1 are set,
            // and nothing happens when StartIndex >= Length.
            for (int i= StartIndex; i < Length; i++)
                {
                    dBPointValue[i] = BEQValue;
                }

        }

        /// <summary>
        /// 将167帧数据转换成256点
        /// </summary>
        /// <param name="StartIndex"></param>
        /// <param name="Length"></param>
        /// <param name="ResValue"></param>
        /// <param name="FreValue"></param>
        public void PointDive(int StartIndex, int Length, int[] ResValue, ref int FreValue)
        {
            // Here Length is a count. A Length of 0 makes the integer division throw
            // DivideByZeroException; ReceiveAllData passes 1, so each value is copied unchanged.
            float result = 0;
            for (int i = StartIndex; i < StartIndex + Length; i++)
            {
                result += ResValue[i];
            }
            // Because of the precedence of the cast, the sum is truncated to int first and then
            // divided by Length, the count of values.
            FreValue = (int)result / Length;

        }

        /// <summary>
        /// 输入噪音类型，中心频率，噪音带宽，输入电平等参数，并调用发送数据(测试，压制)
        /// </summary>
        /// <param name="NoisType"></param>
        /// <param name="MidFre"></param>
        /// <param name="Wide"></param>
        /// <param name="Power"></param>
        public void Load_TMTFre(int NoisType, int MidFre, int Wide, int Power,int[] TMTBeq)
        {
            // TMTBeq must hold at least 256 dB values. Only those values decide the 256 levels
            // packed for upload.
            byte[] byte1;
            //Power到TMT类型的转换
            for (int i = 0; i < 256; i++)
            {
                // 90 dB maps to full scale, and each 20 dB lower divides by 10. For example 70
                // gives 0.1 * 8388607 = 838860. The 20.000 literal keeps the division fractional;
                // dividing by int 20 would drop fractions.
                PointdB[i] = (int)(Math.Pow(10, -(90 - TMTBeq[i]) / 20.000) * Hex7FFFFF); //以原始数据的作为基准电平
            }
            for (int Index = 0; Index < 256; Index++)
            {
                // Inputs above 90 dB would exceed full scale and are clamped.
                if (PointdB[Index] > Hex7FFFFF)
                {
                    PointdB[Index] = Hex7FFFFF;
                }

            }
            // adjustFre applies the per-device correction before StringParam packs 256 values into
            // 768 bytes in byteString.
            adjustFre(ref PointdB);
            StringParam(PointdB,ref byteString);

            byte1 = new byte[1];
            // Only the header byte goes out here; the payload follows when the device answers d0.
            byte1[0] = 0xD0;//改 D0符合tmt协议

            Spwrite(byte1, byte1.Length);
        }

        /// <summary>
        /// 调校函数
        /// </summary>
        /// <param name="NoiseFreData"></param>
        public void adjustFre(ref int[] NoiseFreData)
        {
            // Multiplies each point by a correction read from TMTTable through DataAccesscs,
            // choosing the row by the device's series value, and clamps the result to full scale.
            DataTable Dt = new DataTable();
            DataAccesscs dap = new DataAccesscs(DataAccesscs.DataPath);
            float[] freData = new float[256];
            // Used as the row name while no f2 reply has set MANF_reserve_1.
            string SeriesId = "3809";
            if (selvedexConfig[RL].MANF_reserve_1 != 0)
            {
                SeriesId = selvedexConfig[RL].MANF_reserve_1.ToString();
            }
            string sql = "select *from TMTTable";
            // A nonzero result from the first query is taken to mean the table does not exist, and
            // it is created.
            int result = dap.QueryInfo(sql, ref Dt);
            if (result != 0)
            {
                string columnStr = "";
                for (int i = 0; i < 256; i++)
                    columnStr += ", dB" + i + " Text";
                // Columns are Id, TypeName and dB0 through dB255, which is why the values start at
                // column index 2 below.
                sql = "create table TMTTable(Id AUTOINCREMENT(0,1),TypeName Text" + columnStr + ")";
                dap.UpdateData(sql);
            }
            sql = string.Format("select * from TMTTable where TypeName='{0}'", SeriesId);
            result = dap.QueryInfo(sql, ref Dt);

            // If no row matches or an entry is not numeric, the catch stops the loop. Points
            // already processed keep their correction, and the rest stay as passed in.
            try
            {
                for (int i = 0; i < 256; i++)
                {
                    freData[i] = Convert.ToSingle(Dt.Rows[0][i + 2]);
                    // A table entry of 77 leaves a point unchanged, 83 roughly halves it (838860
                    // becomes about 420400), and 71 roughly doubles it before the clamp.
                    NoiseFreData[i] = (int)(NoiseFreData[i] * Math.Pow(10, -(freData[i] - 77) / 20.000));

                    if (NoiseFreData[i] > Hex7FFFFF)
                    {
                        NoiseFreData[i] = Hex7FFFFF;
                    }
                }
            }
            catch
            {
            }


        }

        /// <summary>
        /// 接收0xf0
        /// </summary>
        /// <param name="StrRecive">接收93个数据</param>
        /// <param name="atdata">处理之后的19003 256点频率数据</param>
        public void ReceiveAllData(string StrRecive, ref int[] atdata)
        {
            // Splits the hex text into 6-character groups after the 2-character header byte. Only
            // exactly 256 groups are converted to dB; any other count leaves atdata untouched.
            int[] longdata = new int[256];
            ArrayList hexValues = new ArrayList();
            // Subtracting 4 leaves out the header and the trailing byte, so 1540 characters give
            // (1540 - 4) / 6 = 256 groups.
            for (int i = 0; i < ((StrRecive.Length - 4) / 6); i++)
            {
                hexValues.Add(StrRecive.Substring(6 * i + 2, 6));
            }
            if (hexValues.Count == 256)
            {
                for (int i = 0; i < hexValues.Count; i++)
                {
                    longdata[i] = Convert.ToInt32(hexValues[i].ToString(), 16);
                    if (longdata[i] > Hex7FFFFF)//设备内部预留6dB余量，余量为512000
                    {
                        longdata[i] = Hex7FFFFF;
                    }
                }

                // Replaces the caller's array, so the data field becomes exactly 256 entries long.
                atdata = new int[256];  //TMT固件升级后，频率点对应关系改变

                for (int i = 0; i < 256; ++i)//固件升级前200~8000Hz，md4-i 256点均匀; 固件升级后不均匀，添加耳机补偿，应用FIRMA
                    PointDive(i, 1, longdata, ref atdata[i]);

                for (int i = 0; i < 256; i++)
                {
                    // Full scale gives 40, and 838860 gives 40 + (int)(-20.0) = 20. The cast
                    // truncates toward zero, so -6.02 becomes -6. A value of 0 gives Log10 =
                    // negative infinity, whose int conversion is not specified by C#.
                    atdata[i] = 40 + (int)(20.000 * Math.Log10((double)atdata[i] / Hex7FFFFF));
                }
            }
           
        }

        /// <summary>
        /// 读取频率界面参数
        /// </summary>
        /// <returns></returns>
        public int Read_Fre_Gain()
        {
            // Returns 1 once the f0 request has been passed to Spwrite, or -1 while s is not 0.
            // The 256 points arrive later through sp_DataReceived into data.
            if (s == 0)
            {
                byte[] byte1 = new byte[1];
                byte1[0] = 0xf0;
                Spwrite(byte1, byte1.Length);
                return 1;

            }
            else return -1;
        }

        /// <summary>
        /// 锁定所有界面参数
        /// </summary>
        /// <returns></returns>
        public int Lock_All()
        {
            // Sends 0xea while s is 0 and returns 0, or returns 1 without sending.
            if (s == 0)
            {

                byte[] byte1 = new byte[1];
                byte1[0] = 0xea;
                Spwrite(byte1, byte1.Length);

                return 0;
            }
            else
                return 1;
        }

        /// <summary>
        /// 锁定频率界面参数
        /// </summary>
        /// <returns></returns>
        public int Lock_Fre_Gain()
        {

            // Unlike the other commands, this one does not require s to be 0. It sends 0xE0 and
            // sets s from the write result, so a successful write marks the port ready for later
            // commands.
            byte[] byte1 = new byte[1];
            byte1[0] = 0xE0;
            if (Spwrite(byte1, byte1.Length) == 0)
            {
                s = 0;
            }
            else
            {
                s = -1;
            }

            return s;
        }

        /// <summary>
        /// 读取配置信息
        /// </summary>
        /// <returns></returns>
        public int Read_Config()
        {

            // Requests the configuration with 0xf1; the reply is parsed into selvedexConfig[RL] by
            // sp_DataReceived.
            if (s == 0)
            {

                byte[] byte1 = new byte[1];
                byte1[0] = 0xf1;
                Spwrite(byte1, byte1.Length);
                return 0;
            }
            else
                return 1;
        }

        /// <summary>
        /// 将数据发送到设备
        /// </summary>
        /// <param name="date">5个脱机参数</param>
        /// <param name="by">字符转换为00的byte型</param>
        public void StringParam(int[] date,ref byte[] by)
        {
            // Each value becomes at least six hex digits, and every pair of digits becomes one
            // byte, so 25 values give 75 bytes. Example: 838860 = 0x0CCCCC becomes 0c cc cc.
            string StrWrite = "";//放置最终写入的值
            string tempStrWrite = "";//放置处理的值
            for (int i = 0; i < date.Length; i++)
            {
                tempStrWrite = Convert.ToString(date[i], 16);//十六进制
                tempStrWrite = tempStrWrite.PadLeft(6, '0');
                StrWrite += tempStrWrite;
            }
            // A value wider than 24 bits adds digits and shifts every later byte; a negative value
            // yields eight digits of two's complement. An odd total length drops the final digit.
            int counts = StrWrite.Length / 2;
             by = new byte[counts];
            for (int i = 0; i < counts; i++)
            {
                by[i] = Byte.Parse(StrWrite.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);//十六进制转为byte
            }
        }
      
        /// <summary>
        /// 载入配置参数
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public int  Load_Config(SelvedexConfig config)
        {
            // Packs the config into cfg in frame order and builds byteString even when s is not 0.
            // The 0xD2 header is sent only while s is 0, and the payload follows the device's d2
            // answer.
            cfg[0] = config.Now_Program;//P
            cfg[1] = config.number_of_programs;//N
            cfg[2] = config.Power_On_Delay;//Q
            cfg[3] = config.VC_Enable;//A
            cfg[4] = config.VC_Controltype;//B
            cfg[5] = config.VC_Value[0];//B
            cfg[6] = config.VC_Value[1];//B
            cfg[7] = config.VC_Value[2];//B
            cfg[8] = config.VC_Value[3];//B
            // Same dB-to-linear rule as Load_TMTFre, but without a clamp. Ampower 96 still fits
            // six digits, while 97 gives seven and shifts the frame. ReceiveConfig reverses this:
            // 70 goes to 838860 and comes back as 70.
            cfg[9] = (int)(Math.Pow(10, -(90 - config.Ampower[0]) / 20.000) * Hex7FFFFF);//C
            cfg[10] = (int)(Math.Pow(10, -(90 - config.Ampower[1]) / 20.000) * Hex7FFFFF);//C
            cfg[11] = (int)(Math.Pow(10, -(90 - config.Ampower[2]) / 20.000) * Hex7FFFFF);//C
            cfg[12] = (int)(Math.Pow(10, -(90 - config.Ampower[3]) / 20.000) * Hex7FFFFF);//C
            cfg[13] = config.NoiseType[0];//D
            cfg[14] = config.NoiseType[1];//D
            cfg[15] = config.NoiseType[2];//D
            cfg[16] = config.NoiseType[3];//D
            cfg[17] = config.MidFre[0];//E
            cfg[18] = config.MidFre[1];//E
            cfg[19] = config.MidFre[2];//E
            cfg[20] = config.MidFre[3];//E
            cfg[21] = config.WideFre[0];//F
            cfg[22] = config.WideFre[1];//F
            cfg[23] = config.WideFre[2];//F
            cfg[24] = config.WideFre[3];//F
            StringParam(cfg, ref byteString);
            if (s == 0)
            {
                byte[] byte1 = new byte[1];
                byte1[0] = 0xD2;  //改 D2符合TMT协议
                Spwrite(byte1, byte1.Length);
            }


            // Returns s, so 0 means the header was handed to Spwrite.
            return s;
        }

        /// <summary>
        /// 接收配置数据
        /// </summary>
        /// <param name="StrRecive">接收</param>
        /// <param name="Acocfg"></param>
        public void ReceiveConfig(string StrRecive, ref SelvedexConfig Acocfg)
        {
            // Expects a 1-byte header, 25 three-byte values and 1 trailing byte, for example 154
            // hex characters. Writes through to selvedexConfig[RL], whose arrays must already
            // exist.
            int[] longdata = new int[25];
            ArrayList hexValues = new ArrayList();
            for (int i = 0; i < ((StrRecive.Length - 4) / 6); i++)
            {
                hexValues.Add(StrRecive.Substring(6 * i + 2, 6));
            }
            // Any other group count, such as a partial frame, sends a new f1 request instead.
            if (hexValues.Count == 25)
            {
                for (int i = 0; i < hexValues.Count; i++)
                {
                    longdata[i] = Convert.ToInt32(hexValues[i].ToString(), 16);
                    if (longdata[i] > Hex7FFFFF)//设备内部预留6dB余量，余量为512000 ？全量化约掉了？
                    {
                        longdata[i] = Hex7FFFFF;
                    }
                }
                Acocfg.Now_Program = longdata[0];
                Acocfg.number_of_programs = longdata[1];
                Acocfg.Power_On_Delay = longdata[2];
                Acocfg.VC_Enable = longdata[3];
                Acocfg.VC_Controltype = longdata[4];
                
                for (int i = 0; i < 4; i++)
                {
                    Acocfg.VC_Value[i] = longdata[5 + i];
                    // Linear back to dB with 90 at full scale, truncated toward zero.
                    Acocfg.Ampower[i] = 90 + (int)(20.00 * Math.Log10((double)longdata[9 + i] / Hex7FFFFF));
              

                    Acocfg.NoiseType[i] = longdata[13 + i];
                    Acocfg.MidFre[i] = longdata[17 + i];
                    Acocfg.WideFre[i] = longdata[21 + i];
                }
                // Parsed values are never negative, so these checks reset anything above 4:
                // program fields to 0 and Power_On_Delay to 1.
                if (Math.Abs(Acocfg.Now_Program) > 4)
                    Acocfg.Now_Program = 0;
                if (Math.Abs(Acocfg.number_of_programs) > 4)
                    Acocfg.number_of_programs = 0;
                if (Math.Abs(Acocfg.Power_On_Delay) > 4)
                    Acocfg.Power_On_Delay = 1;


            }
            else
            {
                Read_Config();
            }

        }
 
        /// <summary>
        /// 接收产品信息
        /// </summary>
        /// <param name="StrRecive"></param>
        /// <param name="Acocfg"></param>
        public void ReceiveSeriesID(string StrRecive, ref SelvedexConfig Acocfg)
        {
            // Parses up to five 24-bit values from an f2 reply without clamping. The text passed
            // in by sp_DataReceived is at least 70 characters long, which gives at least 11
            // groups.
            int[] longdata = new int[5];
            ArrayList hexValues = new ArrayList();
            for (int i = 0; i < ((StrRecive.Length - 4) / 6); i++)
            {
                hexValues.Add(StrRecive.Substring(6 * i + 2, 6));
            }
            // More than three groups is accepted, yet five are read. Exactly four groups makes
            // hexValues[4] throw.
            if (hexValues.Count > 3)
            {
                for (int i = 0; i < 5; i++)
                {
                    longdata[i] = Convert.ToInt32(hexValues[i].ToString(), 16);
                }
                // The Int16 cast keeps only the low 16 bits of the first value.
                Acocfg.MANF_ID = (Int16)longdata[0];

                Acocfg.MANF_reserve_1 = longdata[1];
                Acocfg.MANF_reserve_2 = longdata[2];
                Acocfg.MANF_reserve_3 = longdata[3];
                Acocfg.MANF_reserve_4 = longdata[4];
            }
            else
            {
                // Too few groups sends a new f2 request.
                Read_MANU_INFO();
            }
        }

        /// <summary>
        /// 读取产品信息
        /// </summary>
        /// <returns></returns>
        public int Read_MANU_INFO()
        {
            // Sends 0xf2 whatever s is and returns Spwrite's 0 or 1; the answer is parsed by
            // ReceiveSeriesID.
            byte[] byte1 = new byte[1];
            byte1[0] = 0xf2;
            return Spwrite(byte1, byte1.Length);
        }

        /// <summary>
        /// 声频计，注意需要发送time
        /// </summary>
        /// <returns></returns>
        public int AudionMeterOpen()
        {
            // Two-byte command C1 01; returns Spwrite's 0 or 1.
            byte[] byte1 = new byte[2];
            byte1[0] = 0xC1;
            byte1[1] = 0x01;
            return Spwrite(byte1, byte1.Length);
        }

        /// <summary>
        /// 关闭声频计
        /// </summary>
        /// <returns></returns>
        public int AudionMeterClose()
        {
            // Two-byte command C1 00; returns Spwrite's 0 or 1.
            byte[] byte1 = new byte[2];
            byte1[0] = 0xC1;
            byte1[1] = 0x00;
            return Spwrite(byte1, byte1.Length);
        }

        /// <summary>
        /// 将数据转换成16进制发送到设备
        /// </summary>
        /// <param name="value">数值</param>
        /// /// <returns>成功：0 失败：-1</returns>
        public int WriteByte(int value)
        {
            // Sends one value as three big-endian bytes. Example: 1000 gives "0003e8", sent as 00
            // 03 e8. Above 0xFFFFFF only the first six digits are used, and -1 becomes ff ff ff.
            // Returns Spwrite's 0 or 1.
            string str = Convert.ToString(value, 16);//十六进制
            str = str.PadLeft(6, '0');
            byte[] bytes = new byte[3];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Byte.Parse(str.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);//十六进制转为byte
                
            }

            return Spwrite(bytes, bytes.Length);
        }

        /// <summary>
        /// 声频计发送声频
        /// </summary>
        /// <param name="HZValue">频率(hz)</param>
        /// <param name="dBValue">电平(dB)</param>
        /// <param name="TimeValue">维持时间(ms)</param>
        /// <returns>成功：0 失败：-1</returns>
        public int Sound(int HZValue, int dBValue, int TimeValue)
        {
            // Levels above 110 are clamped, with no lower bound.
            if (dBValue > 110)
            {
                dBValue = 110;
            }
            int[] values = new int[3];
            values[0] = HZValue;
            // 110 dB maps to full scale, so 90 gives 838860; frequency and time are sent unscaled.
            values[1] = (int)(Math.Pow(10, -(110 - dBValue) / 20.000) * Hex7FFFFF); //所项页的数据已经按照256/63归一化处理
            values[2] = TimeValue;
            // Frequency, level and duration go out as three 3-byte values in that order. A failed
            // write returns -1.
            for (int i = 0; i < values.Length; ++i)
                if (WriteByte(values[i]) != 0)
                    return -1;
            if (values != null)
            {
                return 0;
            }
            else return -1;

        }
        /// <summary>
        /// 发送声频请求命令
        /// </summary>
        /// <returns></returns>
        public int SoundTitle()
        {
            // Two-byte command c2 03; returns Spwrite's 0 or 1.
            byte[] byte1 = new byte[2];
            byte1[0] = 0xc2;
            byte1[1] = 0x03;
            return Spwrite(byte1, byte1.Length);
        }
   
        #endregion

        //關閉串口
        public void Close()
        {
            // Closing leaves s unchanged, so a later command reopens the port through Spwrite.
            sp.Close();
        }
    }

    /// <summary>
    /// COM clients calling through this interface see only these three members.
    /// </summary>
    [ComVisible(true)]
    [Guid("AB37BF1F-C755-4EA0-92A6-341D081D90B3")]
    public interface IMyClass
    {
        void Initialize();
        int Initialization(int RL);
        void Load_TMTFre(int NoisType,int MidFre,int Wide,int Power,int[] TMTBeq);
    }
}
