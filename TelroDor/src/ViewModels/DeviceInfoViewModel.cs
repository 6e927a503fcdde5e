/*
 * Shows a laser controller's live status over Bluetooth LE and relays remote commands to it over
 * the network. Replies from the Bluetooth manager arrive as "UsefulInfo" messages, and the
 * constructor's handler parses each one by command name into bindable properties. An
 * identification reply triggers a one-off batch of read commands. After that, a 2-second timer
 * sends a poll list chosen from the PCB value. Setting a new non-empty serial number starts a UDP
 * broadcast of that number every 30 seconds; a matching "Connect" datagram opens a TCP link whose
 * requests are forwarded to the device and answered with its reply. Losing the laser connection
 * stops the timers, closes both adapters and clears the displayed values.
 */
using Acr.UserDialogs;
using TelroDor.Extensions;
using TelroDor.Models;
using TelroDor.Views;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;

namespace TelroDor.ViewModels
{
    /// <summary>
    /// 设备信息界面
    /// </summary>
    class DeviceInfoViewModel : BaseViewModel
    {
        /// <summary>
        /// Set to true at construction and again each time the laser reports a disconnect.
        /// </summary>
        public bool isFirstOpen;
        /// <summary>
        /// Shared stop flag for the poll loop. It is set when the laser reports disconnected or
        /// Bluetooth turns off, and cleared once the initial read batch finishes.
        /// </summary>
        public static bool IsStopImmediately;
        /// <summary>
        /// Read only in the RLOCK "FOREVER" branch, where it alone decides whether IsBtnEnable is
        /// true.
        /// </summary>
        public static bool IsEquipmentMode;

        #region  全局变量
        /// <summary>
        /// 蓝牙设备管理
        /// </summary>
        public BleComManager DvM { get; private set; }
        /// <summary>
        /// Used to push the device list page and to pop this page when Bluetooth turns off, so it
        /// must be assigned before either can happen.
        /// </summary>
        public INavigation navigation;
        /// <summary>
        /// Used to push PasswordPage when certain RFS codes arrive, so it must be set before
        /// polling starts.
        /// </summary>
        public INavigation GlobalNavigation;

        /// <summary>
        /// 激光是否连接成功
        /// </summary>
        public static bool g_IsLaserConected;
        /// <summary>
        /// Backing field; the identification branch and the background read batch test it directly
        /// to stop sending once a disconnect lands.
        /// </summary>
        private bool isLaserConnected = false;
        /// <summary>
        /// 激光是否连接
        /// </summary>
        public bool IsLaserConnected
        {
            // Acts only on a real change. It mirrors the value into DvM and the static flag, and
            // on a disconnect it tears down the network links and clears the display. It then
            // broadcasts "LaserConected" and finally stores the value and raises the change
            // notification.
            set
            {
                // Without this check a repeated "false" would re-run the teardown and re-send the
                // message.
                if (value != isLaserConnected)
                {
                    DvM.isLaserConected = value;
                    g_IsLaserConected = value;
                    if (value == false)
                    {
                        // Marks the next connection as a first open again.
                        this.isFirstOpen = true;
                        // The broadcast timer exists only after HeartBeatBegin has opened a UDP
                        // adapter, hence the null check.
                        if (this.mBroadCastTimer != null && this.mBroadCastTimer.Enabled)
                        {
                            this.mBroadCastTimer.Stop();
                        }
                        if (this.BoardCastComm != null)
                        {
                            // Closes the UDP adapter so no further broadcasts or connect datagrams
                            // are handled while disconnected.
                            this.BoardCastComm.Close();
                        }
                        // Drops any TCP session that was relaying commands to the device.
                        if (this.Comm != null && this.Comm.IsOpened())
                        {
                            this.Comm.Close();
                        }
                        // Clear sets SNNum to "", which does not restart the heartbeat because
                        // empty values are skipped by that setter.
                        this.Clear();
                    }
                    // Sent before SetProperty, so during the send the backing field still holds
                    // the old value.
                    MessagingCenter.Send(this, "LaserConected", value);
                    SetProperty(ref this.isLaserConnected, value);
                }
            }
            get { return isLaserConnected; }
        }

        /// <summary>
        /// Chosen by the RatedPower setter; true makes RP replies show a percentage of rated power,
        /// false shows watts.
        /// </summary>
        bool isPowerInPercent = false;
        /// <summary>
        /// sn值
        /// </summary>
        private string sNNum;
        public string SNNum
        {
            get
            {
                return sNNum;
            }
            // A change to a non-empty serial restarts the UDP heartbeat under the new number. For
            // example, "" to "ABC1234567" starts it, while setting the same value again or
            // clearing it to "" does not.
            set
            {
                if (this.sNNum != value && !string.IsNullOrEmpty(value))
                {
                    this.HeartBeatBegin();
                }
                SetProperty(ref sNNum, value);
            }
        }
        /// <summary>
        /// 产品型号
        /// </summary>
        private string productNum;
        public string ProductNum
        {
            get
            {
                return productNum;
            }
            set
            {
                SetProperty(ref productNum, value);
            }
        }
        /// <summary>
        /// 红灯开关状态0关，1开
        /// </summary>
        private string rfsValue;
        /// <summary>
        /// The RFS handler writes the field rfsValue directly, so that path raises no change
        /// notification for this property.
        /// </summary>
        public string RfsValue
        {
            get { return rfsValue; }
            set { SetProperty(ref rfsValue, value);  }
        }
        /// <summary>
        /// PCB号
        /// </summary>
        private string strPCB;
        public string StrPCB
        {
            get
            {
                return strPCB;
            }
            set
            {
                SetProperty(ref strPCB, value);
            }
        }
        /// <summary>
        /// 脖子锁解锁次数
        /// </summary>
        private string strTLCKCNT;
        /// <summary>
        /// Passed to PasswordViewModel by the RFS codes 140 to 147.
        /// </summary>
        public string StrTLCKCNT
        {
            get { return strTLCKCNT; }
            set { SetProperty(ref strTLCKCNT, value); }
        }
        /// <summary>
        /// 激光输出功率
        /// </summary>
        private string power;
        /// <summary>
        /// Text built from the RP reply, ending in "%" or "W" depending on isPowerInPercent.
        /// </summary>
        public string Power
        {
            get
            {
                return power;
            }
            set
            {
                SetProperty(ref power, value);

            }
        }

        /// <summary>
        /// RCPR value divided by 100 for the progress bar, so "55.5" gives 0.555.
        /// </summary>
        private double powerProgress;
        /// <summary>
        /// 功率进度条
        /// </summary>
        public double PowerProgress
        {
            get
            {
                return powerProgress;
            }
            set
            {
                SetProperty(ref powerProgress, value);
            }
        }
        /// <summary>
        /// Null means unknown (Clear sets it so); RMMODE "0" maps to false and "1" to true.
        /// </summary>
        private bool? moduleMode;
        /// <summary>
        /// 调制模式
        /// </summary>
        public bool? ModuleMode
        {
            get
            {
                return moduleMode;
            }
            set
            {
                SetProperty(ref moduleMode, value);
            }
        }
        /// <summary>
        /// Null means unknown; it is filled from RENMODE "0" or "1".
        /// </summary>
        private bool? enableMode;
        /// <summary>
        /// 激光出光控制
        /// </summary>
        public bool? EnableMode
        {
            get
            {
                return enableMode;
            }
            set
            {
                SetProperty(ref enableMode, value);
            }
        }
        /// <summary>
        /// Null means unknown; it is taken from the second field of the RIMODE reply only.
        /// </summary>
        private bool? powerMode;
        /// <summary>
        /// 激光工作模式
        /// </summary>
        public bool? PowerMode
        {
            get
            {
                return powerMode;
            }
            set
            {
                SetProperty(ref powerMode, value);
            }
        }

        /// <summary>
        /// Raw RCPR text, kept alongside PowerProgress.
        /// </summary>
        private string setPower;
        /// <summary>
        /// 功率设置
        /// </summary>
        public string SetPower
        {
            get
            {
                return setPower;
            }
            set
            {
                SetProperty(ref setPower, value);
              
            }
        }

        private string dutyCycle = null;
        /// <summary>
        /// 脉冲占空比
        /// </summary>
        public string DutyCycle
        {
            get
            {
                return dutyCycle;
            }
            set
            {
                SetProperty(ref dutyCycle, value);
               
            }
        }

        /// <summary>
        /// Starts as "2003" until the first RCMF reply replaces it with the integer part of the
        /// device value.
        /// </summary>
        private string frequency;
        /// <summary>
        /// 脉冲频率
        /// </summary>
        public string Frequency
        {
            get
            {
                return frequency;
            }
            set
            {
                SetProperty(ref frequency, value);
              
            }
        }


        private string humidity;
        /// <summary>
        /// 湿度
        /// </summary>
        public string Humidity
        {
            get
            {
                return humidity;
            }
            set
            {
                SetProperty(ref humidity, value);
               
            }
        }
        /// <summary>
        /// Only Clear assigns this in this class.
        /// </summary>
        private string waterFlow;
        /// <summary>
        /// 激光水流量
        /// </summary>
        public string WaterFlow
        {
            get
            {
                return waterFlow;
            }
            set
            {
                SetProperty(ref waterFlow, value);
               
            }
        }

        private string ratedPower;
        /// <summary>
        /// 额定功率
        /// </summary>
        public string RatedPower
        {
            get
            {               
                return ratedPower;
            }
            // Compares the rated power text with the product number. If ProductNum "X-1500" gets
            // rated power "1500", power is shown in watts; "2000" switches to percent. productNum
            // must already be non-null, which is why RPN is sent before RRP in the initial batch.
            set
            {
                if (!productNum.Contains(value))
                {                    
                    isPowerInPercent = true;
                }
                else
                {
                    isPowerInPercent = false;
                }
                SetProperty(ref ratedPower, value);
            }
        }

        private string softVersion;
        /// <summary>
        /// 软件版本
        /// </summary>
        public string SoftVersion
        {
            get
            {
                return softVersion;
            }
            set
            {
                SetProperty(ref softVersion, value);
            }
        }
        /// <summary>
        /// Gets "(EnSE)" or "(En)" appended once in the constructor and is then copied to g_AppVer.
        /// </summary>
        private string strAPPVersion = "V2.2.2";

        /// <summary>
        /// 密码功能版本号
        /// </summary>
        public static string g_PasswordVer;
        private string passwordVersion;
        /// <summary>
        /// 密码功能版本
        /// </summary>
        public string PasswordVersion
        {
            get
            {
                return passwordVersion;
            }
            set
            {
                // Mirrored into a static field so other code can read it without this instance.
                g_PasswordVer = value;
                SetProperty(ref passwordVersion, value);
            }
        }

        private string fpgaVersion;
        /// <summary>
        /// FPGA版本
        /// </summary>
        public string FPGAVersion
        {
            get
            {
                return fpgaVersion;
            }
            set
            {
                SetProperty(ref fpgaVersion, value);
            }
        }

        /// <summary>
        /// app版本号
        /// </summary>
        public static string g_AppVer;
        public string StrAPPVersion
        {
            get
            {
                return strAPPVersion;
            }
            set
            {
                SetProperty(ref strAPPVersion, value);
            }
        }
        /// <summary>
        /// Turned on by a well-formed RHUMI reply and off when RHUMI answers "ERROR".
        /// </summary>
        private bool isHUMIVisible;
        /// <summary>
        /// 湿度可视控制
        /// </summary>
        public bool IsHUMIVisible
        {
            get
            {
                return isHUMIVisible;
            }
            set
            {
                SetProperty(ref isHUMIVisible, value);
            }
        }
        /// <summary>
        /// This and the two colour fields below are reset to white and recoloured on every RFS
        /// reply.
        /// </summary>
        private Color humiAlarmBackGround;
        /// <summary>
        /// 湿度背景色
        /// </summary>
        public Color HumiAlarmBackGround
        {
            get
            {
                return humiAlarmBackGround;
            }
            set
            {
                SetProperty(ref humiAlarmBackGround, value);
            }
        }

        private Color temAlarmBackGround;
        /// <summary>
        /// 激光器水温背景色
        /// </summary>
        public Color TemAlarmBackGround
        {
            get
            {
                return temAlarmBackGround;
            }
            set
            {
                SetProperty(ref temAlarmBackGround, value);
            }
        }
        private Color pwmAlarmBackGround;
        /// <summary>
        /// 故障背景色
        /// </summary>
        public Color PWMAlarmBackGround
        {
            get
            {
                return pwmAlarmBackGround;
            }
            set
            {
                SetProperty(ref pwmAlarmBackGround, value);
            }
        }
        /// <summary>
        /// Set from temperature slot 2 of each RT reply, or "Not connected" when RT answers "NONE".
        /// </summary>
        private string outWaterTem;
        /// <summary>
        /// 出水口温度
        /// </summary>
        public string OutWaterTem
        {
            get
            {
                return outWaterTem;
            }
            set
            {
                SetProperty(ref outWaterTem, value);
            }
        }
        /// <summary>
        /// Formatted from RATIME and handed to PasswordViewModel whenever a password page is
        /// pushed.
        /// </summary>
        public string absoluteTimeStr;
        /// <summary>
        /// Null means unknown; RFOUT "0" or "1" sets it.
        /// </summary>
        private bool? isFaultOpen;
        /// <summary>
        /// 故障开光管开关状态是否连接
        /// </summary>
        public bool? IsFaultOpen
        {
            get
            {
                return isFaultOpen;
            }
            set
            {
                SetProperty(ref isFaultOpen, value);
            }
        }

        /// <summary>
        /// Holds "0", "1" or "2" from RRV, or "No Input"; ExplainRedlightStatus turns it into a
        /// message.
        /// </summary>
        private string redlightStatus;
        /// <summary>
        /// 外部信号（红灯输入）
        /// </summary>
        public string RedlightStatus
        {
            get
            {
                return redlightStatus;
            }
            set
            {
                SetProperty(ref redlightStatus, value);
            }
        }

        private string runningWaveNo;
        /// <summary>
        /// 当前预约波形编号
        /// </summary>
        public string RunningWaveNo
        {
            get => runningWaveNo;
            set => SetProperty(ref runningWaveNo, value);
        }

        private string redlightValue;
        /// <summary>
        /// 外部信号控制算法输出
        /// </summary>
        public string RedlightValue
        {
            get
            {
                return redlightValue;
            }
            set
            {
                SetProperty(ref redlightValue, value);
            }
        }
        /// <summary>
        /// Starts from the stored preference, or App.InitialPassword when none is stored, and is
        /// updated via the "PasswordUpdate" message.
        /// </summary>
        private string savedPassword;

        public string SavedPassword
        {
            get
            {
                return savedPassword;
            }
            set
            {
                // Only a changed value is stored and written to preferences. This setter raises no
                // property change notification.
                if (value != savedPassword)
                {
                    savedPassword = value;
                    App.UserPreferences.SetString("Password", value.ToString());
                }
            }
        }

        private double fontSizeSet;
        /// <summary>
        /// 文本大小
        /// </summary>
        public double FontSizeSet { get => fontSizeSet; set => SetProperty(ref fontSizeSet, value); }
        /// <summary>
        /// This and the next three flags are bits of the RLED code.
        /// </summary>
        private bool isPower;
        /// <summary>
        /// 是否开机状态
        /// </summary>
        public bool IsPower
        {
            get
            {
                return isPower;
            }
            set
            {
                SetProperty(ref isPower, value);
            }
        }

        private bool isLightOut;
        /// <summary>
        /// 是否出光状态
        /// </summary>
        public bool IsLightOut
        {
            get
            {
                return isLightOut;
            }
            set
            {
                SetProperty(ref isLightOut, value);
            }
        }

        private bool isRedLightOut;
        /// <summary>
        /// 是否红光状态
        /// </summary>
        public bool IsRedLightOut
        {
            get
            {
                return isRedLightOut;
            }
            set
            {
                SetProperty(ref isRedLightOut, value);
            }
        }

        private bool isWarning;
        /// <summary>
        /// 是否有警告
        /// </summary>
        public bool IsWarning
        {
            get
            {
                return isWarning;
            }
            set
            {
                SetProperty(ref isWarning, value);
            }
        }
        /// <summary>
        /// Set by RLOCK replies. "FOREVER" enables it only in equipment mode; "N", "Y" and numeric
        /// replies always enable it.
        /// </summary>
        private bool isBtnEnable = false;
        public bool IsBtnEnable
        {
            get
            {
                return isBtnEnable;
            }
            set
            {
                SetProperty(ref isBtnEnable, value);
            }
        }
        /// <summary>
        /// Shown once any RLOCK reply is recognised and hidden again by Clear.
        /// </summary>
        private bool isRemainDaysVisible;
        public bool IsRemainDaysVisible
        {
            get
            {
                return isRemainDaysVisible;
            }
            set
            {
                SetProperty(ref isRemainDaysVisible, value);
            }
        }
        /// <summary>
        /// Controls the RKEY line. It is hidden for "N" while the main line is hidden, and shown
        /// for numeric day counts.
        /// </summary>
        private bool isSubRemainDaysVisible;
        public bool IsSubRemainDaysVisible
        {
            get
            {
                return isSubRemainDaysVisible;
            }
            set
            {
                SetProperty(ref isSubRemainDaysVisible, value);
            }
        }

        private string remainTimeStr;
        /// <summary>
        /// 解锁密码剩余天数
        /// </summary>
        public static string g_RemainDays;
        public string RemainTimeStr
        {
            get
            {
                return remainTimeStr;
            }
            set
            {
                // Mirrored into the static g_RemainDays for code that does not hold this instance.
                g_RemainDays = value;
                SetProperty(ref remainTimeStr, value);
            }
        }
        /// <summary>
        /// The first number of an RLOCK or RKEY reply, or a bracketed marker. RKEY replies
        /// overwrite what RLOCK stored. It is passed to PasswordViewModel.
        /// </summary>
        public string remainDays;

        /// <summary>
        /// True after a numeric RLOCK reply and false after a three-field RKEY reply, so the last
        /// of the two to arrive wins.
        /// </summary>
        public bool isMainSecret;

        private string subRemainTimeStr;
        public string SubRemainTimeStr
        {
            get
            {
                return subRemainTimeStr;
            }
            set
            {
                SetProperty(ref subRemainTimeStr, value);
            }
        }
        /// <summary>
        /// When fewer than one day remains on the main key, it alternates between red and
        /// transparent on each RLOCK reply, so the text blinks at the poll rate.
        /// </summary>
        private Color passwordTextColor;
        public Color PasswordTextColor
        {
            get
            {
                return passwordTextColor;
            }
            set
            {
                SetProperty(ref passwordTextColor, value);
            }
        }
        /// <summary>
        /// This flag, IsPWM and ADValue are filled together from the three fields of an REXSIG
        /// reply.
        /// </summary>
        private bool isEn;
        /// <summary>
        /// 外部信号是否接收
        /// </summary>
        public bool IsEn
        {
            get
            {
                return isEn;
            }
            set
            {
                SetProperty(ref isEn, value);
            }
        }

        private bool isPWM;
        /// <summary>
        /// 外部信号控制是否PWM
        /// </summary>
        public bool IsPWM
        {
            get
            {
                return isPWM;
            }
            set
            {
                SetProperty(ref isPWM, value);
            }
        }

        private string adValue;
        /// <summary>
        /// Ad采集值
        /// </summary>
        public string ADValue
        {
            get
            {
                return adValue;
            }
            set
            {
                SetProperty(ref adValue, value);
            }
        }
        /// <summary>
        /// Reset to "" on every RFS reply and not set to anything else in this class.
        /// </summary>
        private string extraSignalFault;
        /// <summary>
        /// 外加信号故障
        /// </summary>
        public string ExtraSignalFault
        {
            get
            {
                return extraSignalFault;
            }
            set
            {
                SetProperty(ref extraSignalFault, value);
            }
        }
        /// <summary>
        /// 设置页面
        /// </summary>
        public SettingsViewModel SettingsVM { get; set; }

        /// <summary>
        /// 激光重启时间戳
        /// </summary>
        public static string g_StrUONT;
        private string strUONT;
        /// <summary>
        /// Each of the four timestamp properties here copies its value into the matching static
        /// field before raising its change notification.
        /// </summary>
        public string StrUONT
        {
            get { return strUONT; }
            set
            {
                g_StrUONT = value;
                SetProperty(ref strUONT, value);
            }
        }

        /// <summary>
        /// Static copy of StrULONT, written by its setter.
        /// </summary>
        public static string g_StrULONT;
        private string strULONT;
        public string StrULONT
        {
            get { return strULONT; }
            set
            {
                g_StrULONT = value;
                SetProperty(ref strULONT, value);
            }
        }

        /// <summary>
        /// Static copy of StrONT, written by its setter.
        /// </summary>
        public static string g_StrONT;
        private string strONT;
        public string StrONT
        {
            get { return strONT; }
            set
            {
                g_StrONT = value;
                SetProperty(ref strONT, value);
            }
        }

        /// <summary>
        /// Static copy of StrLONT, written by its setter.
        /// </summary>
        public static string g_StrLONT;
        private string strLONT;
        public string StrLONT
        {
            get { return strLONT; }
            set
            {
                g_StrLONT = value;
                SetProperty(ref strLONT, value);
            }
        }

        /// <summary>
        /// 各温度测点的温度值
        /// </summary>
        public Services.AsyncObservableCollection<string> TemValues { get; set; }

        /// <summary>
        /// 各温度测点是否存在
        /// </summary>
        public Services.AsyncObservableCollection<bool> bTemPos { get; set; }
        #endregion

        /// <summary>
        /// Fires every 2000 ms on a thread-pool thread. It is started only after the initial read
        /// batch, and stopped on laser disconnect or when Bluetooth turns off.
        /// </summary>
        public System.Timers.Timer mPollTimer = null;
      
        /// <summary>
        /// Built by InitalPollList just before the timer is first started, so ticks always find a
        /// list.
        /// </summary>
        private List<string> mPollCommandList = null;
        /// <summary>
        /// Stops a new timer tick from starting a second pass while one is still sending.
        /// </summary>
        private bool isCommandEnd = true;
        /// <summary>
        /// Becomes true on the identification reply; the poll loop sends nothing until then.
        /// </summary>
        private bool isCommandSend = false;

        /// <summary>
        /// Static latch: once set, RFS codes push no further PasswordPage. Only this class sets it
        /// to true.
        /// </summary>
        public static bool isSecretShow = false;

        private readonly IBluetoothLE _bluetoothLe;
        /// <summary>
        /// Sets display defaults and eight temperature slots. It then hooks Bluetooth state
        /// changes, creates the BLE manager and the poll timer, and subscribes to the messages that
        /// drive all later updates.
        /// </summary>
        public DeviceInfoViewModel()
        {            
            isFirstOpen = true;
            // Placeholders shown until the first matching replies arrive.
            redlightStatus = "No Input";
            runningWaveNo = "No Input";
            redlightValue = "No Input";
            isPowerInPercent = false;
            Title = "Device status";
            frequency = "2003";
            passwordTextColor = Color.White;
            // The suffix depends on whether the initial password contains a fixed marker and
            // whether the version already contains "SE".
            if(!App.InitialPassword.Contains("solderio") && !this.strAPPVersion.Contains("SE"))
            {
                this.strAPPVersion += "(EnSE)";
            }
            else
            {
                this.strAPPVersion += "(En)";
            }            
            g_AppVer = this.strAPPVersion;
            // One chained assignment starts all three alarm backgrounds white.
            this.pwmAlarmBackGround = this.temAlarmBackGround = this.humiAlarmBackGround = Color.White;
            this.SettingsVM = new SettingsViewModel();
            savedPassword = String.IsNullOrEmpty(App.UserPreferences.GetString("Password")) ? App.InitialPassword : App.UserPreferences.GetString("Password");
            // Eight slots, one per temperature point. RTPOS fills the presence flags and RT fills
            // the values in matching index order.
            bTemPos = new Services.AsyncObservableCollection<bool>(false);
            TemValues = new Services.AsyncObservableCollection<string>(false);
            for (int i = 0; i < 8; i++)
            {
                bTemPos.Add(false);
                TemValues.Add("");
            }
            _bluetoothLe = Plugin.BLE.CrossBluetoothLE.Current;
            _bluetoothLe.StateChanged += OnStateChanged;
            // The manager wraps the BLE adapter; its IsStateOn is kept in step by OnStateChanged.
            this.DvM = new BleComManager(_bluetoothLe.Adapter);
            this.DvM.IsStateOn = _bluetoothLe.IsOn;
            Xamarin.Forms.MessagingCenter.Send(this, "bleManager", this.DvM); // 将蓝牙管理器注入到ex_parameter命令
            // Created but not started; the identification branch starts it.
            this.mPollTimer = new System.Timers.Timer();
            this.mPollTimer.Interval = 2000;
            this.mPollTimer.Elapsed += MPollTimer_ElapsedAsync;
            // Each reply carries the command (para) and its answer (value). A first if-chain
            // handles forwarded, write, error and most read replies. A second, independent chain
            // starting at RATIME handles the rest. Any parse or conversion exception is caught and
            // traced with the command name.
            MessagingCenter.Subscribe<BleComManager, ProtocolItem>(
            this, "UsefulInfo", (obj, item) =>
             {                 
                 try
                 {
                     string strCommand = item.para;
                     // Commands relayed from the TCP client are tagged "Free". Their non-empty
                     // answer is stored for Comm_DataReceived to send back.
                     if(strCommand.Contains("Free"))
                     {
                         if(!string.IsNullOrEmpty(item.value))
                         {
                             this.FreeRespond = item.value;
                         }                         
                     }
                     // Write commands other than password and key writes have their answer
                     // toasted, unless they were relayed from the network.
                     if (strCommand.StartsWith("W") && !strCommand.Contains("WPWD ") && !strCommand.Contains("WKEY"))
                     {
                         if(!strCommand.Contains("Free"))
                         {
                             this.FreeRespond = item.value;
                             App.gUserDialogs.Toast(item.value, TimeSpan.FromSeconds(1));                            
                         }
                         
                     }
                     else if (item.value.Equals("ERROR") && !strCommand.Contains("WPWD ") && !strCommand.Contains("WKEY"))
                     {
                         // An "ERROR" answer to RHUMI hides the humidity field, and to RPWDV it
                         // makes the version show as "(V4)". Any other error is toasted.
                         if (strCommand.Contains("RHUMI"))
                         {
                             this.IsHUMIVisible = false;
                         }
                         else if (strCommand.Contains("RPWDV"))
                         {
                             PasswordVersion = "(V4)";                         
                         }
                         else
                         {
                             App.gUserDialogs.Toast(item.value, TimeSpan.FromSeconds(1));
                         }
                     }
                     else if(item.value.Equals("E1"))
                     {
                         App.gUserDialogs.Toast(item.value, TimeSpan.FromSeconds(1));
                     }
                     else if (strCommand.Equals("RBWT"))
                     {
                         // Only the expected identification value counts as connected. It enables
                         // sending and starts the initial read batch on a background task so this
                         // handler returns at once.
                         if (item.value.Equals("BWTLASER"))
                         {
                             IsLaserConnected = true;
                             isCommandSend = true;
                             // Each read is guarded by the connection flag, so a disconnect
                             // mid-batch stops later sends. RPN is sent before RRP, and RPCB and
                             // RTPOS are sent before the poll list is built and polling begins.
                             Task.Run(() =>
                             {
                                 if (isLaserConnected)
                                     DvM.SendMessage("OLOGIN");                                 
                                 if (isLaserConnected)
                                     DvM.SendMessage("RPN");                                
                                 if (isLaserConnected)
                                     DvM.SendMessage("RPCB");                                
                                 if (isLaserConnected)
                                     DvM.SendMessage("RSN");                               
                                 if (isLaserConnected)
                                     DvM.SendMessage("RRP");                             
                                 if (isLaserConnected)
                                     DvM.SendMessage("RSWV");                               
                                 if (isLaserConnected)
                                     DvM.SendMessage("RFPGA");                                  
                                 if (isLaserConnected)
                                     DvM.SendMessage("RCMFH");                              
                                 if (isLaserConnected)
                                     DvM.SendMessage("RCDCL");                              
                                 if (isLaserConnected)
                                     DvM.SendMessage("RTHUNLCKCNT");                              
                                 if (isLaserConnected)
                                     DvM.SendMessage("RUONT");                               
                                 if (isLaserConnected)
                                     DvM.SendMessage("RULONT");                              
                                 if (isLaserConnected)
                                     DvM.SendMessage("RONT");                              
                                 if (isLaserConnected)
                                     DvM.SendMessage("RLONT");                               
                                 if (isLaserConnected)
                                     DvM.SendMessage("RPWDV");                              
                                 if (isLaserConnected)
                                     DvM.SendMessage("RTPOS");                              
                                
                                 // The PCB reply selects the poll list, and the stop flag is
                                 // cleared so the first tick can send.
                                 this.InitalPollList();
                                 IsStopImmediately = false;
                                 isCommandEnd = true;
                                 this.mPollTimer.Start(); // 开始轮询
                             });                             
                         }
                     }
                     else if (item.para.Equals("RSN"))
                     {
                         // Only 9 to 12 character serials are accepted. An 8-character value
                         // leaves SNNum, and the heartbeat, unchanged.
                         if (item.value.Count() >= 9 && item.value.Count() <= 12)
                         {
                             SNNum = item.value;
                         }
                     }
                     else if (item.para.Equals("RPN"))
                     {
                         ProductNum = item.value.Trim();
                     }
                     else if (item.para.Equals("RPCB"))
                     {
                         StrPCB = item.value.Trim();
                     }
                     else if (item.para.Equals("RTHUNLCKCNT"))
                     {
                         StrTLCKCNT = item.value.Trim();
                     }
                     else if (item.para.Equals("RSWV"))
                     {
                         // Accepts forms like "V1.2.3"; "V1.2" or "1.2.3" are ignored.
                         if (Regex.IsMatch(item.value, @"^V\d+[.]\d+[.]\d+$"))
                         {
                             SoftVersion = item.value;
                         }
                     }
                     else if (item.para.Equals("RPWDV"))
                     {
                         // "V5" is shown as "(V5)".
                         if (Regex.IsMatch(item.value, @"^V\d+$"))
                         {
                             PasswordVersion = string.Format("({0})", item.value.Trim());
                         }
                     }
                     else if (item.para.Equals("RFPGA"))
                     {
                         if (Regex.IsMatch(item.value, @"^V\d+[.]\d+[.]\d+$"))
                         {
                             FPGAVersion = item.value;
                         }
                     }
                     else if (item.para.Equals("RUONT"))
                     {
                         StrUONT = item.value.Trim();
                     }
                     else if (item.para.Equals("RULONT"))
                     {
                         StrULONT = item.value.Trim();
                     }
                     else if (item.para.Equals("RONT"))
                     {
                         StrONT = item.value.Trim();
                     }
                     else if (item.para.Equals("RLONT"))
                     {
                         StrLONT = item.value.Trim();
                     }
                     else if (item.para.Equals("RLOCK"))
                     {
                         this.rlockRespond = item.value;
                         // "FOREVER", "N" and "Y" each set a bracketed marker in remainDays and
                         // white text.
                         if (item.value.Equals("FOREVER"))
                         {
                             RemainTimeStr = "FOREVER";
                             remainDays = "(FOREVER)";
                             PasswordTextColor = Color.White;
                             IsRemainDaysVisible = true;
                             if (IsEquipmentMode)
                                 IsBtnEnable = true;
                             else
                                 IsBtnEnable = false;
                         }
                         else if (item.value.Equals("N"))
                         {
                             remainDays = "(N)";
                             RemainTimeStr = item.value;
                             PasswordTextColor = Color.White;
                             IsRemainDaysVisible = true;
                             IsBtnEnable = true;
                         }
                         else if (item.value.Equals("Y"))
                         {
                             remainDays = "(Y)";
                             RemainTimeStr = item.value;
                             PasswordTextColor = Color.White;
                             IsRemainDaysVisible = true;
                             IsBtnEnable = true;
                         }
                         else if (Regex.IsMatch(item.value, @"^([0-9]+( ?))+$"))
                         {
                             // A numeric reply is one or three space-separated numbers. "12" shows
                             // "12Days". "3 5 7" also shows "3Days", while "0 5 7" shows hours and
                             // minutes in blinking red.
                             IsBtnEnable = true;
                             isMainSecret = true;
                             string[] values = item.value.Split(' ');
                             remainDays = values[0];
                             // A reply with two fields updates remainDays only and leaves the text
                             // unchanged.
                             if (values.Length == 1)
                             {
                                 RemainTimeStr = values[0] + "Days";
                                 PasswordTextColor = Color.White;
                                 IsRemainDaysVisible = true;
                             }
                             else if (values.Length == 3)
                             {
                                 // Int32.Parse throws on values beyond int range; the outer catch
                                 // absorbs it.
                                 if (Int32.Parse(values[0]) > 0)
                                 {
                                     System.Diagnostics.Trace.WriteLine("Yes Rlock is " + values[0]);
                                     RemainTimeStr = values[0] + "Days";
                                     PasswordTextColor = Color.White;
                                     IsRemainDaysVisible = true;
                                 }
                                 else
                                 {
                                     // Toggling on each reply makes the text blink between red and
                                     // transparent.
                                     if (PasswordTextColor == Color.Red)
                                     {
                                         PasswordTextColor = Color.Transparent;
                                     }
                                     else
                                     {
                                         PasswordTextColor = Color.Red;
                                     }
                                     // D2 pads to two digits, so "0 5 7" becomes "05Hours" and
                                     // "07Minutes" on two lines.
                                     RemainTimeStr = string.Format("{0:D2}Hours\r\n{1:D2}Minutes", Int32.Parse(values[1]), Int32.Parse(values[2]));
                                     IsRemainDaysVisible = true;
                                 }
                             }

                         }
                     }
                     else if (item.para.Equals("RKEY"))
                     {
                         // The secondary key reply uses the same shapes as RLOCK but writes the
                         // Sub properties. Its zero-day branch sets the text and colour without
                         // changing IsSubRemainDaysVisible.
                         this.rkeyRespond =item.value;
                         // "N" hides the secondary line only while the main remaining-days line is
                         // hidden.
                         if (item.value.Equals("N") && !IsRemainDaysVisible)
                         {
                             PasswordTextColor = Color.White;
                             IsSubRemainDaysVisible = false;
                         }
                         else if (Regex.IsMatch(item.value, @"^([0-9]+( ?))+$"))
                         {
                             string[] values = item.value.Split(' ');
                             remainDays = values[0];
                             if (values.Length == 1)
                             {
                                 PasswordTextColor = Color.White;
                                 SubRemainTimeStr = values[0] + "Days";
                                 IsSubRemainDaysVisible = true;
                             }
                             else if (values.Length == 3)
                             {
                                 isMainSecret = false;
                                 if (Int32.Parse(values[0]) > 0)
                                 {
                                     PasswordTextColor = Color.White;
                                     SubRemainTimeStr = values[0] + "Days";
                                     IsSubRemainDaysVisible = true;
                                 }
                                 else
                                 {
                                     PasswordTextColor = Color.Red;
                                     SubRemainTimeStr = string.Format("{0:D2}Hours\r\n{1:D2}Minutes", Int32.Parse(values[1]), Int32.Parse(values[2]));
                                 }
                             }

                         }
                     }
                     else if (item.para.Equals("RMMODE"))
                     {
                         if (Regex.IsMatch(item.value, @"^(0|1)$"))
                         {
                             ModuleMode = item.value == "0" ? false : true;
                         }
                     }
                     else if (item.para.Equals("RENMODE"))
                     {
                         if (Regex.IsMatch(item.value, @"^(0|1)$"))
                         {
                             EnableMode = item.value == "0" ? false : true;
                         }
                     }
                     else if (item.para.Equals("RIMODE"))
                     {
                         // The first field is checked by the pattern but not used; "1 0" sets
                         // PowerMode to false.
                         this.rimodeRespond = item.value;
                         if (Regex.IsMatch(item.value, @"^(0|1) (0|1)$"))
                         {
                             string[] values = item.value.Split(' ');
                             if (values.Length == 2)
                             {
                                 PowerMode = values[1] == "0" ? false : true;
                             }
                         }
                     }
                     else if (item.para.Equals("RHUMI"))
                     {
                         // The second of two numbers is the humidity, so "3 45" shows "45".
                         this.rhumiRespond =item.value;
                         if (Regex.IsMatch(item.value, @"^[0-9]+ [0-9]+$"))
                         {
                             this.IsHUMIVisible = true;
                             string[] values = item.value.Split(' ');
                             if (values.Length == 2)
                             {
                                 Humidity = values[1];
                             }
                         }
                     }
                     else if (item.para.Equals("RP"))
                     {
                         // With RP "750" and rated power "1500" in percent mode, 750 / 1500 * 100
                         // gives "50.00%". A non-numeric rated power throws, and the catch absorbs
                         // it.
                         rpRespond = item.value;
                         if (Regex.IsMatch(item.value, @"^[0-9]+$"))
                         {
                             if (isPowerInPercent)
                             {
                                 double p = double.Parse(item.value) / int.Parse(ratedPower) * 100;
                                Power = p.ToString("F2") + "%";
                             }
                             else
                             {
                                 Power = item.value + "W";
                             }                             
                         }
                     }
                     else if (item.para.Equals("RCPR"))
                     {
                         // Allows at most one decimal digit, so "55.5" is accepted and "55.55" is
                         // ignored.
                         if (Regex.IsMatch(item.value, @"^(\d+[.]?\d?)$"))
                         {
                             SetPower = item.value;
                             PowerProgress = double.Parse(item.value) / 100;
                         }
                     }
                     else if (item.para.Equals("RCMF"))
                     {
                         // Keeps only the integer part, so "2000.50" becomes "2000".
                         if (Regex.IsMatch(item.value, @"^\d+(\.\d{1,2})?$"))
                         {
                             Frequency = item.value.Split('.')[0];
                         }
                     }
                     else if (item.para.Equals("RCDC"))
                     {
                         if (Regex.IsMatch(item.value, @"^[0-9]+$"))
                         {
                             DutyCycle = item.value;
                         }
                     }
                     else if (item.para.Equals("REXSIG"))
                     {
                         // "1 0 512" sets IsEn true, IsPWM false and ADValue "512".
                         if (Regex.IsMatch(item.value, @"^(0|1) (0|1) [0-9]+$"))
                         {
                             string[] values = item.value.Split(' ');
                             if (values.Length == 3)
                             {
                                 IsEn = values[0] == "1" ? true : false;
                                 IsPWM = values[1] == "1" ? true : false;
                                 ADValue = values[2];
                             }
                         }
                     }
                     else if (item.para.Equals("RT"))//RT=(TH TCB TF TU TCU TCY1 TCY2 TCY3)
                     {
                         // Values fill only the slots flagged present by RTPOS, in order; absent
                         // slots get "null". With flags 1,0,1 and reply "20.1 30.2", slot 0 gets
                         // "20.1", slot 1 "null" and slot 2 "30.2". Too few values throws
                         // part-way, leaving earlier slots updated.
                         this.rtRespond =item.value;
                         if (Regex.IsMatch(item.value, @"^(\d+(\.\d+)?)( \d+(\.\d+)?)*$"))// "12.5 13.9 12.8 13.1" 这样的形式
                         {
                             string[] values = item.value.Trim().Split(' ');
                             int m = 0;
                             int n = 0;
                             for (m = 0; m < bTemPos.Count; m++)
                             {
                                 if (bTemPos[m])
                                 {
                                     TemValues[m] = values[n++];
                                 }
                                 else
                                 {
                                     TemValues[m] = "null";                                      
                                 }
                             }
                             OutWaterTem = TemValues[2];
                         }
                         else if (item.value.Equals("NONE"))
                         {
                             OutWaterTem = "Not connected";
                         }
                     }
                     // Starts a separate if-chain, so these commands are tested even after the
                     // chain above has run; their names do not match any branch there.
                     if (item.para.Equals("RATIME"))
                     {
                         ratimeRespond =item.value;
                         // Six numbers are formatted in order. Seven skip the fourth field. "24 3
                         // 9 8 5 7" becomes "24/3/9 08:05:07". Each field must fit in a byte (0 to
                         // 255), or Convert.ToByte throws into the catch.
                         if (Regex.IsMatch(item.value, @"^([0-9]+ ){5}[0-9]+$") || Regex.IsMatch(item.value, @"^([0-9]+ ){6}[0-9]+$"))
                         {
                             string[] values = item.value.Split(' ');
                             if (values.Length == 6)
                             {
                                 this.absoluteTimeStr = string.Format("{0:D2}/{1:D}/{2:D} {3:D2}:{4:D2}:{5:D2}",
                                                                         Convert.ToByte(values[0]),
                                                                         Convert.ToByte(values[1]),
                                                                         Convert.ToByte(values[2]),
                                                                         Convert.ToByte(values[3]),
                                                                         Convert.ToByte(values[4]),
                                                                         Convert.ToByte(values[5]));
                             }
                             else if (values.Length == 7)
                             {
                                 this.absoluteTimeStr = string.Format("{0:D2}/{1:D}/{2:D} {3:D2}:{4:D2}:{5:D2}",
                                                                     Convert.ToByte(values[0]),
                                                                     Convert.ToByte(values[1]),
                                                                     Convert.ToByte(values[2]),
                                                                     Convert.ToByte(values[4]),
                                                                     Convert.ToByte(values[5]),
                                                                     Convert.ToByte(values[6]));
                             }
                         }
                     }
                     else if (item.para.Equals("RTPOS"))
                     {
                         // All flags are cleared first, so a shorter reply leaves later slots
                         // absent. "1 1 0 1" marks slots 0, 1 and 3. More than eight fields throws
                         // after the first eight are set.
                         for (int m = 0; m < bTemPos.Count; m++)
                         {
                             bTemPos[m] = false;
                         }
                         rtposRespond =item.value.Trim();
                         if (Regex.IsMatch(item.value.Trim(), @"^((1|0)( ?))+$"))
                         {
                             string[] values = item.value.Trim().Split(' ');
                             for (int n = 0; n < values.Length; n++)
                             {
                                 this.bTemPos[n] = values[n] == "1" ? true : false;
                             }
                         }
                     }
                     else if (item.para.Equals("RLED"))
                     {
                         // 指示灯状态
                         if (Regex.IsMatch(item.value, @"^[0-9]{1,2}$"))
                         {
                             // Bits 1, 2, 4 and 8 drive the four status flags. "13" (binary 1101)
                             // sets power, warning and red light, and clears light out.
                             uint code = Convert.ToUInt32(item.value);
                             IsPower = (code & 0x1) == 1;
                             IsLightOut = (code & 0x2) == 0x2;
                             IsWarning = (code & 0x4) == 0x4;
                             IsRedLightOut = (code & 0x8) == 0x8;
                         }

                     }
                     else if (item.para.Equals("RWAVE"))
                     {
                         if (Regex.IsMatch(item.value, @"^[0-9]+$"))
                         {
                             RunningWaveNo = item.value;
                         }
                     }
                     else if (item.para.Equals("RFS"))
                     {
                         // The reply is a space-separated list of codes. Backgrounds reset to
                         // white and are recoloured per code, so a later code overrides an earlier
                         // one: "31 35" ends red. A non-integer token throws, and the catch then
                         // skips the notifications below.
                         this.rfsRespond = item.value;
                         rfsValue = item.value;
                         ExtraSignalFault = "";
                         string[] results = item.value.Split(' ');
                         humiAlarmBackGround = Color.White;
                         pwmAlarmBackGround = Color.White;
                         temAlarmBackGround = Color.White;
                         foreach (var result in results)
                         {
                             // Codes 14, 25 and 140 to 147 open the password page with the
                             // argument 14, 1 and 2 to 9 respectively. The 140 to 147 cases also
                             // pass StrTLCKCNT; the others pass "".
                             switch (Convert.ToInt32(result))
                             {
                                 case 8:
                                     humiAlarmBackGround = Color.Moccasin;
                                     break;
                                 case 14:
                                     // The static latch lets only the first such code push a page.
                                     if(!isSecretShow)
                                     {
                                         isSecretShow = true;
                                         Device.BeginInvokeOnMainThread(() =>
                                         {
                                             // The push runs on the UI thread, and the lambda
                                             // reads the fields when it runs, not when the reply
                                             // arrived. PushAsync is not awaited.
                                             GlobalNavigation.PushAsync(new PasswordPage(new PasswordViewModel(DvM, sNNum, productNum, strPCB, fpgaVersion, absoluteTimeStr, remainDays, softVersion, rfsValue,strAPPVersion,isMainSecret,14, ""),false));
                                         });
                                     }
                                    
                                     break;
                                 case 25:
                                     if(!isSecretShow)
                                     {
                                         isSecretShow = true;
                                         Device.BeginInvokeOnMainThread(() =>
                                         {
                                             GlobalNavigation.PushAsync(new PasswordPage(new PasswordViewModel(DvM, sNNum, productNum,strPCB, fpgaVersion, absoluteTimeStr, remainDays, softVersion, rfsValue,strAPPVersion,isMainSecret,1, ""), false));
                                         });
                                     }
                                     
                                     break;
                                 case 140:
                                     if (!isSecretShow)
                                     {
                                         isSecretShow = true;
                                         Device.BeginInvokeOnMainThread(() =>
                                         {
                                             GlobalNavigation.PushAsync(new PasswordPage(new PasswordViewModel(DvM, sNNum, productNum, strPCB, fpgaVersion, absoluteTimeStr, remainDays, softVersion, rfsValue,strAPPVersion,isMainSecret,2, StrTLCKCNT), false));
                                         });
                                     }
                                     break;
                                 case 141:
                                     if (!isSecretShow)
                                     {
                                         isSecretShow = true;
                                         Device.BeginInvokeOnMainThread(() =>
                                         {
                                             GlobalNavigation.PushAsync(new PasswordPage(new PasswordViewModel(DvM, sNNum, productNum, strPCB, fpgaVersion, absoluteTimeStr, remainDays, softVersion, rfsValue,strAPPVersion,isMainSecret,3, StrTLCKCNT), false));
                                         });
                                     }
                                     break;
                                 case 142:
                                     if (!isSecretShow)
                                     {
                                         isSecretShow = true;
                                         Device.BeginInvokeOnMainThread(() =>
                                         {
                                             GlobalNavigation.PushAsync(new PasswordPage(new PasswordViewModel(DvM, sNNum, productNum, strPCB, fpgaVersion, absoluteTimeStr, remainDays, softVersion, rfsValue,strAPPVersion,isMainSecret,4, StrTLCKCNT), false));
                                         });
                                     }
                                     break;
                                 case 143:
                                     if (!isSecretShow)
                                     {
                                         isSecretShow = true;
                                         Device.BeginInvokeOnMainThread(() =>
                                         {
                                             GlobalNavigation.PushAsync(new PasswordPage(new PasswordViewModel(DvM, sNNum, productNum, strPCB, fpgaVersion, absoluteTimeStr, remainDays, softVersion, rfsValue,strAPPVersion,isMainSecret,5, StrTLCKCNT), false));
                                         });
                                     }
                                     break;
                                 case 144:
                                     if (!isSecretShow)
                                     {
                                         isSecretShow = true;
                                         Device.BeginInvokeOnMainThread(() =>
                                         {
                                             GlobalNavigation.PushAsync(new PasswordPage(new PasswordViewModel(DvM, sNNum, productNum, strPCB, fpgaVersion, absoluteTimeStr, remainDays, softVersion, rfsValue,strAPPVersion,isMainSecret,6, StrTLCKCNT), false));
                                         });
                                     }
                                     break;
                                 case 145:
                                     if (!isSecretShow)
                                     {
                                         isSecretShow = true;
                                         Device.BeginInvokeOnMainThread(() =>
                                         {
                                             GlobalNavigation.PushAsync(new PasswordPage(new PasswordViewModel(DvM, sNNum, productNum, strPCB, fpgaVersion, absoluteTimeStr, remainDays, softVersion, rfsValue,strAPPVersion,isMainSecret,7, StrTLCKCNT), false));
                                         });
                                     }
                                     break;
                                 case 146:
                                     if (!isSecretShow)
                                     {
                                         isSecretShow = true;
                                         Device.BeginInvokeOnMainThread(() =>
                                         {
                                             GlobalNavigation.PushAsync(new PasswordPage(new PasswordViewModel(DvM, sNNum, productNum, strPCB, fpgaVersion, absoluteTimeStr, remainDays, softVersion, rfsValue,strAPPVersion,isMainSecret,8, StrTLCKCNT), false));
                                         });
                                     }
                                     break;
                                 case 147:
                                     if (!isSecretShow)
                                     {
                                         isSecretShow = true;
                                         Device.BeginInvokeOnMainThread(() =>
                                         {
                                             GlobalNavigation.PushAsync(new PasswordPage(new PasswordViewModel(DvM, sNNum, productNum, strPCB, fpgaVersion, absoluteTimeStr, remainDays, softVersion, rfsValue,strAPPVersion,isMainSecret,9, StrTLCKCNT), false));
                                         });
                                     }
                                     break;
                                 case 18:
                                     pwmAlarmBackGround = Color.Red;
                                     break;
                                 case 31:
                                     temAlarmBackGround = Color.Yellow;
                                     break;
                                 case 35:
                                     temAlarmBackGround = Color.Red;
                                     break;
                             }
                         }
                         // The colours were written to fields directly, so change notifications
                         // are raised here once, after all codes are applied.
                         OnPropertyChanged("HumiAlarmBackGround");
                         OnPropertyChanged("PWMAlarmBackGround");
                         OnPropertyChanged("TemAlarmBackGround");
                     }
                     else if (item.para.Equals("RRP"))
                     {
                         // Goes through the setter so the percent-or-watts choice is recomputed.
                         RatedPower = item.value;
                     }
                     else if (item.para.Equals("RFOUT"))
                     {
                         if (Regex.IsMatch(item.value, @"^(0|1)$"))
                         {
                             IsFaultOpen = item.value == "0" ? false : true;
                         }
                     }
                     else if (item.para.Equals("RRV"))
                     {
                         // Only 0, 1 and 2 are accepted, which are the values
                         // ExplainRedlightStatus can explain.
                         if (Regex.IsMatch(item.value, @"^(0|1|2)$"))
                         {
                             RedlightStatus = item.value;
                         }
                     }
                     else if (item.para.Equals("RRALR"))
                     {
                         // A numeric value is shown with "%" appended.
                         if (Regex.IsMatch(item.value, @"^[0-9]+$"))
                         {
                             RedlightValue = item.value + "%";
                         }
                     }
                 }
                 catch (Exception ex)
                 {
                     // Any failure in the handler is traced, and the reply's remaining updates are
                     // skipped.
                     System.Diagnostics.Trace.WriteLine(item.para + ":" + ex.Message);
                 }
             });
            // A false status stops polling at once, before the pause. The 1-second Thread.Sleep
            // blocks the thread that sent the message, then the connection property runs its
            // teardown or reconnect logic.
            Xamarin.Forms.MessagingCenter.Subscribe<BleComManager, bool>(this, "LaserStatus", (obj, item) =>
            {
                if(item == false)
                {
                    IsStopImmediately = true;
                    mPollTimer.Stop();
                }
                Thread.Sleep(1000);
                this.IsLaserConnected = item;
            });
            // Passwords changed on the settings page are persisted through SavedPassword.
            MessagingCenter.Subscribe<SettingsViewModel, string>(this, "PasswordUpdate", (obj, item) =>
            {
                SavedPassword = item;
            });
        }
        /// <summary>
        /// 清除数据
        /// </summary>
        public void Clear()
        {
            // Resets the displayed values to placeholders, empties or nulls. Values not assigned
            // here, such as StrPCB, FPGAVersion, RatedPower and the temperature slots, keep their
            // last contents.
            RedlightStatus = "No Input";
            RunningWaveNo = "No Input";
            OutWaterTem = "No Input";
            RedlightValue = "No Input";
            ADValue = "No Input";
            IsFaultOpen = null;
            // An empty serial does not trigger HeartBeatBegin.
            SNNum = "";
            ProductNum = "";
            SoftVersion = "";
            PasswordVersion = "";
            StrUONT = "";
            StrULONT = "";
            StrONT = "";
            StrLONT = "";
            Power = "";
            SetPower = null;
            DutyCycle = null;
            Frequency = null;
            Humidity = null;
            WaterFlow = "";
            IsRemainDaysVisible = false;
            IsSubRemainDaysVisible = false;
            IsPower = false;
            IsLightOut = false;
            IsRedLightOut = false;
            IsWarning = false;
            ModuleMode = null;
            EnableMode = null;
            PowerMode = null;
        }

        private void InitalPollList()
        {
            // Rebuilt on every identification so a different PCB gets its own list; list order is
            // the send order on each tick.
            this.mPollCommandList = new List<string>();
            // Calling Equals on the literal keeps a null StrPCB from throwing. PCB "165" polls a
            // shorter list without RHUMI, RATIME, RLOCK, RFOUT or RRALR.
            if ("165".Equals(this.StrPCB))
            {
                mPollCommandList.Add("RMMODE");
                mPollCommandList.Add("RIMODE");
                mPollCommandList.Add("RP");
                mPollCommandList.Add("RCPR");
                mPollCommandList.Add("RCMF");
                mPollCommandList.Add("RCDC");
                mPollCommandList.Add("RENMODE");
                mPollCommandList.Add("RLED");
                mPollCommandList.Add("REN");
                mPollCommandList.Add("RT");
                mPollCommandList.Add("REXSIG");
                mPollCommandList.Add("RWAVE");
                mPollCommandList.Add("RRV");
                mPollCommandList.Add("RFS");
                return;
            }
            this.mPollCommandList.Add("RMMODE");
            this.mPollCommandList.Add("RIMODE");
            this.mPollCommandList.Add("RP");
            this.mPollCommandList.Add("RCPR");
            this.mPollCommandList.Add("RHUMI");
            this.mPollCommandList.Add("RCMF");
            this.mPollCommandList.Add("RCDC");
            this.mPollCommandList.Add("RENMODE");
            this.mPollCommandList.Add("RLED");
            this.mPollCommandList.Add("RATIME");
            this.mPollCommandList.Add("REN");
            this.mPollCommandList.Add("RLOCK");
            this.mPollCommandList.Add("RT");
            this.mPollCommandList.Add("REXSIG");
            this.mPollCommandList.Add("RWAVE");
            this.mPollCommandList.Add("RFOUT");
            this.mPollCommandList.Add("RRV");
            this.mPollCommandList.Add("RRALR");
            this.mPollCommandList.Add("RFS");
        }

        /// <summary>
        /// 进入轮询
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void MPollTimer_ElapsedAsync(object sender, ElapsedEventArgs e)
        {
            // Each tick sends the whole poll list once, unless the previous pass is still running.
            if (this.isCommandEnd)
            {
                this.isCommandEnd = false;
                foreach (string cmd in mPollCommandList)
                {
                    // Checked before every command, so the stop flag takes effect mid-pass.
                    if(this.isCommandSend && !IsStopImmediately)
                    {
                        // Cleared around each send and restored afterwards, so the next command
                        // waits on the same check.
                        this.isCommandSend = false;
                        DvM.SendMessage(cmd);
                        this.isCommandSend = true;
                    }
                }
                // Re-arms the guard so the next tick can run a pass.
                this.isCommandEnd = true;
            }
        }

        private async void OnStateChanged(object sender, BluetoothStateChangedArgs e)
        {
            // Keeps the manager's Bluetooth state in step with the adapter.
            DvM.IsStateOn = _bluetoothLe.IsOn;
            if (_bluetoothLe.IsOn == false)
            {
                // The pop is awaited first, so polling stops only after the page has been removed;
                // navigation must already be set.
                await this.navigation.PopAsync();
                IsStopImmediately = true;
                mPollTimer.Stop();
            }
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        public async void OpenDevice()
        {
            // Works as a toggle. When connected, it stops broadcasting and disconnects. Otherwise
            // it opens the device list and starts scanning, or warns that Bluetooth is off.
            if (this.isLaserConnected)
            {
                this.CanBroadCast = false;
                this.DvM.DisConnectDevices();
            }
            else
            {
                if (_bluetoothLe.IsOn)
                {
                    // Scanning starts only after the list page has been pushed.
                    await this.navigation.PushAsync(new DeviceListPage(this.DvM));
                    this.DvM.TryStartScanning(false); // 扫描附近蓝牙设备
                }
                else
                {
                    await App.gUserDialogs.AlertAsync("Bluetooth not turned on, please turn on Bluetooth！", "Notice", null, null);
                }
            }
        }
        /// <summary>
        /// Last raw replies, kept for the commands they are named after.
        /// </summary>
        private string rlockRespond;
        private string rkeyRespond;
        private string rhumiRespond;
        private string rpRespond;
        private string rtRespond;
        private string rtposRespond;
        private string rfsRespond;
        private string rimodeRespond;
        private string ratimeRespond;
        /// <summary>
        /// Holds the device's answer to a command relayed from the TCP client, read by
        /// Comm_DataReceived after its wait.
        /// </summary>
        private string FreeRespond;
        /// <summary>
        /// Resets every stored raw reply to "".
        /// </summary>
        private void InitialPara()
        {
            rlockRespond = "";
            rkeyRespond = "";
            rhumiRespond = "";
            rpRespond = "";
            rtRespond = "";
            rtposRespond = "";
            rfsRespond = "";
            rimodeRespond = "";
            ratimeRespond = "";
            FreeRespond = "";
        }

        #region 与激光器的WIFI通讯
        /// <summary>
        /// 开启UDP监听和广播
        /// </summary>
        public void HeartBeatBegin()
        {
            // Stops any previous timer and closes the previous UDP adapter first, so only one
            // heartbeat runs per serial.
            this.mBroadCastTimer?.Stop();
            this.BoardCastComm?.Close();
            // Handlers are attached before Open so no event is missed.
            this.BoardCastComm = new UdpAdapter();
            this.BoardCastComm.CommAdapterError += this.BoardCastComm_CommAdapterError;
            this.BoardCastComm.DataReceived += this.BoardCastComm_DataReceived;
            // The timer exists only if the adapter opened; broadcasting is then re-enabled.
            if (this.BoardCastComm.Open())
            {
                this.mBroadCastTimer = new System.Timers.Timer();
                // Broadcasts every 30 seconds; the first one goes out only after the first full
                // interval.
                this.mBroadCastTimer.Interval = 30000;
                this.mBroadCastTimer.Elapsed += this.MBroadCastTimer_Elapsed;
                this.mBroadCastTimer.Start();
                this.CanBroadCast = true;
            }
            else
            {
                // On failure the handlers are detached and no timer is started.
                this.BoardCastComm.CommAdapterError -= this.BoardCastComm_CommAdapterError;
                this.BoardCastComm.DataReceived -= this.BoardCastComm_DataReceived;
            }
        }

        /// <summary>
        /// TCP session opened when a remote peer answers the broadcast; it carries the relayed
        /// commands.
        /// </summary>
        TcpAdapter Comm = null;


        /// <summary>
        /// 连接和数据传输部分
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        /// <param name="count"></param>
        private void BoardCastComm_DataReceived(CommAdapter sender, byte[] data, int count)
        {
            string result = new string(Encoding.Default.GetChars(data));
            // Only a datagram containing "Connect " plus this serial starts a session.
            // Broadcasting pauses while the TCP link is opened.
            if (result.Contains("Connect " + this.sNNum))
            {
                this.CanBroadCast = false;
                this.mBroadCastTimer.Stop();
                this.InitialComm();
            }
        }

        /// <summary>
        /// A UDP error stops the heartbeat until HeartBeatBegin or a TCP error starts it again.
        /// </summary>
        private void BoardCastComm_CommAdapterError(CommAdapter sender, string errInfo)
        {
            this.mBroadCastTimer.Stop();
        }
        /// <summary>
        /// Gates the heartbeat. It is false while a TCP session is being set up or after OpenDevice
        /// disconnects.
        /// </summary>
        private bool CanBroadCast = true;
        /// <summary>
        /// 广播SN号进行连接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MBroadCastTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Sends a fixed prefix, the serial and a CRLF, so a listener can match it against its
            // "Connect" reply.
            if (this.CanBroadCast)
            {
                this.BoardCastComm.Broadcast("SOLDERIOFiberLasers " + this.sNNum + "\r\n");
            }
        }

        private bool InitialComm()
        {
            // Closes any earlier session before opening a new one.
            this.Comm?.Close();
            this.Comm = new TcpAdapter();
            this.Comm.CommAdapterError += this.Comm_CommAdapterError;
            this.Comm.DataReceived += this.Comm_DataReceived;
            if (this.Comm.Open()){
                return true;
            }
            else
            {
                // On failure the handlers are detached and false is returned.
                this.Comm.CommAdapterError -= this.Comm_CommAdapterError;
                this.Comm.DataReceived -= this.Comm_DataReceived;
                return false;
            }
        }

        /// <summary>
        /// Shows the error for 6 seconds and resumes broadcasting so the remote side can reconnect.
        /// </summary>
        private void Comm_CommAdapterError(CommAdapter sender, string errInfo)
        {
            App.gUserDialogs.ErrorToast("Network anomaly", errInfo, TimeSpan.FromMilliseconds(6000));
            this.mBroadCastTimer.Start();
            this.CanBroadCast = true;
        }

        /// <summary>
        /// "RSN" is answered locally with the serial. Other text starting with R, W or O goes to
        /// the device tagged "Free", and whatever answer arrived within 200 ms is sent back.
        /// Anything else gets "ERROR", and empty data is treated as a remote disconnect.
        /// </summary>
        private void Comm_DataReceived(CommAdapter sender, byte[] data, int count)
        {
            string result = new string(Encoding.Default.GetChars(data));
            System.Diagnostics.Trace.WriteLine("receive:" + result);
            if(result.Contains("RSN\r\n"))
            {
                this.SendStringToServer(this.sNNum + "\r\n");
            }
            else if(result.StartsWith("R") || result.StartsWith("W") || result.StartsWith("O"))
            {                
                // Cleared before sending, so if no answer arrives within the wait an empty line
                // goes back, not the previous answer.
                this.FreeRespond = "";
                this.DvM.SendFreeCmd(result, "Free");
                // The answer comes back through the "UsefulInfo" handler on another thread; this
                // fixed wait is the only synchronisation.
                Thread.Sleep(200);
                this.SendStringToServer(this.FreeRespond + "\r\n");
            }
            else
            {
                if(!string.IsNullOrEmpty(result))
                {
                    this.SendStringToServer("ERROR\r\n");
                    App.gUserDialogs.ErrorToast("ERROR", "Received unrecognized instructions", TimeSpan.FromMilliseconds(6000));
                }
                else
                {
                    App.gUserDialogs.ErrorToast("ERROR", "Remote disconnection", TimeSpan.FromMilliseconds(6000));
                }
               
            }

        }

        /// <summary>
        /// Writes only while the TCP session is open; otherwise the text is dropped.
        /// </summary>
        private void SendStringToServer(string command)
        {
            if (this.Comm != null && this.Comm.IsOpened())
            {
                this.Comm.WriteData(command);
            }
        }

        /// <summary>
        /// Writes the whole array under the same open check.
        /// </summary>
        private void SendDataToServer(byte[] data)
        {
            if (this.Comm != null && this.Comm.IsOpened())
            {
                this.Comm.WriteData(data, 0, data.Length);
            }
        }
        /// <summary>
        /// UDP adapter used for the serial heartbeat and for receiving "Connect" replies.
        /// </summary>
        private UdpAdapter BoardCastComm;
        /// <summary>
        /// Heartbeat timer; it stays null until an adapter first opens successfully.
        /// </summary>
        private System.Timers.Timer mBroadCastTimer;
        #endregion
        /// <summary>
        /// 红灯状态
        /// </summary>
        public async Task ExplainRedlightStatus()
        {
            // Shows a dialog only while connected.
            if (this.IsLaserConnected)
            {
                string Mode = "";
                // A non-numeric status such as "No Input" maps to -1, matches no case and shows an
                // empty message.
                switch (Int32.TryParse(RedlightStatus, out int status) ? status : -1)
                {
                    case 0:
                        Mode = "Default internal red light mode";
                        break;
                    case 1:
                        Mode = "External control signal above red light mode";
                        break;
                    case 2:
                        Mode = "External control signal low red light mode";
                        break;
                }
                await App.gUserDialogs.AlertAsync(Mode, null, "Confirm");
            }
        }
    }
}
