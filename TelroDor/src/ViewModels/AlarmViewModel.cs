/*
 * Reads status, identity and fault text from a laser over Bluetooth, shows it as one growing text,
 * and broadcasts one identity-and-log record through UdpAdapter. LoopReading starts a background
 * RunLoop that sends read commands one at a time through SendFreeCmd, which validates each command
 * and hands it to the shared BleComManager. Replies arrive as "UsefulInfo" messages, and the
 * constructor's handler appends them to AlarmRecords and caches the identity fields. RunLoop later
 * reads those cached fields, so it pauses after each command to let the reply land. Fault reports
 * (RFS) are decoded only after UpdateAlarm sets isUpDate, and the manager and scroll view must be
 * supplied before commands are sent or text is appended.
 */
using Acr.UserDialogs;
using TelroDor.Extensions;
using Plugin.BLE.Abstractions;
using System;
using Xamarin.Forms;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;


namespace TelroDor.ViewModels
{
    /// <summary>
    /// Alarm message information model
    /// </summary>
    class AlarmViewModel : BaseViewModel
    {
        /// <summary>
        /// Must be assigned before AlarmRecords is first set, because the setter's main-thread
        /// action uses it to scroll to the bottom.
        /// </summary>
        public ScrollView scrollView;
        /// <summary>
        /// Last formatted line, written both by the message handler and by RunLoop; the handler
        /// matches identity replies against it right after building it.
        /// </summary>
        private string strMessage = string.Empty;
        /// <summary>
        /// Sent as the TABLENAME field of the uploaded record.
        /// </summary>
        private string strDBTableName = "laserinfo";
        /// <summary>
        /// Starts true and is only ever set to false, after the first broadcast, so each instance
        /// uploads at most one record.
        /// </summary>
        private bool bUPtoCloud = true;
        public string AlarmRecords {
            get => alarmRecords;
            set
            {
                // Raises the change for the whole accumulated text, then scrolls the view to its
                // bottom on the UI thread so the newest line shows.
                SetProperty(ref alarmRecords, value, "AlarmRecords");
                Device.BeginInvokeOnMainThread(() => 
                {
                    scrollView.ScrollToAsync(0, scrollView.ContentSize.Height, false);
                    // Past 10000 characters the backing field is emptied directly, with no change
                    // notification, so the view keeps the old text until the next append. The
                    // empty text also makes RunLoop redo its identity readout.
                    if (10000 < alarmRecords.Length) alarmRecords = "";
                }
                );
            }
        }
        //Power on connection
        public bool IsLaserConnected
        {
            get => isLaserConnected;
            set
            {
                // Losing the connection clears the text and the pending fault-report flag before
                // the new value is stored; this runs even when the value was already false.
                if (value == false) { 
                    ResetParas();
                }
                SetProperty(ref isLaserConnected, value, "IsLaserConnected");
            }
        }
        /// <summary>
        /// These three toggles, all true by default, decide whether each RunLoop pass sends RT, RPD
        /// and RI respectively.
        /// </summary>
        public bool IsTemChecked
        {
            get => isTemChecked;
            set => SetProperty(ref isTemChecked, value, "IsTemChecked");
        }
        public bool IsPDChecked
        {
            get => isPDChecked;
            set => SetProperty(ref isPDChecked, value, "IsPDChecked");
        }
        public bool IsElecChecked
        {
            get => isElecChecked;
            set => SetProperty(ref isElecChecked, value, "IsElecChecked");
        }
        /// <summary>
        /// Button caption; RunLoop sets it back to "Live Status(ON)" when it stops because the
        /// laser link dropped.
        /// </summary>
        public string BtnName
        {
            get => btnName;
            set => SetProperty(ref btnName, value, "BtnName");
        }
        public double FontSizeSet
        {
            get => fontSizeSet;
            set => SetProperty(ref fontSizeSet, value, "FontSizeSet");
        }
        /// <summary>
        /// Command text that SendFreeCmd validates and sends; RunLoop overwrites it before each of
        /// its own commands, so loop commands and manual ones share this one slot.
        /// </summary>
        public string StrFreeCmd
        {
            get => strFreeCmd;
            set => SetProperty(ref strFreeCmd, value, "StrFreeCmd");
        }
        //Reset
        public void ResetParas()
        {
            // Going through the AlarmRecords property rather than the field raises the change and
            // scrolls the view.
            isUpDate = false;
            AlarmRecords = "";
        }
        bool isTemChecked = true;
        bool isPDChecked = true;
        bool isElecChecked = true;
        string btnName = "Live Status(ON)";
        string alarmRecords;
        /// <summary>
        /// Set by UpdateAlarm and consumed by the next non-Free RFS reply.
        /// </summary>
        bool isUpDate = false;
        bool isLaserConnected = false;
        double fontSizeSet;
        /// <summary>
        /// Sent as the CMD field of the uploaded record.
        /// </summary>
        string strCMD = "RFRAM";
        string strFreeCmd;
        /// <summary>
        /// strSN through strRFS cache replies to the identity commands RunLoop sends; they stay
        /// null until a reply arrives, and string.Format writes null as empty text.
        /// </summary>
        string strSN;
        string strPN;
        string strPCB;
        string strMCU;
        string strFPGA;
        string strAbsoluteTime;
        string strRFS;
        /// <summary>
        /// Built up from RFRAM reply chunks by the message handler; RunLoop empties it before
        /// sending RFRAM.
        /// </summary>
        string strLOG;
        /// <summary>
        /// Null until a "bleManager" message arrives; SendFreeCmd and Reset use it directly.
        /// </summary>
        BleComManager manager;
        public AlarmViewModel()
        {
            Title = "Alarm";
            // Every reply from the manager lands here: para values containing "Free" take the
            // first branch, all others the fault-report branch.
            MessagingCenter.Subscribe<BleComManager, ProtocolItem>(this, "UsefulInfo", (obj, item) =>
            {
                var protocol = item.para;
                if (protocol.Contains("Free"))
                {
                    if (string.IsNullOrEmpty(item.value))
                    {
                        // An empty reply is shown as unrecognized; removing " Free" leaves just
                        // the command name in front of the colon.
                        strMessage = string.Format("{0}:{1}\r\n", protocol.Replace(" Free", ""), "Unrecognized command！");
                        AlarmRecords += strMessage;
                    }
                    else
                    {
                        strMessage = string.Format("{0}:{1}\r\n", protocol.Replace(" Free", ""), item.value);
                        AlarmRecords += strMessage;
                        // The else-if chain matches on the whole formatted line, command name plus
                        // reply, and the first match wins; the matching reply is trimmed and
                        // cached for RunLoop's upload.
                        if (strMessage.Contains("RSN"))
                        {
                            strSN = item.value.Trim();
                        }
                        else if (strMessage.Contains("RPN"))
                        {
                            strPN = item.value.Trim();
                        }
                        else if (strMessage.Contains("RPCB"))
                        {
                            strPCB = item.value.Trim();
                        }
                        else if (strMessage.Contains("RSWV"))
                        {
                            strMCU = item.value.Trim();
                        }
                        else if (strMessage.Contains("RFPGA"))
                        {
                            strFPGA = item.value.Trim();
                        }
                        else if (strMessage.Contains("RATIME"))
                        {
                            // Six space-separated numbers are shown as a/b/c hh:mm:ss, so "24 5 6
                            // 13 7 9" gives "24/5/6 13:07:09". With seven numbers the fourth is
                            // skipped, and any other count leaves strAbsoluteTime as it was.
                            var strList = item.value.Split(' ');
                            if (strList.Length == 6)
                            {
                                strAbsoluteTime = string.Format("{0:D2}/{1:D}/{2:D} {3:D2}:{4:D2}:{5:D2}", Convert.ToByte(strList[0]), Convert.ToByte(strList[1]), Convert.ToByte(strList[2]),Convert.ToByte(strList[3]), Convert.ToByte(strList[4]), Convert.ToByte(strList[5]));
                            }
                            else if (strList.Length == 7)
                            {
                                strAbsoluteTime = string.Format("{0:D2}/{1:D}/{2:D} {3:D2}:{4:D2}:{5:D2}", Convert.ToByte(strList[0]), Convert.ToByte(strList[1]), Convert.ToByte(strList[2]), Convert.ToByte(strList[4]), Convert.ToByte(strList[5]), Convert.ToByte(strList[6]));
                            }
                        }
                        else if (strMessage.Contains("RFS"))
                        {
                            strRFS = item.value.Trim();
                        }
                        else if (strMessage.Contains("RFRAM"))
                        {
                            // Chunks are joined with "#" until the text holds "99", after which
                            // each chunk is followed by a space. For example, chunks "1 2" then
                            // "99" give "1 2#99 ", which RunLoop later trims and turns into "1
                            // 2##".
                            strLOG += item.value.Trim();
                            if (!strLOG.Contains("99")) strLOG += "#";
                            else strLOG += " ";
                        }
                    }
                }
                else
                {
                    // These replies are dropped without touching AlarmRecords.
                    if (item.value.Equals("ERROR") || item.value.Equals("No Power")) return;
                    // Fault codes are decoded once per UpdateAlarm call: the flag is cleared
                    // first, so later RFS replies are ignored until UpdateAlarm runs again.
                    if (protocol.Equals("RFS") && isUpDate)
                    {
                        isUpDate = false;
                        string[] sArray = item.value.Split(' ');
                        // Each report line starts with the current UTC time shifted by eight
                        // hours.
                        AlarmRecords = AlarmRecords + DateTime.UtcNow.AddHours(8).ToString("yyyy/MM/dd HH:mm:ss") + " ";
                        // A lone "0" adds "No fault"; the loop below still parses it, but 0
                        // matches no case.
                        if (item.value.Equals("0")) AlarmRecords += "No fault";
                        foreach (string i in sArray)
                        {
                            // Each space-separated token is parsed as an integer code and appends
                            // its text, and codes without a case add nothing. For example, "8 72"
                            // yields the humidity message followed by "Fan failure;".
                            switch (Convert.ToInt32(i))
                            {
                                case 8: AlarmRecords += "The humidity is too high, please connect to CDA;"; break;
                                case 10: AlarmRecords += "Water cooler fault;"; break;
                                case 11: AlarmRecords += "interlocking;"; break;
                                case 12: AlarmRecords += "QBH fault;"; break;
                                case 13: AlarmRecords += "Emergency stop fault;"; break;
                                case 14: AlarmRecords += "Time lock machine;"; break;
                                case 15: AlarmRecords += "FPGA communication failure;"; break;
                                case 16: AlarmRecords += "hardware failure;"; break;
                                case 17: AlarmRecords += "4G module initialization failed;"; break;
                                case 18: AlarmRecords += "PWM wave frequency too fast"; break;
                                case 21: AlarmRecords += "PD1 fault;"; break;
                                case 22: AlarmRecords += "PD2 fault;"; break;
                                case 23: AlarmRecords += "PD3 fault;"; break;
                                case 24: AlarmRecords += "PD4 fault;"; break;
                                case 25: AlarmRecords += "PD continuous fault lockup;"; break;
                                case 26: AlarmRecords += "PD5 fault;"; break;
                                case 27: AlarmRecords += "PD6 fault;"; break;
                                case 28: AlarmRecords += "PD7 fault;"; break;
                                case 29: AlarmRecords += "PD8 fault;"; break;
                                case 30: AlarmRecords += "Temperature difference fault;"; break;
                                case 31: AlarmRecords += "Temperature 1 lower limit;"; break;
                                case 32: AlarmRecords += "Temperature 2 lower limit;"; break;
                                case 33: AlarmRecords += "Temperature 3 lower limit;"; break;
                                case 34: AlarmRecords += "Temperature 4 lower limit;"; break;
                                case 151: AlarmRecords += "Temperature 5 lower limit;"; break;
                                case 152: AlarmRecords += "Temperature 6 lower limit;"; break;
                                case 153: AlarmRecords += "Temperature 7 lower limit;"; break;
                                case 154: AlarmRecords += "Temperature 8 lower limit;"; break;
                                case 35: AlarmRecords += "Temperature 1 upper limit;"; break;
                                case 36: AlarmRecords += "Temperature 2 upper limit;"; break;
                                case 37: AlarmRecords += "Temperature 3 upper limit;"; break;
                                case 38: AlarmRecords += "Temperature 4 upper limit;"; break;
                                case 155: AlarmRecords += "Temperature 5 upper limit;"; break;
                                case 156: AlarmRecords += "Temperature 6 upper limit;"; break;
                                case 157: AlarmRecords += "Temperature 7 upper limit;"; break;
                                case 158: AlarmRecords += "Temperature 8 upper limit;"; break;
                                case 40: AlarmRecords += "Drive 9 overcurrent;"; break;
                                case 41: AlarmRecords += "Drive 10 overcurrent;"; break;
                                case 42: AlarmRecords += "Drive 11 overcurrent;"; break;
                                case 43: AlarmRecords += "Drive 12 overcurrent;"; break;
                                case 44: AlarmRecords += "Drive 13 overcurrent;"; break;
                                case 45: AlarmRecords += "Drive 14 overcurrent;"; break;
                                case 46: AlarmRecords += "Drive 15 overcurrent;"; break;
                                case 47: AlarmRecords += "Drive 16 overcurrent;"; break;
                                case 48: AlarmRecords += "Drive 17 overcurrent;"; break;
                                case 49: AlarmRecords += "Drive 18 overcurrent;"; break;
                                case 51: AlarmRecords += "Drive 1 overcurrent;"; break;
                                case 52: AlarmRecords += "Drive 2 overcurrent;"; break;
                                case 53: AlarmRecords += "Drive 3 overcurrent;"; break;
                                case 54: AlarmRecords += "Drive 4 overcurrent;"; break;
                                case 55: AlarmRecords += "Drive 5 overcurrent;"; break;
                                case 56: AlarmRecords += "Drive 6 overcurrent;"; break;
                                case 57: AlarmRecords += "Drive 7 overcurrent;"; break;
                                case 58: AlarmRecords += "Drive 8 overcurrent;"; break;
                                case 60: AlarmRecords += "24V voltage fault;"; break;
                                case 61: AlarmRecords += "3.3V high voltage fault;"; break;
                                case 62: AlarmRecords += "5V high voltage fault;"; break;
                                case 63: AlarmRecords += "12V high voltage fault;"; break;
                                case 64: AlarmRecords += "48V high voltage fault;"; break;
                                case 65: AlarmRecords += "3.3V low voltage fault;"; break;
                                case 66: AlarmRecords += "5V low voltage fault;"; break;
                                case 67: AlarmRecords += "12V low voltage fault;"; break;
                                case 68: AlarmRecords += "48V low voltage fault;"; break;
                                case 69: AlarmRecords += "-5V high voltage fault;"; break;
                                case 70: AlarmRecords += "-5V low voltage fault;"; break;
                                case 71: AlarmRecords += "Power module current limiting;"; break;
                                case 72: AlarmRecords += "Fan failure;"; break;
                                case 73: AlarmRecords += "Power module overvoltage protection;"; break;
                                case 74: AlarmRecords += "Power module rectifier failure;"; break;
                                case 75: AlarmRecords += "Power module overheating;"; break;
                                case 76: AlarmRecords += "AC input fault;"; break;
                                case 77: AlarmRecords += "DC output fault;"; break;
                                case 101: AlarmRecords += "Drive 1 open circuit;"; break;
                                case 102: AlarmRecords += "Drive 2 open circuit;"; break;
                                case 103: AlarmRecords += "Drive 3 open circuit;"; break;
                                case 104: AlarmRecords += "Drive 4 open circuit;"; break;
                                case 105: AlarmRecords += "Drive 5 open circuit;"; break;
                                case 106: AlarmRecords += "Drive 6 open circuit;"; break;
                                case 107: AlarmRecords += "Drive 7 open circuit;"; break;
                                case 108: AlarmRecords += "Drive 8 open circuit;"; break;
                                case 109: AlarmRecords += "Drive 9 open circuit;"; break;
                                case 110: AlarmRecords += "Drive 10 open circuit;"; break;
                                case 111: AlarmRecords += "Drive 11 open circuit;"; break;
                                case 112: AlarmRecords += "Drive 12 open circuit;"; break;
                                case 120: AlarmRecords += "Drive 1 Light leak;"; break;
                                case 121: AlarmRecords += "Drive 2 Light leak;"; break;
                                case 122: AlarmRecords += "Drive 3 Light leak;"; break;
                                case 123: AlarmRecords += "Drive 4 Light leak;"; break;
                                case 124: AlarmRecords += "Drive 5 Light leak;"; break;
                                case 125: AlarmRecords += "Drive 6 Light leak;"; break;
                                case 126: AlarmRecords += "Drive 7 Light leak;"; break;
                                case 127: AlarmRecords += "Drive 8 Light leak;"; break;
                                case 128: AlarmRecords += "Drive 9 Light leak;"; break;
                                case 129: AlarmRecords += "Drive 10 Light leak;"; break;
                                case 130: AlarmRecords += "Drive 11 Light leak;"; break;
                                case 131: AlarmRecords += "Drive 12 Light leak;"; break;
                                case 132: AlarmRecords += "Drive 13 Light leak;"; break;
                                case 133: AlarmRecords += "Drive 14 Light leak;"; break;
                                case 134: AlarmRecords += "Drive 15 Light leak;"; break;
                                case 135: AlarmRecords += "Drive 16 Light leak;"; break;
                                case 136: AlarmRecords += "Drive 17 Light leak;"; break;
                                case 137: AlarmRecords += "Drive 18 Light leak;"; break;
                                case 139: AlarmRecords += "Light leak lock machine;"; break;
                                case 140: AlarmRecords += "Temperature 1 continuous alarm lock machine;"; break;
                                case 141: AlarmRecords += "Temperature 2 continuous alarm lock machine;"; break;
                                case 142: AlarmRecords += "Temperature 3 continuous alarm lock machine;"; break;
                                case 143: AlarmRecords += "Temperature 4 continuous alarm lock machine;"; break;
                                case 144: AlarmRecords += "Temperature 5 continuous alarm lock machine;"; break;
                                case 145: AlarmRecords += "Temperature 6 continuous alarm lock machine;"; break;
                                case 146: AlarmRecords += "Temperature 7 continuous alarm lock machine;"; break;
                                case 147: AlarmRecords += "Temperature 8 continuous alarm lock machine;"; break;
                                default:
                                    break;
                            }
                        }
                        // Ends the report with CRLF so the next one starts on a new line.
                        AlarmRecords += "\r\n";
                    }
                }
            });
            //Get the connection status of the laser
            MessagingCenter.Subscribe<DeviceInfoViewModel, bool>(this, "LaserConected", (obj, item) =>
            {
                IsLaserConnected = item;
            });
            //Get the Bluetooth communication manager
            MessagingCenter.Subscribe<DeviceInfoViewModel, BleComManager>(this, "bleManager", (obj, item) =>
            {
                manager = item;
            });

        }
        //Update flag bit
        public void UpdateAlarm()
        {
            isUpDate = true;
        }

        private bool _isLoopRunning = false;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Starting needs both the request and the global connection flag, and a second start while
        /// running does nothing. Clearing the alarmRecords field makes RunLoop's first pass do the
        /// identity readout. Stopping cancels the token and clears the running flag; only the while
        /// condition checks them, so the current pass runs to its end first.
        /// </summary>
        public void LoopReading(bool bStartOrStop) {
            if (bStartOrStop && DeviceInfoViewModel.g_IsLaserConected)
            {
                if (!_isLoopRunning)
                {
                    alarmRecords = "";
                    _isLoopRunning = true;
                    _cts = new CancellationTokenSource();
                    // Passing the token also means the task does not start if cancellation comes
                    // first.
                    Task.Run(() => RunLoop(_cts.Token), _cts.Token);
                }
            }
            else
            {
                if (_isLoopRunning)
                {
                    _cts?.Cancel();  //Cancel task
                    _isLoopRunning = false;
                }
            }
        }

        void RunLoop(CancellationToken cancellationToken) {
            // One UdpAdapter serves the whole run and carries the single upload.
            Models.UdpAdapter broadcastHelper = new Models.UdpAdapter();

            // Each pass rechecks the running flag, the token and the global link flag, so any of
            // the three ends the loop between passes.
            while (_isLoopRunning && !cancellationToken.IsCancellationRequested && DeviceInfoViewModel.g_IsLaserConected)
            {
                try {
                    // The identity readout runs only while the text is empty: on the first pass
                    // after LoopReading, and again after ResetParas or the 10000-character trim.
                    // Each command gets a 200 ms gap for its reply to reach the handler.
                    if (string.IsNullOrWhiteSpace(alarmRecords))
                    {
                        StrFreeCmd = "RSN";
                        SendFreeCmd(); Thread.Sleep(200);
                        StrFreeCmd = "RPN";
                        SendFreeCmd(); Thread.Sleep(200);
                        StrFreeCmd = "RPCB";
                        SendFreeCmd(); Thread.Sleep(200);
                        StrFreeCmd = "RSWV";
                        SendFreeCmd(); Thread.Sleep(200);
                        StrFreeCmd = "RFPGA";
                        SendFreeCmd(); Thread.Sleep(200);
                        StrFreeCmd = "RFS";
                        SendFreeCmd(); Thread.Sleep(200);
                        // Emptied before RFRAM so the log holds only this readout's chunks.
                        strLOG = "";
                        // Relies on the RPCB reply having arrived within the 200 ms wait. A null
                        // strPCB, or one that is not a number, counts as 0. Boards numbered below
                        // 225 get 3000 ms to return the log, others get 800 ms.
                        int.TryParse(strPCB, out int pcb);
                        if (pcb < 225)
                        {
                            StrFreeCmd = "RFRAM";
                            SendFreeCmd(); Thread.Sleep(3000);
                        }
                        else
                        {
                            StrFreeCmd = "RFRAM";
                            SendFreeCmd(); Thread.Sleep(800);
                        }
                        StrFreeCmd = "RATIME";
                        SendFreeCmd(); Thread.Sleep(200);
                        // The DTTIME line and the star rule make the text non-empty, so later
                        // passes skip this block.
                        strMessage = string.Format("DTTIME:{0}\r\n", DateTime.UtcNow.AddHours(8).ToString("yyyy/MM/dd HH:mm:ss"));
                        AlarmRecords += strMessage;
                        AlarmRecords += "***************************\r\n";
                        if (bUPtoCloud == true) {
                            // Before upload, a log that reached "99" is trimmed and each "99"
                            // becomes "#".
                            if (strLOG.Contains("99")) strLOG = strLOG.Trim().Replace("99", "#");
                            //Message formatting
                            string m_dbMessage = string.Format("LaserLog$SN:{0}$PN:{1}$PCB:{2}$MCU:{3}$FPGA:{4}$APP:{5}$CMD:{6}$ATIME:{7}$TABLENAME:{8}$RFS:{9}$LOG:{10}$RemainDays:{11}$RUONT:{12}$RULONT:{13}$RONT:{14}$RLONT:{15}"
                                , strSN, strPN, strPCB, strMCU, strFPGA, DeviceInfoViewModel.g_AppVer, strCMD, strAbsoluteTime?.Replace(':', '@'), strDBTableName, strRFS, strLOG
                                , DeviceInfoViewModel.g_RemainDays, DeviceInfoViewModel.g_StrUONT, DeviceInfoViewModel.g_StrULONT, DeviceInfoViewModel.g_StrONT, DeviceInfoViewModel.g_StrLONT);
                            // The record is made of "$"-separated KEY:value fields, and the time's
                            // colons were swapped for "@" so it adds no extra ":" to its field.
                            broadcastHelper.Broadcast(m_dbMessage);
                            bUPtoCloud = false;
                            
                        }
                        
                    }
                    // After the readout, every pass sends RT, RPD and RI for whichever toggle is
                    // on, 200 ms each.
                    if (isTemChecked)
                    {
                        StrFreeCmd = "RT";
                        SendFreeCmd(); Thread.Sleep(200);
                    }
                    if (isPDChecked)
                    {
                        StrFreeCmd = "RPD";
                        SendFreeCmd(); Thread.Sleep(200);
                    }
                    if (isElecChecked)
                    {
                        StrFreeCmd = "RI";
                        SendFreeCmd(); Thread.Sleep(200);
                    }
                    if (!DeviceInfoViewModel.g_IsLaserConected)
                    {
                        // Stopping here clears the running flag, so the while condition ends the
                        // loop.
                        LoopReading(false);
                        BtnName = "Live Status(ON)";
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation raised as an exception leaves the loop.
                    break;
                }
            }
            // The link can also drop after the check above, which ends the loop here instead.
            if (!DeviceInfoViewModel.g_IsLaserConected)
            {
                LoopReading(false);
                BtnName = "Live Status(ON)";
            }
        }

        //Free command sent to the laser
        public void SendFreeCmd()
        {
            // Checks run in order: empty text, then connection, then the ZMKM literal, then the
            // first letter. Only text starting with W, R, O or L reaches the manager.
            if (String.IsNullOrEmpty(StrFreeCmd))
            {
                App.gUserDialogs.Toast("Command cannot be empty！", TimeSpan.FromSeconds(2));
                return;
            }
            // For "RSN\r\n", Trim('\r') leaves it unchanged because it ends in '\n', Trim('\n')
            // gives "RSN\r", and the final Trim() gives "RSN"; each step writes back through the
            // property.
            StrFreeCmd = StrFreeCmd.Trim('\r');
            StrFreeCmd = StrFreeCmd.Trim('\n');
            StrFreeCmd = StrFreeCmd.Trim();
            if (isLaserConnected == false)
            {
                App.gUserDialogs.ErrorToast("Error", "Laser not connected！", TimeSpan.FromSeconds(2));
                return;
            }
            else if (StrFreeCmd == null)
            {
                App.gUserDialogs.Toast("Command cannot be empty！", TimeSpan.FromSeconds(2));
                return;
            }
            else if (StrFreeCmd == "ZMKM")
            {
                // This literal only switches DeviceInfoViewModel into equipment mode and shows a
                // toast; nothing is sent.
                DeviceInfoViewModel.IsEquipmentMode = true;
                App.gUserDialogs.Toast("The door is open^_^", TimeSpan.FromSeconds(2));
                return;
            }
            else if (!StrFreeCmd.StartsWith("W") && !StrFreeCmd.StartsWith("R") && !StrFreeCmd.StartsWith("O") && !StrFreeCmd.StartsWith("L"))
            {
                App.gUserDialogs.Toast("Illegal Command！", TimeSpan.FromSeconds(2));
                return;
            }
            //Release the previous command blocking
                DeviceInfoViewModel.IsStopImmediately = true;
                // IsStopImmediately stays true only while this send runs and is lowered as soon as
                // it returns.
                if (StrFreeCmd.StartsWith("W") || StrFreeCmd.StartsWith("R") || StrFreeCmd.StartsWith("O") || StrFreeCmd.StartsWith("L"))
                {
                    manager.SendFreeCmd(StrFreeCmd, "Free");
                }
                DeviceInfoViewModel.IsStopImmediately = false;
        }
        //Reset
        public void Reset()
        {
            // Sent straight through the manager, skipping SendFreeCmd's connection and prefix
            // checks; manager must already be set.
            manager.SendMessage("WRESET");
        }
    }
}
