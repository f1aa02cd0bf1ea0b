/*
 * Polls for one USB HID device by vendor and product ID from a borderless window, reads its
 * product string, stored serial and version replies, and sends it firmware. A 10 ms timer runs the
 * connection check every 101 ticks; after connecting, a background thread reads reports into
 * HIDRxBuffer and has the UI thread handle them through Invoke, where each reply's command byte
 * chooses the next request in the chain serial, firmware version, BNO version. The version replies
 * are compared with values from an ini file or the bin file name, and decide whether to send the
 * IAP jump command or start the BNO image transfer; a device whose product string contains DEVICE
 * is sent the bin file at once. Each transfer runs on its own thread that writes a frame, waits
 * for its acknowledgement and resends on failure. Meanwhile its isReadRunProcess flag pauses the
 * read loop and the connection check, and the timer copies its progress and result to the window.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HID_Process;

using System.IO;
using MAGIC_VERSION.Properties;

namespace MAGIC_VERSION
{
    /// <summary>
    /// The UI thread, the read thread started by DeviceConnect and the BNO or STM transfer thread
    /// all work on this form's fields directly; the isReadRunProcess flags of BNO_update and
    /// STM_update and mUSBExit are the flags they check to take turns on the device.
    /// </summary>
    public class MAGIC_VERSION0 : System.Windows.Forms.Form
    {
        #region Auto connect
        /// <summary>
        /// Bound to mUpdateAutoConnectDeviceState in StartReadThread; the read thread passes it to
        /// Invoke so report handling and label updates run on the UI thread.
        /// </summary>
        public UpdateConnectState mUpdateConnectState;

        public delegate void UpdateConnectState();

        /// <summary>
        /// Handle returned by hidOpen in GetDevice and passed to every read and write in this
        /// class; IntPtr.Zero means the open failed, and the field keeps its old value after
        /// hidClose, so HID_connected.Open is what tells whether it may be used.
        /// </summary>
        public IntPtr CurUSBDevice;
        public string CurUSBNum = " ";
        public string CurUSBMaker = " ";
        public string CurUSBPid = " ";
        public string CurUSBVid = " ";

        /// <summary>
        /// Connection bookkeeping. Open is true between a successful DeviceConnect and a close; the
        /// read thread counts passes in ConnectCount and passes that got data in GetCount, and
        /// folds them into isReadDate every 50 passes; TimeCount counts ctn_timer ticks between
        /// connection checks.
        /// </summary>
        public struct HID_Connected
        {
            public bool Open;
            public byte ConnectCount;
            public byte GetCount;
            public bool isReadDate;
            public byte TimeCount;

        }

        /// <summary>
        /// Input to writeProcess, which lays the fields out in this order as byte 0, byte 1, bytes
        /// 2-3 with Len's high byte first, byte 4 and then data, followed by a CRC8.
        /// </summary>
        public struct HID_SedStruct
        {
            public byte USB_HID;
            public byte Host_Cmd;
            public ushort Len;
            public byte State;
            public byte[] data;
        }

        private HID_Connected HID_connected;
        private bool mHidInitFlag = false;
        /// <summary>
        /// Stop request for ReadRunProcess, checked once per pass; it also suppresses report
        /// handling in mUpdateAutoConnectDeviceState. DeviceConnect, SedStartUpload_Click and
        /// GetVersion clear it; ReadThread_Exit and ctn_HID set it.
        /// </summary>
        private bool mUSBExit = false;

        /// <summary>
        /// Set by the read thread when hidReadTimeout returned data and cleared by the UI handler
        /// before it parses HIDRxBuffer.
        /// </summary>
        public bool ReadComplete = false; //是否读到数据
        public Thread mUSBRead_Thread; //创建新线程对象

        /// <summary>
        /// Report ID placed in byte 0 of every frame this class writes.
        /// </summary>
        const byte HID_WRITE_ID = 0x06; //write Report ID 

        #region USB IAP命令

        /// <summary>
        /// IAP frames for the bin-file update, sent in the order start, length, packets, end by
        /// STM_ProcessState through sendDFUStartCmd, sendDFUFileSizeCmd, WriteDFUProcess and
        /// sendDFUEndCmd.
        /// </summary>
        const byte IAP_EndCMD = 0x89; //结束DFU
        const byte IAP_PackageCMD = 0x88; //发送固件包
        const byte IAP_SedLenCMD = 0x87; //发送固件长度
        const byte IAP_StartCMD = 0x86; //开始DFU

        #endregion

        //read Report ID
        const byte HID_READ_ID = 0x08;

        const byte GET_QUAT_CMD = 0x02;
        const byte GET_QUAT_CMD2 = 0x05;

        const byte TEST_CMD = 0x03;
        const byte SET_PWM_CMD = 0x10;
        const byte READ_PWM_CMD = 0x11;

        public const byte CYPRESS_NORMAL_CMD = 0x20;
        public const byte CYPRESS_SETTING_CMD = 0x21;

        const byte BN0_CALIBRA_CMD = 0x78;
        /// <summary>
        /// Sent by USB_IAP_Jump when the firmware version is below VersionAPP.
        /// </summary>
        const byte IAPUPDATA_CMD = 0x76; //跳入USBIAP升级模式
        
        /// <summary>
        /// STOP_QUAT_CMD and GET_VER_CMD have the same values as IAP_PackageCMD and IAP_EndCMD, so
        /// the byte alone does not tell them apart; what separates them is the path reading the
        /// reply, since during an STM transfer the read thread is paused and CheckSTM_Response
        /// reads instead of the UI dispatcher.
        /// </summary>
        const byte STOP_QUAT_CMD = 0x88;
        const byte GET_VER_CMD = 0x89;
        const byte GET_SN_CMD = 0x90;
        const byte GET_FLASH_SN_CMD = 0x91;

        /// <summary>
        /// GET_VER_BNO is both the request sent by GetVersion and the command byte the dispatcher
        /// matches in the reply; the three BNO frame commands are echoed in byte 1 of the
        /// acknowledgement that Check_Response waits for.
        /// </summary>
        const byte GET_VER_BNO = 0x50;
        const byte BNO_StartCMD = 0x60;
        const byte BNO_SendCMD = 0x61;
        const byte BNO_EndCMD = 0x62;

        public byte BNOCalibState = 0;

        const byte WRITE_CMD_ID = 0x81;//STM 写指令
        const byte WRITE_DFU_DATA_ID = 0xA1;//STM 写数据
        const byte GET_DFU_DATA_ID = 0x04;//STM 读数据


        #endregion//End USB CMD

        public struct IMUMultiData {
            public float Quaternion_r;
            public float Quaternion_i;
            public float Quaternion_j;
            public float Quaternion_k;

            public byte Accuracy_State;
            public byte Calibration_State;
            public byte Calibration_Sensor;
            public byte Calibration_RemainSecond;

        };

        public IMUMultiData mIMUdata;

        /// <summary>
        /// Settings used for the upgrade decisions: Initfrom sets defaults, InitIni replaces them
        /// from the ini file, and GetStmFile may then replace VersionAPP with digits from the bin
        /// file name, so the file name wins over the ini value.
        /// </summary>
        private FromSet fromSet;

        /// <summary>
        /// Creates the ini file with defaults when it does not exist, otherwise loads VersionAPP,
        /// VersionBNO, IsCheckVersion, TitleSet and the window titles from it. On the first run
        /// fromSet keeps the values Initfrom set, plus VersionAPP "0503", and nothing is read back
        /// from the file.
        /// </summary>
        private void InitIni() {
            Ini myini = new Ini();
            if (!File.Exists(myini.Path))
            {
                // The header lines are written first with a StreamWriter in GB2312 that replaces
                // any file content; the Ini key writes below run after that writer is closed.
                Encoding code = Encoding.GetEncoding("GB2312");//或许可以选择："GB2312"，但是"GB2312"毕竟只处理简体中文。

                StreamWriter stream = new StreamWriter(myini.Path, false, code);

                // Last write time of the running assembly, stored under Version information as
                // Data next to strVersion.
                String endTime = File.GetLastWriteTime(this.GetType().Assembly.Location).ToString();
                stream.WriteLine("这是软件的设置文件,请最好不要用外部编辑器改动本文件!");
                stream.WriteLine("如果文件被修改后程序不能打开,请删除本文件,程序将会自动生成一个新的ini文件。");
                stream.WriteLine("参数说明：");
                stream.WriteLine("1、IsCheckVersion （false/true ）false不检查版本（手柄版本及陀螺仪版本）直接升级。");
                stream.WriteLine("2、VersionAPP （0503）”手柄固件 版本号 只有高于或等于这个版本才可以升级 陀螺仪（升级要求最低版本）。");
                stream.WriteLine("3、VersionBNO （11002）”陀螺仪   版本号 只有低于这个版本才会升级(升级到版本)。");
                stream.WriteLine("4、TitleSet （Title0、Title1）启动的是哪个窗体。");
                stream.WriteLine(" ");
                stream.Close();
                for (int i=0;i< strFmTitle.Length;i++) {
                    myini.WriteValue("FormTitle", "Title" + i, strFmTitle[i]);
                }

                // Writes the value Initfrom set before this call, true, which bool.ToString
                // renders as "True", one of the four spellings the read branch accepts.
                myini.WriteValue("StartupSettings", "IsCheckVersion", fromSet.IsCheckVersion.ToString());
                fromSet.IsCheckVersion = true;

                // TitleState.Gamepad matches the TitleSet value Title0 written below.
                fromSet.titleState = TitleState.Gamepad;
                fromSet.VersionAPP = "0503";
                fromSet.VersionBNO = "11002";

                myini.WriteValue("StartupSettings", "VersionAPP", fromSet.VersionAPP);
                myini.WriteValue("StartupSettings", "VersionBNO", fromSet.VersionBNO);
                myini.WriteValue("StartupSettings", "TitleSet", "Title0");
          
                myini.WriteValue("Version information", "Version", strVersion);
                myini.WriteValue("Version information", "Data", endTime);
            }
            else
            {
                // Kept as strings; the version handlers convert them with Convert.ToInt32 inside
                // try blocks, so a non-numeric value makes that comparison throw and the reply is
                // ignored.
                fromSet.VersionAPP = myini.ReadValue("StartupSettings", "VersionAPP");
                fromSet.VersionBNO = myini.ReadValue("StartupSettings", "VersionBNO");

                string str = myini.ReadValue("StartupSettings", "IsCheckVersion");
                // Only true, True, false and False are accepted; anything else shows an error and
                // leaves IsCheckVersion at the true set by Initfrom.
                switch (str)
                {
                    case "true":
                        fromSet.IsCheckVersion = true;
                        break;
                    case "True":
                        fromSet.IsCheckVersion = true;
                        break;
                    case "false":
                        fromSet.IsCheckVersion = false;
                        break;
                    case "False":
                        fromSet.IsCheckVersion = false;
                        break;

                    default:
                        MessageBox.Show("读取配置错误\n ");
                        break;
                }

                str = myini.ReadValue("StartupSettings", "TitleSet");
                // Title0 selects Gamepad and Title1 Helmet; any other value shows the error and
                // leaves Gamepad.
                switch (str) {
                    case "Title0":                        
                        fromSet.titleState = TitleState.Gamepad;
                        break;
                    case "Title1":
                        fromSet.titleState = TitleState.Helmet;
                        break;
                    default:
                        MessageBox.Show("读取配置错误\n ");
                        break;
                }
                // Initfrom shows strFmTitle[(int)titleState], so Title0 is the Gamepad title and
                // Title1 the Helmet title.
                for (int i = 0; i < strFmTitle.Length; i++) {
                    strFmTitle[i] = myini.ReadValue("FormTitle", "Title" + i);
                }
            }
        }


        /// <summary>
        /// Default window titles, indexed by TitleState; also the values written to a new ini file.
        /// </summary>
        private string[] strFmTitle= new string[] { "Controller升级工具", "头盔升级工具" };
        /// <summary>
        /// Tool version written to a new ini file under Version information.
        /// </summary>
        private string strVersion = "V1.02";

        /// <summary>
        /// VersionAPP is the lowest firmware version, as digits, that counts as current; VersionBNO
        /// is the BNO version code below which the BNO image is sent. IsCheckVersion false skips
        /// both comparisons, so the firmware check never jumps and the BNO image is always sent.
        /// </summary>
        public struct FromSet {
            public string VersionBNO;
            public string VersionAPP;
            public bool IsCheckVersion;
            public TitleState titleState;
        }

        /// <summary>
        /// Values 0 and 1 index strFmTitle.
        /// </summary>
        public enum TitleState { 
         Gamepad ,
           Helmet
        }






        /// <summary>
        /// Order matters: defaults first, then both isReadRunProcess flags true so the read thread
        /// and connection polling are not paused, then InitIni and GetStmFile which overwrite the
        /// defaults, then the title, and last ctn_timer, whose ticks start the device polling.
        /// </summary>
        private void Initfrom() {
            fromSet.IsCheckVersion = true;
           

            fromSet.titleState = TitleState.Gamepad;

            fromSet.VersionAPP = "";
            fromSet.VersionBNO = "11002";
            HID_connected.Open = false;
            HID_connected.isReadDate = false;

            BNO_update.isReadRunProcess = true;
            STM_update.isReadRunProcess = true;
            InitIni();
            label1.Text = strFmTitle[(int)fromSet.titleState];
            GetStmFile();
            ctn_timer.Enabled = true;
        }


        /// <summary>
        /// Shared receive buffer: written by hidReadTimeout on the read thread and parsed on the UI
        /// thread. Replies carry the command in byte 1 and payload from byte 5, and SNMoveInBuffer
        /// tests byte 3 as a length.
        /// </summary>
        public byte[] HIDRxBuffer = new byte[64]; //读取缓冲区
        /// <summary>
        /// Serial assembled from two replies: 26 bytes from the first into 0-25 and 6 from the
        /// second into 26-31.
        /// </summary>
        private byte[] SNRxBuffer = new byte[64];
        /// <summary>
        /// Frame buffer for the BNO transfer; Check_Response resends its content on a retry, so it
        /// has to hold the frame last sent until the acknowledgement arrives.
        /// </summary>
        private byte[] SNWrBuffer = new byte[64];

        /// <summary>
        /// InitializeComponent must run first, because Initfrom writes label1 and enables
        /// ctn_timer.
        /// </summary>
        public MAGIC_VERSION0()
        {
            InitializeComponent();
            Initfrom();
        }


        /// <summary>
        /// Vendor and product IDs passed to hidOpen; only a device matching both is opened.
        /// </summary>
        private int VENDOR_ID = 0x2D28;
        private int PRODUCT_ID = 0x9920;
        /// <summary>
        /// Counts down by one per handler call while positive; 0 becomes -1, and -1, the start
        /// value, stays as is.
        /// </summary>
        private int Senser_Runing_TiemOut = -1;
        /// <summary>
        /// Used as Get_Crc8(buffer, n) in this class, with n the number of leading bytes the
        /// checksum covers; every caller stores the result in byte n.
        /// </summary>
        private CRC8_16 CRC = new CRC8_16();



        public byte[] Cypress_Response = new byte[64];//Cypress 返回数据

        /// <summary>
        /// 字符与十六进制转换
        /// </summary>
        /// <param name="InString"></param>
        /// <returns></returns>
        private byte[] StringToByte(string InString)
        {
            string[] ByteStrings;
            byte[] ByteOut = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
            try
            {
                ByteStrings = InString.Split(" ".ToCharArray());
                ByteOut = new byte[ByteStrings.Length];
                for (int i = 0; i < ByteStrings.Length; i++)
                {
                    ByteOut[i] = Convert.ToByte(ByteStrings[i], 16);
                }
            }
            catch
            {
            }
            return ByteOut;
        }
        /// <summary>
        /// 将BYTE数组装换成字符
        /// </summary>
        /// <param name="Bytedata"></param>
        /// <returns></returns>
        public string BytetoString(byte[] Bytedata)
        {
            return Encoding.Default.GetString(Bytedata).TrimEnd('\0').Replace("\0", string.Empty);
        }
        /// <summary>
        /// 开启读取子线程
        /// </summary>
        public void StartReadThread()
        {
            mUSBRead_Thread = new Thread(ReadRunProcess); //创建新线程，去读取商标
            mUpdateConnectState = new UpdateConnectState(mUpdateAutoConnectDeviceState);
        }//End function StartReadThread

        /// <summary>
        /// Read loop for the background thread. It reads only while connected and while neither
        /// transfer has cleared its isReadRunProcess flag, since the transfer threads read their
        /// acknowledgements from the same handle; otherwise it just sleeps. It returns when
        /// mUSBExit is set, or ends when the thread is aborted.
        /// </summary>
        public void ReadRunProcess()
        {
            while (true)
            {
                if (BNO_update.isReadRunProcess && STM_update.isReadRunProcess) {
                    if (HID_connected.Open && BNO_update.isReadRunProcess && STM_update.isReadRunProcess)
                    {
                        try {
                            int rc3;
                            // Waits at most 5 ms for a report; a result above zero is treated as a
                            // report.
                            rc3 = (HIDAPI.hidReadTimeout(CurUSBDevice, HIDRxBuffer, HIDRxBuffer.Length, 5));
                            // Invoke blocks until the handler has run on the UI thread, and
                            // ReadComplete is only set after it, so a report read in this pass is
                            // handled in the handler call of a later pass, after that pass's read.
                            this.Invoke(mUpdateConnectState);
                            if (rc3 > 0)
                            {
                                HID_connected.GetCount++;
                                ReadComplete = true;
                            }
                            HID_connected.ConnectCount++;
                            // Every 50 passes isReadDate becomes true when more than 2 passes got
                            // data: 3 of 50 gives true, 2 of 50 false. ctn_HID checks the product
                            // string only while it is false.
                            if (HID_connected.ConnectCount == 50)
                            {
                                HID_connected.isReadDate = HID_connected.GetCount > 2;
                                HID_connected.ConnectCount = 0;
                                HID_connected.GetCount = 0;
                            }
                        }
                        catch {
                        }
                    }
                }

                // Checked outside the connection test, so the loop can be stopped while paused or
                // disconnected.
                if (mUSBExit)
                {
                    return;
                }
                // Without this the loop would spin while paused or disconnected.
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Runs on the UI thread for each read-loop pass and dispatches on the command byte of the
        /// last report. The firmware version reply decides between the IAP jump and asking for the
        /// BNO version, the flash serial reply goes to SNMoveInBuffer, and the BNO version reply
        /// may start the BNO transfer. With SNMoveInBuffer this forms the chain serial, firmware
        /// version, BNO version, upgrade.
        /// </summary>
        private void mUpdateAutoConnectDeviceState()
        {
            #region runState

            if (Senser_Runing_TiemOut > 0)
            {
                Senser_Runing_TiemOut--;
            }
            else if (Senser_Runing_TiemOut == 0)
            {
                Senser_Runing_TiemOut = -1;
            }

            #endregion
            // Nothing is parsed once mUSBExit is set, even when a report is pending.
            if (ReadComplete && !mUSBExit)
            {
                ReadComplete = false;
                switch (HIDRxBuffer[1])
                {
                    case GET_VER_CMD: //读取版本
                       
                        // The version text is the 6 bytes at offsets 5 to 10, decoded with the
                        // default code page.
                        byte[] data = new byte[6];
                        for (int i = 0; i < data.Length; i++)
                        {
                            data[i] = HIDRxBuffer[i + 5];
                        }
                        
                        string s1 = Encoding.Default.GetString(data);
                        s1 = s1.Replace("\0", "");
                        if (s1.IndexOf('\0') > 0)
                        {
                            s1 = s1.Substring(0, s1.IndexOf('\0')).Trim();
                            if (s1.Length > 6) {
                                s1= s1.Substring(0, 6);
                            }
                        }
                        // Appends to the status label, so each version reply adds another suffix.
                        if (s1 != "")
                        {
                            lbDEVctn.Text += "  固件版本：V"+s1;
                        }
                        // Only a 6-character text is compared. Dots are removed and the rest read
                        // as an integer, so "05.0.3" gives 503, and VersionAPP "0503" also gives
                        // 503; equal or higher counts as current.
                        if (s1.Length == 6) {

                            String[] fm;
                            string versions = "";
                            int versionint=0;
                            int versionStdint = 0;
                            try {
                                fm   = s1.Split(".".ToCharArray());
                                for (int i=0;i< fm.Length;i++) {
                                    versions += fm[i];
                                }
                                versionint = Convert.ToInt32(versions);
                                versionStdint = Convert.ToInt32(fromSet.VersionAPP);

                                // With the check off the BNO version is asked for at once; with it
                                // on, a version below VersionAPP sends the IAP jump instead and
                                // the BNO version is not asked for.
                                if (fromSet.IsCheckVersion==false) {
                                    GetVersion(GET_VER_BNO);
                                } else {
                                    if (versionint >= versionStdint) {
                                        GetVersion(GET_VER_BNO);
                                        lbDEVctn.Text= "设备连接成功，当前程序已是最新版本无需升级";
                                    }
                                    else {
                                        mUSBJumpThread();
                                    }
                                }
                        }
                            catch {
                            }
                        }
                        break;
                    // Both parts of the serial come back with this command; SNMoveInBuffer sorts
                    // them by the length byte.
                    case GET_FLASH_SN_CMD:
                        SNMoveInBuffer();
                        break;

                    // Shows bytes 5 and 6, then bytes 7 and 8 joined, and a build number from
                    // bytes 9-12 read high byte first. versionCode weights bytes 5 to 8 by 10000,
                    // 100, 10 and 1: bytes 1, 9, 0, 5 give 10905, below the default VersionBNO
                    // 11002, so with the check on the BNO image is sent.
                    case GET_VER_BNO: //读取陀螺仪版本

                        try
                        {
                            int versionCode=0;
                            int versionStdCode=0;
                            lbBNOVer.Text ="陀螺仪版本: Version\t:" 
                                + HIDRxBuffer[5].ToString() + "." + HIDRxBuffer[6].ToString() + "."
                                + HIDRxBuffer[7].ToString() + HIDRxBuffer[8].ToString()
                                +"   \tBuild:" + (((HIDRxBuffer[9] * 256 * 256 * 256) + (HIDRxBuffer[10] * 256 * 256)
                                + (HIDRxBuffer[11] * 256) + HIDRxBuffer[12])).ToString();
                            versionCode = (HIDRxBuffer[5]*10000+ HIDRxBuffer[6]*100+ HIDRxBuffer[7]*10+ HIDRxBuffer[8]);

                            versionStdCode = Convert.ToInt32(fromSet.VersionBNO);
                            // Replaces the command byte so this buffer no longer matches
                            // GET_VER_BNO if it is dispatched again before a new report overwrites
                            // it, which keeps one reply from starting two transfers.
                            HIDRxBuffer[1] = 0xFF;                            
                            if (!fromSet.IsCheckVersion || versionCode < versionStdCode)
                            {
                                // BNOUpgrade runs here on the UI thread, inside the read thread's
                                // Invoke, and sleeps about a second before the transfer thread
                                // starts; it clears BNO_update.isReadRunProcess first, so the read
                                // loop stops reading once this call returns.
                                BNOUpgrade();
                            }
                        }
                        catch
                        {

                        }
                        break;
                    default:
                        
                        break;
                }
            }
        }


        /// <summary>
        /// Sends the jump frame twice, 10 ms apart, and returns true whatever the writes returned.
        /// </summary>
        public bool mUSBJumpThread()
        {
            USB_IAP_Jump();
            Thread.Sleep(10);
            USB_IAP_Jump();
            return true;
        }
        /// <summary>
        /// 写数据
        /// </summary>
        public bool USB_IAP_Jump()
        {
            byte[] pcwrBuffer = new byte[32];
            int rc0 = 0;
            for (int i = 0; i < 32; i++)
            {
                pcwrBuffer[i] = 0x00;
            }
            pcwrBuffer[0] = HID_WRITE_ID;// write Report ID 
            pcwrBuffer[1] = IAPUPDATA_CMD;
            pcwrBuffer[2] = 0x00;
            pcwrBuffer[3] = 0x06;
            pcwrBuffer[4] = 0x00;
            pcwrBuffer[5] = 0x00;
            try
            {
                rc0 = HIDAPI.hidWrite(CurUSBDevice, pcwrBuffer, (pcwrBuffer.Length));
            }
            catch
            {
            }
            if (rc0 > -1)
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// mHidInitFlag ends up true when hidExit does not return EXIT_SUCCESS.
        /// </summary>
        private void exitThread()
        {
            mHidInitFlag = ((HIDAPI.hidExit() == HIDAPI.EXIT_SUCCESS) ? false : true);
        }
        /// <summary>
        /// Only sets the flag; ReadRunProcess sees it at the end of its current pass and returns.
        /// Callers that need the thread gone at once also Abort and Join it.
        /// </summary>
        public void ReadThread_Exit()
        {
            if (!mUSBExit)
            {
                mUSBExit = true;
            }
        }
        /// <summary>
        /// 发送信息
        /// </summary>
        public bool writeProcess(HID_SedStruct msg)
        {
            byte[] Reg_Byte = new byte[32];
            int crcIndex = 5;
            int rc3 = 0;


            for (int i = 0; i < 32; i++)
            {
                Reg_Byte[i] = 0;
            }
            Reg_Byte[0] = msg.USB_HID;// write Report ID 
            Reg_Byte[1] = msg.Host_Cmd;
            Reg_Byte[2] = (byte)(msg.Len >> 8);
            Reg_Byte[3] = (byte)msg.Len;
            Reg_Byte[4] = msg.State;
            for (int w = 0; w < msg.data.Length; w++)
            {

                Reg_Byte[w + 5] = msg.data[w];
                crcIndex = w + 6;
            }
            Reg_Byte[crcIndex] = CRC.Get_Crc8(Reg_Byte, (ushort)crcIndex);


            // Nothing is written while HID_connected.Open is false; that case returns false.
            if (HID_connected.Open)
            {
                try
                {
                    
                    rc3 = HIDAPI.hidWrite(CurUSBDevice, Reg_Byte, Reg_Byte.Length);

                    
                }
                catch
                {
                    MessageBox.Show("请确定USB是否正常连接！", "错误提示！");
                }
                // rc3 starts at 0, so the result is true unless hidWrite returns a negative value;
                // a write that throws shows the message box first.
                if (rc3 > -1)
                {
                    return (true);
                }
                return (false);
            }
            else
            {
                return false;
            }


        }

        /// <summary>
        /// Shows the modal result dialog and returns true only when it closes with OK.
        /// </summary>
        private bool showMess1(string Results, string Reason,bool istrue) {
            ShowMessage shmes = new ShowMessage(Results, Reason, istrue);
            if (shmes.ShowDialog() == DialogResult.OK)
            {
                return true;
            }
            return false ;
        }

        /// <summary>
        /// 使一个按钮可点击，其他都不可以，依次递推
        /// </summary>
        /// <param name="cn">每个按钮的上级容器</param>
        /// <param name="sender"></param>
        private void OnebtnEnadble(Control cn, object sender)
        {
            Button b = (Button)sender;//找到按钮

            //循环GROUPBOX里面的按钮
            foreach (Control c in cn.Controls)
            {
                // Only the direct children and one level inside a GroupBox or Panel are visited;
                // buttons are matched by Name, so another button with the sender's name also stays
                // enabled.
                if (c is Button)
                {//选择按钮
                    if (b.Name != c.Name)//判断传递进来的按钮和当前选择的按钮不等于时，使当前选择的按钮不可用
                    {
                        c.Enabled = false;
                    }
                }
                else if (c is GroupBox || c is Panel)
                {
                    foreach (Control d in c.Controls)//判断GROUPBOX或PANEL控件里是否还有GROUPBOX
                    {
                        if (d is Button && b.Name != d.Name)
                        {
                            d.Enabled = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 全部按钮可点击或不可点击
        /// </summary>
        /// <param name="cn">Form的名字this</param>
        /// <param name="istrue"></param>
        private void AllbtnEnadble(Control cn, bool istrue)
        {

            //循环GROUPBOX里面的按钮
            foreach (Control c in cn.Controls)
            {
                // Visits direct children, the children of a GroupBox or Panel, and the children of
                // a Panel nested in those, three levels in all.
                if (c is Button)
                {
                    c.Enabled = istrue;
                }
                else if (c is GroupBox || c is Panel)
                {
                    foreach (Control d in c.Controls)//判断GROUPBOX或PANEL控件里是否还有GROUPBOX
                    {
                        if (d is Button)
                        {
                            d.Enabled = istrue;
                        }
                        else if (d is Panel)
                        {
                            foreach (Control e in d.Controls)//判断GROUPBOX或PANEL控件里是否还有GROUPBOX
                            {
                                if (e is Button)
                                {
                                    e.Enabled = istrue;
                                }
                            }
                        }
                    }
                }
            }
        }

        public struct BNO_Version
        {
            public int PartNum;
            public int VerM;
            public int VerP;
            public int BuildNum;
            public bool isgeted;
            public bool isshow;

        }


        /// <summary>
        /// Joins the two serial replies. A reply with 0x20 in byte 3 while waiting supplies bytes
        /// 0-25; the next reply with 12 supplies 26-31, shows the serial, asks for the firmware
        /// version and resets the state for the next serial. Replies with other lengths, or with
        /// the length not expected in the current state, are ignored.
        /// </summary>
        private void SNMoveInBuffer()
        {
            try
            {
                if (HIDRxBuffer[3] == 12 || HIDRxBuffer[3] == 0x20)
                {
                    switch (SNstate)
                    {
                        case SNRxState.SNRxWite:
                                {
                                    if (HIDRxBuffer[3] == 0x20) {
                                        for (int i = 0; i < 26; i++)
                                        {
                                            SNRxBuffer[i] = HIDRxBuffer[i + 5];
                                        }
                                        SNstate = SNRxState.SNRxOne;
                                    }
                                }
                            break;
                        case SNRxState.SNRxOne:

                            if (HIDRxBuffer[3] == 12)
                            {
                                for (int i = 0; i < 6; i++)
                                {
                                    SNRxBuffer[26 + i] = HIDRxBuffer[i + 5];
                                }
                                ReadSN = true;
                                // SNToString shows only the first 28 of the 32 assembled bytes.
                                lbSNRx0.Text ="设备信息："+ SNToString(SNRxBuffer, 0);
                                // This request continues the chain: the version reply is handled
                                // in mUpdateAutoConnectDeviceState.
                                GetVersion(GET_VER_CMD);
                                SNstate = SNRxState.SNRxWite;
                            }
                            break;
                     
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        #region SN_READ

        #region SN_MESSAGE
        public struct CmdData
        {
            public Byte CmdID;
            public Byte StepCount;
            public Byte reserveByte1;
            public Byte reserveByte2;
            public Byte[] data;

        }
        public CmdData mReadCmdData;
        #endregion
        private bool ReadSN = false; //按摩椅SN
        private bool showbt;




        #endregion

        /// <summary>
        /// 关闭窗体之后执行函数
        /// </summary>
        private void MAGIC_VERSION0_FormClosed(object sender, FormClosedEventArgs e)
        {
            //退出后如果连接这发送关闭
            if (HID_connected.Open == true)
            {
                HIDAPI.hidClose(CurUSBDevice);
               
            }
        }
   

        #region SN

        /// <summary>
        /// Which serial reply SNMoveInBuffer expects next; GetSN resets it to SNRxWite.
        /// </summary>
        public enum SNRxState
        {
            SNRxWite = 0,
            SNRxOne = 1,
            SNRxtwo = 2,
        }

        public enum SNRdNeedState
        {
            SNNeedRxWite = 0,
            SNNeedRx = 1,
            SNNeedWrBSN = 2,
            SNNeedWrPSN = 3,
            SNNeedWrState = 4,
            SNNeedRxChek = 5,
        }

        
      
        private SNRxState SNstate;
        private SNRdNeedState SNNeedstate;
        private float i;
        private float j;
        private float k;
        private float r;
        private SNRdNeedState SNNeedstateOld;
        /// <summary>
        /// Product string read by DeviceConnect; ctn_timer_Tick uses it to pick whose progress to
        /// show, BNO for a name containing Controller or controller, STM for one containing DEVICE.
        /// Cleared when the device is lost.
        /// </summary>
        private string hidString = "";


        /// <summary>
        /// Turns 28 bytes starting at a into characters, one per byte by its code, so byte 0x41
        /// becomes 'A'. An a of 10 or more gives "", and an index past the array end stops at the
        /// exception and returns what was built so far.
        /// </summary>
        private string SNToString(byte[] Bytedata, int a) {
            string mystr = "";
            try
            {
                if (a < 10)
                {
                    for (int i = a; i < a + 28; i++)
                    {
                        mystr += Convert.ToChar(Bytedata[i]).ToString();
                    }
                }
            }
            catch{}
            return mystr;
        }
        /// <summary>
        /// 修改SN，使用底层发送
        /// </summary>
        /// <param name="SN_SedBuff"></param>
        private void SendSN(byte[] SN_SedBuff)
        {
            byte[] HIDSedBuff = new byte[32];

            EarseSN();

            Thread.Sleep(100);
            HIDSedBuff[0] = HID_WRITE_ID;
            HIDSedBuff[1] = GET_FLASH_SN_CMD;
            HIDSedBuff[2] = 0x00;
            HIDSedBuff[3] = 32;
            HIDSedBuff[4] = 0x02;
            for (int i = 0; i < 26; i++)
            {
                HIDSedBuff[5 + i] = SN_SedBuff[i];
            }
            HIDSedBuff[31] = CRC.Get_Crc8(HIDSedBuff, (32 - 1));
            HIDAPI.hidWrite(CurUSBDevice, HIDSedBuff, HIDSedBuff.Length);

            Thread.Sleep(20);
            HIDSedBuff[2] = 0x01;
            HIDSedBuff[3] = 12;
            for (int i = 0; i < 6; i++)
            {
                HIDSedBuff[5 + i] = SN_SedBuff[26 + i];
            }
            // The CRC for the 12-byte frame covers bytes 0-10; bytes 12-31 still hold the first
            // part, but only 12 bytes are written.
            HIDSedBuff[12 - 1] = CRC.Get_Crc8(HIDSedBuff, (12 - 1));
            HIDAPI.hidWrite(CurUSBDevice, HIDSedBuff, 12);

            Thread.Sleep(20);
        }

        /// <summary>
        /// 擦除SN包
        /// </summary>
        private void EarseSN()
        {
            byte[] HIDSedBuff = new byte[32];
            for (int i = 6; i < 32; i++)
            {
                HIDSedBuff[i] = 0x00;
            }
            HIDSedBuff[0] = HID_WRITE_ID;
            HIDSedBuff[1] = GET_FLASH_SN_CMD;
            HIDSedBuff[2] = 0x00;
            HIDSedBuff[3] = 6;
            HIDSedBuff[4] = 0x03;
            HIDSedBuff[6 - 1] = CRC.Get_Crc8(HIDSedBuff, (6 - 1));
            HIDAPI.hidWrite(CurUSBDevice, HIDSedBuff, HIDSedBuff.Length);
        }

        /// <summary>
        /// 读取SN包
        /// </summary>
        private void GetSN()
        {
            byte[] HIDSedBuff = new byte[32];
            byte[] LenByte = BitConverter.GetBytes((UInt16)32);
            SNstate = SNRxState.SNRxWite;//等待读数据
            for (int i = 6; i < 32; i++)
            {
                HIDSedBuff[i] = 0x00;
            }
            HIDSedBuff[0] = HID_WRITE_ID;
            HIDSedBuff[1] = GET_FLASH_SN_CMD;
            HIDSedBuff[2] = 0x00;
            HIDSedBuff[3] = 32;
            HIDSedBuff[4] = 0x01;
            HIDSedBuff[5] = LenByte[1];
            HIDSedBuff[6] = LenByte[0];
            HIDSedBuff[32 - 1] = CRC.Get_Crc8(HIDSedBuff, (32 - 1));

            HIDAPI.hidWrite(CurUSBDevice, HIDSedBuff, HIDSedBuff.Length);
        }


        #endregion



        /// <summary>
        /// 程序退出
        /// </summary>
        private void HIDDFU_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The read thread is told to exit, aborted, since it may be waiting on this thread, and
            // waited for. Only then is the handle closed before hidExit shuts down the HID library.
            ReadThread_Exit();// 退出线程
            if (mUSBRead_Thread != null)
            {
                mUSBRead_Thread.Abort();
                mUSBRead_Thread.Join();
            }
            if (HID_connected.Open)// 判读现在是不是连接的，如果是就断开
            {
                HIDAPI.hidClose(CurUSBDevice);
                HID_connected.Open = false;
            }
            HIDAPI.hidExit();

        }

        /// <summary>
        /// 读取停止
        /// </summary>
        /// <returns></returns>
        public bool SedStopUpload_Click()
        {
            bool sendOk = false;
            
            HID_SedStruct senStruct;
            senStruct.USB_HID = HID_WRITE_ID;
            senStruct.Host_Cmd = STOP_QUAT_CMD;    //设置主机发送的CMD
            senStruct.State = 0;
            senStruct.data = new byte[0];
            senStruct.Len = 6;

            if (writeProcess(senStruct))
            {
                sendOk = true;
            }
            else
            {
                sendOk = false;
            }
            return sendOk;
        }
        /// <summary>
        /// Same frame shape with GET_QUAT_CMD and State 1; a successful write also clears mUSBExit.
        /// </summary>
        public bool SedStartUpload_Click()
        {
            bool sendOk = false;
            
            HID_SedStruct senStruct;
            senStruct.USB_HID = HID_WRITE_ID;
            senStruct.Host_Cmd = GET_QUAT_CMD;    //设置主机发送的CMD
            senStruct.State = 0x01;
            senStruct.data = new byte[0];
            senStruct.Len = 6;

            if (writeProcess(senStruct))
            {
                mUSBExit = false;
                sendOk = true;
            }
            else
            {
                sendOk = false;
            }
            return sendOk;
        }

        /// <summary>
        /// Sends the 6-byte request frame for ver, GET_VER_CMD or GET_VER_BNO in this class, only
        /// while connected; the reply arrives through the read loop and
        /// mUpdateAutoConnectDeviceState.
        /// </summary>
        private void GetVersion(byte ver)
        {
            if (HID_connected.Open == true)
            {
                HID_SedStruct senStruct;
                senStruct.USB_HID = HID_WRITE_ID;
                senStruct.Host_Cmd = ver;    //设置主机发送的CMD
                senStruct.State = 0x01;
                senStruct.data = new byte[0]; ;
                senStruct.Len = 6;

                if (writeProcess(senStruct))
                {
                    mUSBExit = false;
                }
            }
        }

        private void btn_GetVersion_Click(object sender, EventArgs e)
        {
            //获取版本信息
            GetVersion(GET_VER_CMD);
        }
        /// <summary>
        /// 读取数据信息
        /// </summary>
        public bool readRawData()
        {

            try
            {
                if (CurUSBDevice != IntPtr.Zero && (HIDAPI.hidReadTimeout(CurUSBDevice, HIDRxBuffer, HIDRxBuffer.Length, 5) > 0))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        #region BNO Read

        /// <summary>
        /// Frame buffer for the STM transfer; CheckSTM_Response resends its whole 64 bytes on a
        /// retry, so it must still hold the frame last sent.
        /// </summary>
        public byte[] HIDSedBuff = new byte[64];//发送缓冲区

        /// <summary>
        /// Opens the BNO transfer: byte4b, the image length, goes into bytes 4-7 high byte first,
        /// so 70000 gives 00 01 11 70; byte 8 is 24, the payload size of a full data frame, and the
        /// CRC of bytes 0-8 is byte 9. Bytes 10-63 are set to 0xFF but only 32 bytes are written.
        /// Success here needs hidWrite to return more than zero.
        /// </summary>
        public bool sendBNOStartCmd(int byte4b)
        {
            bool sendOk = false;


            int rc3 = 0;
            SNWrBuffer[0] = HID_WRITE_ID;
            SNWrBuffer[1] = BNO_StartCMD;
            SNWrBuffer[2] = 0x00;
            SNWrBuffer[3] = 9;
            SNWrBuffer[4] = (byte)(byte4b / 256 / 256 / 256);
            SNWrBuffer[5] = (byte)(byte4b / 256 / 256 % 256);
            SNWrBuffer[6] = (byte)(byte4b / 256 % 256);
            SNWrBuffer[7] = (byte)(byte4b % 256);
            SNWrBuffer[8] = 24;
            SNWrBuffer[9] = CRC.Get_Crc8(SNWrBuffer, (0 + 9));
            for (int i = 10; i < SNWrBuffer.Length; i++)
            {
                SNWrBuffer[i] = 0xff;
            }
            try
            {
                rc3 = HIDAPI.hidWrite(CurUSBDevice, SNWrBuffer, (32));
            }
            catch
            {
                MessageBox.Show("请确定USB是否正常连接！", "错误提示！");
            }
            if (rc3 > 0)
            {
                sendOk = true;
            }
            else
            {
                sendOk = false;
            }
            return sendOk;
        }

        /// <summary>
        /// Sends the image slice at offsetDate, which must be below the image length. A full frame
        /// carries 24 bytes and a shorter tail carries the rest, so a 100-byte image is sent at
        /// offsets 0, 24, 48 and 72 with 24 bytes and at 96 with 4. Byte 3 is 8 plus the payload
        /// size, bytes 4-6 the offset high byte first; the payload starts at byte 7 and the CRC
        /// follows it, bytes after the CRC up to 31 are zeroed, and 32 bytes are written.
        /// </summary>
        public bool sendBNOSengCmd(uint offsetDate, byte[] BNO_DFU_Arr)
        {
            bool sendOk = false;
            int rc3 = 0;
            int lenDate = 0;

            if ((23 + offsetDate) < BNO_DFU_Arr.Length)
            {
                lenDate = 24;
            }
            else
            {
                lenDate = BNO_DFU_Arr.Length - (int)offsetDate;
            }
            
            SNWrBuffer[0] = HID_WRITE_ID;
            SNWrBuffer[1] = BNO_SendCMD;
            SNWrBuffer[2] = 0x00;
            SNWrBuffer[3] = (byte)(7 + 1 + lenDate);
            SNWrBuffer[4] = (byte)(offsetDate / 256 / 256 % 256);
            SNWrBuffer[5] = (byte)(offsetDate / 256 % 256);
            SNWrBuffer[6] = (byte)(offsetDate % 256);
            int i = 0;
            for (; i < lenDate; i++)
            {
                SNWrBuffer[7 + i] = BNO_DFU_Arr[i + offsetDate];
            }
            SNWrBuffer[7 + i] = CRC.Get_Crc8(SNWrBuffer, (ushort)(0 + 7 + i));
            i = lenDate + 1;
            for (; i < 25; i++)
            {
                SNWrBuffer[7 + i] = 0x00;
            }
            try
            {
                rc3 = HIDAPI.hidWrite(CurUSBDevice, SNWrBuffer, (32));
            }
            catch
            {
                MessageBox.Show("请确定USB是否正常连接！", "错误提示！");
            }
            if (rc3 > 0)
            {
                sendOk = true;
            }
            else
            {
                sendOk = false;
            }
            return sendOk;
        }

        /// <summary>
        /// Closes the BNO transfer with a 5-byte frame, the CRC of bytes 0-3 in byte 4, and writes
        /// only those 5 bytes.
        /// </summary>
        public bool sendBNOEndCmd()
        {
            bool sendOk = false;

            int rc3 = 0;
            SNWrBuffer[0] = HID_WRITE_ID;
            SNWrBuffer[1] = BNO_EndCMD;
            SNWrBuffer[2] = 0x00;
            SNWrBuffer[3] = 5;
            SNWrBuffer[4] = CRC.Get_Crc8(SNWrBuffer, (0 + 4)); 
            try
            {
                rc3 = HIDAPI.hidWrite(CurUSBDevice, SNWrBuffer, (5));
            }
            catch
            {
                MessageBox.Show("请确定USB是否正常连接！", "错误提示！");
            }
            if (rc3 > 0)
            {
                sendOk = true;
            }
            else
            {
                sendOk = false;
            }
            return sendOk;
        }
        //启动后8个回复没有得到应答之后重试8次 闪烁交替
        public byte Check_Response(int count,bool isend)
        {
            int TimeOut = 500;
            byte result = 0x01;
            bool Open = true;
            byte oncetime = 0;

            byte[] RxBuffer = new byte[64]; //读取缓冲区
            byte Getcount = 8;
            byte getF = 0x83;
            byte getRefused = 0x40;
            byte setOk = 0x01;
            bool isreceive = false;
            do
            {
                if (oncetime >= Getcount)
                {
                    return getF;
                }
                do
                {
                    Thread.Sleep(1);
                    isreceive = false;
                    int rc3 = (HIDAPI.hidReadTimeout(CurUSBDevice, RxBuffer, RxBuffer.Length, 10));
                    if ((rc3 > 0) && (RxBuffer[1] == count))
                    {
                        if (isend==false) {
                            if (RxBuffer[4] == setOk)
                            {
                                isreceive = true;
                            }
                            else
                            {
                                Open = false;
                            }
                        } else {
                            if (RxBuffer[4] == setOk)
                            {
                                isreceive = true;
                            }
                            else
                            {
                                result = getRefused;
                                return result;
                            }
                        }
                       
                       
                    }
                    if (TimeOut > 0)
                    {
                        TimeOut--;
                    }
                    else
                    {
                        Open = false;
                    }
                }
                while (!isreceive & Open);
                if (!Open)
                {
                   Thread.Sleep(2);
                    Open = true;

                    HIDAPI.hidWrite(CurUSBDevice, SNWrBuffer, SNWrBuffer.Length);
                    oncetime++;
                    if (oncetime >= Getcount)
                    {
                        result = getF;
                        return result;
                    }
                }
            } while (!isreceive);
            TimeOut = 500;
            isreceive = false;
            result = setOk;
            return result;
        }
        /// <summary>
        /// STM counterpart of Check_Response: the status is in byte 3, each poll sleeps 2 ms, bytes
        /// 1 and 3 are overwritten before every read so a read without data cannot match stale
        /// content, and TimeOut is set back to 100 before waiting again. A reply without status
        /// 0x01 counts as no reply; a timeout resends HIDSedBuff, and after 8 resends it returns
        /// 0x83. Success returns 0x01.
        /// </summary>
        public byte CheckSTM_Response(byte count, bool isend)
        {
            int TimeOut = 100;
            byte result = 0x01;
            bool Open = true;
            byte oncetime = 0;

            byte[] RxBuffer = new byte[64]; //读取缓冲区
            byte Getcount = 8;
            byte getF = 0x83;
            byte setOk = 0x01;
            bool isreceive = false;
            do
            {
                if (oncetime >= Getcount)
                {
                    return getF;
                }
                do
                {
                    Thread.Sleep(2);
                    isreceive = false;
                    RxBuffer[3] = 0xFF;
                    RxBuffer[1] = 0x00;
                    int rc3 = (HIDAPI.hidReadTimeout(CurUSBDevice, RxBuffer, RxBuffer.Length, 10));
                    if ((rc3 > 0) && (RxBuffer[1] == count) && (RxBuffer[3] == setOk))
                    {
                        isreceive = true;
                    }
                    if (TimeOut > 0)
                    {
                        TimeOut--;
                    }
                    else
                    {
                        Open = false;
                    }
                }
                while (!isreceive & Open);
                if (!Open)
                {
                    Thread.Sleep(2);
                    Open = true;
                    TimeOut = 100;

                    HIDAPI.hidWrite(CurUSBDevice, HIDSedBuff, HIDSedBuff.Length);
                    oncetime++;
                    if (oncetime >= Getcount)
                    {
                        result = getF;
                        return result;
                    }
                }
            } while (!isreceive);
            TimeOut = 500;
            isreceive = false;
            result = setOk;
            return result;
        }



        /// <summary>
        /// Two instances of one struct, one per transfer kind. The read loop and the timer's
        /// connection check run only while both isReadRunProcess flags are true.
        /// </summary>
        private BNO_Update BNO_update;
        private BNO_Update STM_update;

        /// <summary>
        /// Progress and outcome of one transfer, shared between its worker thread and
        /// ctn_timer_Tick: the worker writes pb100 as a percent, then isUpdateSuccess and last
        /// isendUpdate; the timer shows pb100 until isendUpdate is set, then sets isReadRunProcess
        /// back to true and shows the result.
        /// </summary>
        public struct BNO_Update
        {
            public bool isendUpdate;
            public bool isUpdateSuccess;
            public byte pb100;
            public bool isReadRunProcess;

            public bool BNOUpgradeReady;//升级陀螺仪准备升级
        }

        public Thread BNOUpdate_Thread;
        public Thread STMUpdate_Thread;

        /// <summary>
        /// Runs on its own thread as a state machine. 0 sends start, 1 sends data chunks, 2 sends
        /// end, 4 reports success, and 5 waits for the ack and then moves to the step saved in
        /// nextStep. The loop only ends through a return.
        /// </summary>
        public void BNO_ProcessState()
        {
            uint offsetDate = 0;
            // BNO_DFU supplies the image as its BNO_DFU_Arr byte array; the whole array is sent.
            BNO_DFU BNO_DFU_Arr = new BNO_DFU();

            int step = 0;

            int nextStep = 0;
            bool isReadResponse = false;
            int bytesPerPercent = BNO_DFU_Arr.BNO_DFU_Arr.Length / 100;
            while (true)
            {
                switch (step)
                {
                    case 0://启动设置从机
                            {
                                // Every send step sets nextStep and moves to step 5, which only
                                // advances after the acknowledgement.
                                sendBNOStartCmd(BNO_DFU_Arr.BNO_DFU_Arr.Length);
                                nextStep = 1;
                                step = 5;
                            }
                        break;
                    case 1:// 传输数据包每包24个数据
                        {
                            // The offset only grows by 24, so after the last, possibly shorter,
                            // slice it is at or past the length and the end command follows.
                            if (offsetDate < BNO_DFU_Arr.BNO_DFU_Arr.Length)
                            {
                                nextStep = 1;
                                step = 5;
                            }
                            else
                            {
                                nextStep = 2;
                                step = 2;
                                continue;
                            }
                            sendBNOSengCmd(offsetDate, BNO_DFU_Arr.BNO_DFU_Arr);
                            offsetDate += 24;
                            // Progress is a percentage. bytesPerPercent is one hundredth of the
                            // image length. For example, a 10000-byte image gives bytesPerPercent
                            // 100, and offset 2400 gives 24.
                            BNO_update.pb100 = (byte)(offsetDate / bytesPerPercent);
                            break;
                        }
                    case 2:
                        {
                            sendBNOEndCmd();
                            nextStep = 4;
                            step = 5;
                            // Only the end frame is waited on with isend true, so a refusal of it
                            // fails the transfer at once.
                            isReadResponse = true;

                        }
                        break;
                    case 4:
                        {
                            BNO_update.isUpdateSuccess = true;

                                BNO_update.isendUpdate = true;

                            return;
                        }
                    case 5:
                        {
                            // SNWrBuffer[1] is the command byte of the frame just sent, which the
                            // acknowledgement must echo; 0x01 moves on, 0x40 and 0x83 end the
                            // transfer as failed.
                            switch (Check_Response(SNWrBuffer[1],isReadResponse))
                            {
                                case 1:


                                    step = nextStep;
                                    break;
                                case 0x40:
                                    BNO_update.isUpdateSuccess = false;

                                        BNO_update.isendUpdate = true;
                                    return;
                                case 0x83:
                                    BNO_update.isUpdateSuccess = false;
                                        BNO_update.isendUpdate = true;
                                  return;
                            }


                            break;
                        }
                    default:
                        break;
                }
            }
        }

        #endregion

        #region STM Read
 
        /// <summary>
        /// Full path of the bin file chosen by GetStmFile; STM_ProcessState returns at once if it
        /// does not name an existing file.
        /// </summary>
        private string STMfilename = "";
        /// <summary>
        /// Looks in the Upgrade folder beside the executable and keeps the last *.bin that GetFiles
        /// returns, whose order is not guaranteed. The characters at positions 17, 19 and 20 of the
        /// name become VersionAPP, so a name with '5' at 17 and "03" at 19 gives "503"; a name too
        /// short keeps the ini value. With no bin file, or no folder, which is then created, a
        /// message asks for the file to be copied there.
        /// </summary>
        private void GetStmFile() {
            string path = Application.StartupPath + "\\Upgrade";
            string filename = "";
            string filename2 = "";
            if (Directory.Exists(path))
            {
                DirectoryInfo di = new DirectoryInfo(path);
                foreach (FileInfo fi in di.GetFiles("*.bin"))
                {
                    filename = fi.FullName;
                    filename2 = fi.Name;
                }
                if (!String.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    STMfilename = filename;
                    try
                    {
                        fromSet.VersionAPP = filename2.Substring(0x11,1) +filename2.Substring(0x13,2);
                    }
                    catch { }
                }
                else
                {
                    MessageBox.Show("复制bin文件 到目录下\r\n"+path);
                    return;
                }
            }
            else
            {
                Directory.CreateDirectory(path);
                MessageBox.Show("复制bin文件 到目录下\r\n" + path);
            }
           
        }

        /// <summary>
        /// IAP start frame. Unlike the BNO frames, the frame length 6 is in byte 2; the CRC of
        /// bytes 0-4 is in byte 5, the rest of the 64 bytes is 0xFF, and all 64 are written.
        /// </summary>
        public bool sendDFUStartCmd()
        {
            bool sendOk = false;
          

            int rc3 = 0;

            HIDSedBuff[0] = HID_WRITE_ID;
            HIDSedBuff[1] = IAP_StartCMD;
            HIDSedBuff[2] = 0x06;
            HIDSedBuff[3] = 0x00;
            HIDSedBuff[4] = 0x00;
            HIDSedBuff[5] = CRC.Get_Crc8(HIDSedBuff, (0 + 5));
            for (int i = 6; i < HIDSedBuff.Length; i++)
            {
                HIDSedBuff[i] = 0xff;
            }
            try {
                rc3 = HIDAPI.hidWrite(CurUSBDevice, HIDSedBuff, HIDSedBuff.Length);
            }
            catch
            {
                MessageBox.Show("请确定USB是否正常连接！", "错误提示！");
            }
            if (rc3 > 0)
            {
                sendOk = true;
            }
            else
            {
                sendOk = false;
            }
            return sendOk;
        }

        /// <summary>
        /// IAP length frame: LENGTH goes into bytes 5-8 high byte first, reversing BitConverter's
        /// low-first order on a little-endian machine, so 70000 gives 00 01 11 70; byte 2 is the
        /// frame length 10 and byte 9 the CRC of bytes 0-8.
        /// </summary>
        public bool sendDFUFileSizeCmd(int LENGTH)
        {
            byte[] LENGTH_Buff;
            bool sendOk = false;
           

            int rc3 = 0;

            for (int i = 10; i < HIDSedBuff.Length; i++)
            {
                HIDSedBuff[i] = 0xff;
            }
            LENGTH_Buff = BitConverter.GetBytes(LENGTH);
            HIDSedBuff[0] = HID_WRITE_ID;
            HIDSedBuff[1] = IAP_SedLenCMD;
            HIDSedBuff[2] = 0x0a;
            HIDSedBuff[3] = 0x00;
            HIDSedBuff[4] = 0x00;
            HIDSedBuff[5] = LENGTH_Buff[3];
            HIDSedBuff[6] = LENGTH_Buff[2];
            HIDSedBuff[7] = LENGTH_Buff[1];
            HIDSedBuff[8] = LENGTH_Buff[0];
            HIDSedBuff[9] = CRC.Get_Crc8(HIDSedBuff, (0 + 9));
            try {
                rc3 = HIDAPI.hidWrite(CurUSBDevice, HIDSedBuff, HIDSedBuff.Length);
            }
            catch
            {
                MessageBox.Show("请确定USB是否正常连接！", "错误提示！");
            }
            if (rc3 > 0)
            {
                sendOk = true;
            }
            else
            {
                sendOk = false;
            }
            return sendOk;
        }

        /// <summary>
        /// IAP end frame, laid out like the start frame.
        /// </summary>
        public bool sendDFUEndCmd()
        {
            bool sendOk = false;
          

            int rc3 = 0;
            HIDSedBuff[0] = HID_WRITE_ID;
            HIDSedBuff[1] = IAP_EndCMD;
            HIDSedBuff[2] = 0x06;
            HIDSedBuff[3] = 0x00;
            HIDSedBuff[4] = 0x00;
            HIDSedBuff[5] = CRC.Get_Crc8(HIDSedBuff, (0 + 5));
            for (int i = 6; i < HIDSedBuff.Length; i++)
            {
                HIDSedBuff[i] = 0xff;
            }
            try {
                rc3 = HIDAPI.hidWrite(CurUSBDevice, HIDSedBuff, HIDSedBuff.Length);
            }
            catch
            {
                MessageBox.Show("请确定USB是否正常连接！", "错误提示！");
            }
            if (rc3 > 0)
            {
                sendOk = true;
            }
            else
            {
                sendOk = false;
            }
            return sendOk;
        }

        /// <summary>
        /// Streams the bin file to the device in update mode. Steps: 0 start, 1 length, 2 one
        /// 56-byte packet per pass, 3 end, 4 success, and 5 waits through CheckSTM_Response and
        /// then moves to nextStep. Only steps 0, 1 and 2 wait for an acknowledgement; step 3 goes
        /// straight to 4.
        /// </summary>
        public void STM_ProcessState()
        {
            uint offsetDate = 0;//偏移地址
          
            int LENGTH = 0;
            if (!File.Exists(STMfilename)) {
                return;
            }
            FileStream stmFS = new FileStream(STMfilename, FileMode.Open, FileAccess.Read);

            // Total size, sent in the length frame and used for progress.
            LENGTH = (int)stmFS.Length;
            byte[] reseverData;
            //        0   1            2         3      4      5     6   7   8     9    10.....62   63
            //  USB_ID  CMD         NUM      COUT0  COUT1     NewSN  CRC8
            //ID命令  长  包个数          数据     
            WriteCmdData wcmd;
            BinaryReader br = new BinaryReader(stmFS);
            wcmd.USB_ID = HID_WRITE_ID;
            wcmd.Host_CMD = IAP_PackageCMD;
            // 0x40 is the 64-byte size of every packet frame, whatever its payload.
            wcmd.LEN = 0x40;
            // COUNT0 and COUNT1 form the packet number, high byte first, starting at 0; the last
            // packet also has bit 7 of COUNT0 set.
            wcmd.COUNT0 = 0x00;
            wcmd.COUNT1 = 0x00;
          int step = 0;
            int nextStep = 0;
            bool isReadResponse = false;
            // One percent of the file, so a 5600-byte file gives 56 and each full packet adds one
            // percent.
            int bytesPerPercent= LENGTH/100;
            while (true)
            {
                switch (step)
                {
                    case 0:
                        sendDFUStartCmd();
                        nextStep = 1;
                        step = 5;

                        break;
                    case 1:
                        sendDFUFileSizeCmd(LENGTH);

                        nextStep = 2;
                        step = 5;
                        break;
                    case 2:
                        Thread.Sleep(3);
                        // ReadBytes returns fewer than 56 bytes only at the end of the file, and
                        // none once it is reached, so a file whose size is a multiple of 56 ends
                        // with an empty last packet: for 112 bytes, packets 0 and 1 are full and
                        // packet 2 carries no data, with COUNT0 0x80 and COUNT1 2.
                        reseverData=br.ReadBytes(56);              
                        offsetDate += (uint)reseverData.Length;
                        // Progress is taken before the packet is sent.
                        STM_update.pb100 = (byte)(offsetDate / bytesPerPercent);
                        if (reseverData.Length == (56))
                        {
                            WriteDFUProcess(wcmd, reseverData);
                            nextStep = 2;
                            step = 5;
                        }
                        else if (reseverData.Length < 56)
                        {
                            wcmd.COUNT0 = (byte)(wcmd.COUNT0|0x80);
                            WriteDFUProcess(wcmd, reseverData);
                            nextStep = 3;
                            step = 5;
                            // Goes straight to the acknowledgement wait without advancing the
                            // packet counter. After the ack, nextStep = 3 leads to the end command.
                            continue;
                        }
                        // Advances the packet number, carrying into COUNT0 when COUNT1 wraps:
                        // after packet 0x00FF comes 0x0100.
                        if (wcmd.COUNT1 == 0xFF)
                        {
                            wcmd.COUNT1 = 0x00;
                            wcmd.COUNT0++;

                        }
                        else
                        {
                            wcmd.COUNT1++;
                        }
                        break;
                    case 3:
                        // The end frame's reply is not waited for: step 4 follows at once, and
                        // nextStep and isReadResponse are not read again.
                        Thread.Sleep(20);
                        sendDFUEndCmd();
                        nextStep = 4;
                        step = 4;
                        isReadResponse = true;
                        break;
                    case 4:
                        // Closing the BinaryReader also closes stmFS.
                        STM_update.isUpdateSuccess = true;
                        
                            STM_update.isendUpdate = true;
                        br.Close();
                        return;
                        
                    case 5:
                        {
                            // HIDSedBuff[1] is the command of the frame last sent; 0x01 moves on
                            // to nextStep, and 0x83 after 8 resends ends the transfer as failed.
                            switch (CheckSTM_Response(HIDSedBuff[1], isReadResponse))
                            {
                                case 1:


                                    step = nextStep;
                                    break;
                                case 0x40:
                                    STM_update.isUpdateSuccess = false;

                                    STM_update.isendUpdate = true;
                                    br.Close();
                                    return;
                                case 0x83:
                                    STM_update.isUpdateSuccess = false;
                                    STM_update.isendUpdate = true;
                                    br.Close();
                                    return;
                            }


                            break;
                        }
                    default:
                        break;
                }
            }
        }




        /// <summary>
        /// 写入DFU文件
        /// </summary>
        private bool WriteDFUProcess(WriteCmdData wcmd, byte[] reseverData)
        {
            bool sendOk = true;
           
            for (int i = 0; i < 64; i++)
            {
                HIDSedBuff[i] = 0xff;
            }
            HIDSedBuff[0] = wcmd.USB_ID;
            HIDSedBuff[1] = wcmd.Host_CMD;
            HIDSedBuff[2] = wcmd.LEN;
            HIDSedBuff[3] = wcmd.COUNT0;
            HIDSedBuff[4] = wcmd.COUNT1;
            for (int i = 0; i < reseverData.Length; i++)
            {
                HIDSedBuff[i + 5] = reseverData[i];
            }
            HIDSedBuff[63] = CRC.Get_Crc8(HIDSedBuff, (0 + 63));
            try
            {

                HIDAPI.hidWrite(CurUSBDevice, HIDSedBuff, HIDSedBuff.Length);
            }
            catch
            {
                MessageBox.Show("请确定USB是否正常连接！", "错误提示！");
            }
            if (!sendOk)
            {
                MessageBox.Show("固件升级失败！", "错误提示");
            }
            return sendOk;
        }

        /// <summary>
        /// Header of a packet frame: report ID, command, frame length and the two-byte packet
        /// number.
        /// </summary>
        public struct WriteCmdData
        {
            public byte USB_ID;
            public byte Host_CMD;
            public byte LEN;
            public byte COUNT0;
            public byte COUNT1;

        }

        #endregion
        /// <summary>
        /// BNO升级Button
        /// </summary>
        private void btBNOUpgrade_Click(object sender, EventArgs e)
        {
            
            BNOUpgrade();
        }

        /// <summary>
        /// Starts the BNO transfer thread after resetting BNO_update. isReadRunProcess is cleared
        /// first so the read loop and the connection check stop while the worker reads the device
        /// itself. It runs on the UI thread and blocks it for about a second.
        /// </summary>
        private void BNOUpgrade() {
            BNO_update.isReadRunProcess = false;
            BNO_update.isendUpdate = false;
            BNO_update.pb100 = 0;
            BNO_update.isUpdateSuccess = false;
            Thread.Sleep(1000);
            pbBNOProcess.Value = 0;
            Thread.Sleep(30);
            BNOUpdate_Thread = new Thread(BNO_ProcessState);
            BNOUpdate_Thread.Start();
        }

        /// <summary>
        /// Same as BNOUpgrade for the bin-file transfer, using STM_update and the same progress
        /// bar.
        /// </summary>
        private void STMUpgrade()
        {
            STM_update.isReadRunProcess = false;
            STM_update.isendUpdate = false;
            STM_update.pb100 = 0;
            STM_update.isUpdateSuccess = false;
            Thread.Sleep(1000);
            pbBNOProcess.Value = 0;
            Thread.Sleep(30);
            STMUpdate_Thread = new Thread(STM_ProcessState);
            STMUpdate_Thread.Start();
        }

        private void BNOUpdate_Process()
        {

        }

        /// <summary>
        /// Initialises the HID library and opens a device matching VENDOR_ID and PRODUCT_ID. When
        /// the open fails the library is shut down again, so each failed poll pairs hidInit with
        /// hidExit.
        /// </summary>
        private bool GetDevice()
        {
            if (HIDAPI.hidInit() == HIDAPI.INIT_SUCCESS)
            {
                CurUSBDevice = HIDAPI.hidOpen((ushort)VENDOR_ID, (ushort)PRODUCT_ID, null);
                if (CurUSBDevice != IntPtr.Zero)
                {
                    return true;
                }
                HIDAPI.hidExit();
            }
            return false;
        }

        /// <summary>
        /// Sends only the BNO start frame, with the image length, and waits for no acknowledgement.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            BNO_DFU BNO_DFU_Arr = new BNO_DFU();
            sendBNOStartCmd(BNO_DFU_Arr.BNO_DFU_Arr.Length);
        }

        /// <summary>
        /// Opens the device and, on success, marks it open, waits 1.5 s, starts the read thread,
        /// sends the stop command and reads the product string, which decides what happens next. On
        /// failure the labels are reset to the unplugged state.
        /// </summary>
        private void DeviceConnect()
        {
            if (GetDevice())
            {
                ReadComplete = false;
                mUSBExit = false;
                HID_connected.Open = true;
                ptbUSBFlag.BackgroundImage = MAGIC_VERSION.Properties.Resources.open;
                lbDEVctn.ForeColor = Color.FromArgb(255, 102, 255, 161);
                lbDEVctn.Text = "设备连接成功";
                // The timer is off during the sleep and the thread start, and back on before the
                // product string is read.
                ctn_timer.Enabled = false;
                Thread.Sleep(1500);
                StartReadThread();
                mUSBRead_Thread.Start();
                SedStopUpload_Click();
                ctn_timer.Enabled = true;
                Thread.Sleep(10);
                hidString = hidGetString();
                lbDeviceName.Text = "设备名称：" + hidString;
                // The product string decides the path. "Controller" in normal mode reads the
                // serial. "DEVICE" is update mode and starts the firmware transfer at once. Any
                // other name is treated as not connected: the read thread is stopped and the
                // handle closed.
                if (hidString.Contains("Controller") || hidString.Contains("controller"))
                {
                    Thread.Sleep(300);
                    // GetSN starts the serial request; its replies drive the version checks.
                    GetSN();
                }
                else if (hidString.Contains("DEVICE"))
                {
                    STMUpgrade();
                    lbDEVctn.Text = "设备正在升级";
                    lbDeviceName.Text = "设备名称：DEVICE";
                }
                else
                {
                    mUSBRead_Thread.Abort();
                    mUSBRead_Thread.Join();
                    HIDAPI.hidClose(CurUSBDevice);
                    HID_connected.Open = false;
                }
            }
            else
            {
                lbDeviceName.Text = "设备名称：";
                lbBNOVer.Text = "陀螺仪版本:";
                lbDeviceName.Text = "设备名称";
                ptbUSBFlag.BackgroundImage = MAGIC_VERSION.Properties.Resources.close;
                lbDEVctn.ForeColor = Color.FromArgb(255, 230, 57, 48);
                lbDEVctn.Text = "请插入设备";
                lbSNRx0.Text = "设备信息：";
                hidString = "";
            }
        }

        #region 自动连接
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a 10 ms ctn_timer, a panel filling the 680 by 258 borderless client
        /// area that takes the drag mouse events, and FormClosing wired to HIDDFU_FormClosing.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ctn_timer = new System.Windows.Forms.Timer(this.components);
            this.lbDEVctn = new System.Windows.Forms.Label();
            this.lbSNRx0 = new System.Windows.Forms.Label();
            this.lbDeviceName = new System.Windows.Forms.Label();
            this.lbBNOVer = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.pbClose = new System.Windows.Forms.PictureBox();
            this.pbMin = new System.Windows.Forms.PictureBox();
            this.ptbUSBFlag = new System.Windows.Forms.PictureBox();
            this.pbBNOProcess = new MAGIC_VERSION.TSmartProgressBar();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbClose)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbMin)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ptbUSBFlag)).BeginInit();
            this.SuspendLayout();
            // 
            // ctn_timer
            // 
            this.ctn_timer.Interval = 10;
            this.ctn_timer.Tick += new System.EventHandler(this.ctn_timer_Tick);
            // 
            // lbDEVctn
            // 
            this.lbDEVctn.AutoSize = true;
            this.lbDEVctn.BackColor = System.Drawing.Color.Transparent;
            this.lbDEVctn.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.lbDEVctn.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(230)))), ((int)(((byte)(57)))), ((int)(((byte)(48)))));
            this.lbDEVctn.Location = new System.Drawing.Point(40, 142);
            this.lbDEVctn.Name = "lbDEVctn";
            this.lbDEVctn.Size = new System.Drawing.Size(68, 17);
            this.lbDEVctn.TabIndex = 96;
            this.lbDEVctn.Text = "请插入设备";
            // 
            // lbSNRx0
            // 
            this.lbSNRx0.AutoSize = true;
            this.lbSNRx0.BackColor = System.Drawing.Color.Transparent;
            this.lbSNRx0.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.lbSNRx0.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(230)))), ((int)(((byte)(57)))), ((int)(((byte)(48)))));
            this.lbSNRx0.Location = new System.Drawing.Point(20, 234);
            this.lbSNRx0.Name = "lbSNRx0";
            this.lbSNRx0.Size = new System.Drawing.Size(233, 17);
            this.lbSNRx0.TabIndex = 96;
            this.lbSNRx0.Text = "设备信息：---------------------------------";
            // 
            // lbDeviceName
            // 
            this.lbDeviceName.AutoSize = true;
            this.lbDeviceName.BackColor = System.Drawing.Color.Transparent;
            this.lbDeviceName.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.lbDeviceName.ForeColor = System.Drawing.Color.White;
            this.lbDeviceName.Location = new System.Drawing.Point(20, 67);
            this.lbDeviceName.Name = "lbDeviceName";
            this.lbDeviceName.Size = new System.Drawing.Size(68, 17);
            this.lbDeviceName.TabIndex = 96;
            this.lbDeviceName.Text = "设备名称：";
            // 
            // lbBNOVer
            // 
            this.lbBNOVer.AutoSize = true;
            this.lbBNOVer.BackColor = System.Drawing.Color.Transparent;
            this.lbBNOVer.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.lbBNOVer.ForeColor = System.Drawing.Color.White;
            this.lbBNOVer.Location = new System.Drawing.Point(20, 100);
            this.lbBNOVer.Name = "lbBNOVer";
            this.lbBNOVer.Size = new System.Drawing.Size(75, 17);
            this.lbBNOVer.TabIndex = 8;
            this.lbBNOVer.Text = "陀螺仪版本 :";
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.Black;
            this.panel1.BackgroundImage = global::MAGIC_VERSION.Properties.Resources.BG;
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panel1.Controls.Add(this.lbDEVctn);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.lbDeviceName);
            this.panel1.Controls.Add(this.lbSNRx0);
            this.panel1.Controls.Add(this.pbClose);
            this.panel1.Controls.Add(this.pbMin);
            this.panel1.Controls.Add(this.ptbUSBFlag);
            this.panel1.Controls.Add(this.lbBNOVer);
            this.panel1.Controls.Add(this.pbBNOProcess);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(680, 258);
            this.panel1.TabIndex = 101;
            this.panel1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseDown);
            this.panel1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
            this.panel1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseUp);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Font = new System.Drawing.Font("微软雅黑", 14F);
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(273, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(126, 25);
            this.label1.TabIndex = 96;
            this.label1.Text = "手柄升级工具";
            // 
            // pbClose
            // 
            this.pbClose.BackColor = System.Drawing.Color.Transparent;
            this.pbClose.BackgroundImage = global::MAGIC_VERSION.Properties.Resources.mclose;
            this.pbClose.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pbClose.Location = new System.Drawing.Point(652, 7);
            this.pbClose.Name = "pbClose";
            this.pbClose.Size = new System.Drawing.Size(22, 17);
            this.pbClose.TabIndex = 10;
            this.pbClose.TabStop = false;
            this.pbClose.Click += new System.EventHandler(this.pbClose_Click);
            // 
            // pbMin
            // 
            this.pbMin.BackColor = System.Drawing.Color.Transparent;
            this.pbMin.BackgroundImage = global::MAGIC_VERSION.Properties.Resources.min;
            this.pbMin.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pbMin.Location = new System.Drawing.Point(614, 9);
            this.pbMin.Name = "pbMin";
            this.pbMin.Size = new System.Drawing.Size(22, 17);
            this.pbMin.TabIndex = 10;
            this.pbMin.TabStop = false;
            this.pbMin.Click += new System.EventHandler(this.pbMin_Click);
            // 
            // ptbUSBFlag
            // 
            this.ptbUSBFlag.BackColor = System.Drawing.Color.Transparent;
            this.ptbUSBFlag.BackgroundImage = global::MAGIC_VERSION.Properties.Resources.close;
            this.ptbUSBFlag.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.ptbUSBFlag.Location = new System.Drawing.Point(17, 140);
            this.ptbUSBFlag.Name = "ptbUSBFlag";
            this.ptbUSBFlag.Size = new System.Drawing.Size(21, 25);
            this.ptbUSBFlag.TabIndex = 10;
            this.ptbUSBFlag.TabStop = false;
            // 
            // pbBNOProcess
            // 
            this.pbBNOProcess.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.pbBNOProcess.Location = new System.Drawing.Point(20, 165);
            this.pbBNOProcess.Name = "pbBNOProcess";
            this.pbBNOProcess.ProgressBarBlockSpace = 0;
            this.pbBNOProcess.ProgressBarBlockWidth = 3;
            this.pbBNOProcess.ProgressBarBoderStyle = MAGIC_VERSION.TProgressBarBorderStyle.Single;
            this.pbBNOProcess.ProgressBarFillColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(57)))), ((int)(((byte)(48)))));
            this.pbBNOProcess.ProgressBarPercent = false;
            this.pbBNOProcess.Size = new System.Drawing.Size(640, 12);
            this.pbBNOProcess.TabIndex = 100;
            // 
            // MAGIC_VERSION0
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(680, 258);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "MAGIC_VERSION0";
            this.Text = "升级软件";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.HIDDFU_FormClosing);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbClose)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbMin)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ptbUSBFlag)).EndInit();
            this.ResumeLayout(false);
        }

        #region Members
        private System.Windows.Forms.PictureBox ptbUSBFlag;
        private System.Windows.Forms.Timer ctn_timer;
        private System.Windows.Forms.Label lbDEVctn;
        private System.Windows.Forms.Label lbSNRx0;
        private System.Windows.Forms.Label lbDeviceName;
        private System.Windows.Forms.Label lbBNOVer;
        private TSmartProgressBar pbBNOProcess;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.PictureBox pbClose;
        private System.Windows.Forms.PictureBox pbMin;
        
        private System.ComponentModel.IContainer components;
        #endregion
        #region 拖动无边框窗体

        /// <summary>
        /// Screen position of the mouse at the last drag event.
        /// </summary>
        private int currentXPosition;
        private int currentYPosition;//鼠标的x,y轴   


        private void pbClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void pbMin_Click(object sender, EventArgs e)
        {
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
        }

        /// <summary>
        /// MousePosition is in screen coordinates, so the delta does not depend on which control
        /// got the event.
        /// </summary>
        private void Form1_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                beginMove = true;
                currentXPosition = MousePosition.X; //鼠标的x,y轴   
                currentYPosition = MousePosition.Y;
            }
        }

        private bool beginMove = false;

        /// <summary>
        /// Moves the form by the mouse movement since the last event: from x 300 to 305 the form's
        /// Left grows by 5.
        /// </summary>
        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {
            if (beginMove)
            {
                this.Left += MousePosition.X - currentXPosition;
                //根据鼠标的偏移量设置窗体的位置   
                this.Top += MousePosition.Y - currentYPosition;
                currentXPosition = MousePosition.X;
                currentYPosition = MousePosition.Y;
            }
        }

        private void Form1_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                currentXPosition = 0;
                currentYPosition = 0;
                beginMove = false;//điều khiển chuột di chuyển hay không
            }
        }
        #endregion

        /// <summary>
        /// Consecutive connection checks seen disconnected or connected; each resets the other.
        /// </summary>
        private int onLineCount;
        private int offLineCount;

        /// <summary>
        /// Every 101 ticks of the 10 ms interval, runs the connection check unless a transfer is
        /// active. While a transfer is active, it shows the progress of the one matching hidString;
        /// on completion it sets that transfer's isReadRunProcess back to true, so the result is
        /// handled once, and shows a modal dialog with the timer stopped. The timer is enabled
        /// again only when the dialog closes with OK, and after a successful bin-file update the
        /// form is then closed.
        /// </summary>
        private void ctn_timer_Tick(object sender, EventArgs e)
        {
            HID_connected.TimeCount++;
            if (HID_connected.TimeCount> 100) {
                HID_connected.TimeCount = 0;
                if (BNO_update.isReadRunProcess && STM_update.isReadRunProcess)
                {
                    ctn_HID();
                }
            }

            if (!BNO_update.isReadRunProcess || !STM_update.isReadRunProcess)
            {
                if (hidString.Contains("Controller") || hidString.Contains("controller"))
                {
                    if (!BNO_update.isendUpdate)
                    {
                        pbBNOProcess.Value = BNO_update.pb100;
                    }
                    else
                    {
                        BNO_update.isReadRunProcess = true;
                        if (BNO_update.isUpdateSuccess)
                        {
                            pbBNOProcess.Value = 100;
                            BNO_update.BNOUpgradeReady = true;
                            ctn_timer.Enabled = false;
                            if (showMess1("升级成功", "请重新插拔设备，之后关闭提示窗", true))
                            {
                                ctn_timer.Enabled = true;
                            }
                        }
                        else
                        {
                            ctn_timer.Enabled = false;
                            if (showMess1( "升级失败", "请重新插拔设备，之后关闭提示窗", false))
                            {
                                ctn_timer.Enabled = true;
                            }
                        }
                    }
                }
                else if (hidString.Contains("DEVICE"))
                {
                    if (!STM_update.isendUpdate)
                    {
                        pbBNOProcess.Value = STM_update.pb100;
                    }
                    else
                    {
                        STM_update.isReadRunProcess = true;
                        if (STM_update.isUpdateSuccess)
                        {
                            pbBNOProcess.Value = 100;
                            STM_update.BNOUpgradeReady = true;
                            ctn_timer.Enabled = false;
                            if (showMess1("升级固件成功", "请重新插拔设备，之后关闭提示窗", true))
                            {
                                ctn_timer.Enabled = true;
                                lbDEVctn.Text = "设备升级成功";
                                this.Close();
                            }
                           
                        }
                        else
                        {
                            ctn_timer.Enabled = false;
                            if (showMess1("升级固件失败", "请重新插拔设备，之后关闭提示窗", false))
                            {
                                ctn_timer.Enabled = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取HID字符串
        /// </summary>
        public string hidGetString()
        {
            byte[] buff = new byte[100];
            string mystr = "";
            int flag = 0;
            try
            {
                flag = HIDAPI.hidGetProductString(CurUSBDevice, buff, buff.Length);
                mystr = Encoding.Default.GetString(buff);
                mystr = mystr.Trim('\0');
                mystr = mystr.Replace("\0", "");
            }
            catch { }
            if (flag != 0)
            {
                return "";
            }
            else
            {
                return mystr;
            }
        }
        /// <summary>
        /// Runs once per connection check. Not open: try DeviceConnect. Open and isReadDate false,
        /// meaning fewer than three of the last 50 reads got data: read the product string; a
        /// non-empty one refreshes the label, an empty one is taken as an unplugged device. Open
        /// with regular data: nothing to do.
        /// </summary>
        private void ctn_HID()
        {
            if (!HID_connected.Open)
            {
                onLineCount = 0;
                offLineCount++;
                DeviceConnect();
            }
            else
            {
                offLineCount = 0;
                onLineCount++;
               
                if (!HID_connected.isReadDate)
                {
                    string str = hidGetString();

                    if (str != "")
                    {
                        if (str.Contains("DEVICE"))
                        {
                            lbDeviceName.Text = "设备名称：DEVICE";
                        }
                        else
                        {
                            lbDeviceName.Text = "设备名称：" + str;
                        }
                    }
                    else
                    {

                        // The read thread is stopped before hidClose so it is not reading through
                        // the handle when it is closed; mUSBExit and Open are then set so the next
                        // check reconnects.
                        if (mUSBRead_Thread != null)
                        {
                            mUSBRead_Thread.Abort();
                            mUSBRead_Thread.Join();
                        }
                        mHidInitFlag = true;
                        HIDAPI.hidClose(CurUSBDevice);
                        mUSBExit = true;
                        HID_connected.Open = false;
                        lbBNOVer.Text = "陀螺仪版本:";
                        lbDeviceName.Text = "设备名称";
                        ptbUSBFlag.BackgroundImage = MAGIC_VERSION.Properties.Resources.close;
                        lbDEVctn.ForeColor = Color.FromArgb(255, 230, 57, 48);
                        lbDEVctn.Text = "请插入设备";
                        lbSNRx0.Text = "设备信息：";
                        hidString = "";
                    }
                }
               
            }
        }//End auto function
        #endregion
    }


}
