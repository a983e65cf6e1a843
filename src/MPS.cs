/*
 * Reads a combustible-gas sensor over a serial port and turns its readings into a buzzer alarm.
 * MPSModule.Init loads the XML settings into an MPSEquipment, or writes the defaults there.
 * MPSModule.Run then starts two background tasks. The first is the equipment's Run, which opens
 * the port, configures the sensor and polls it; the second is LoopAlarm, which sounds the buzzer.
 * The two tasks share state only through StatusChanged: the poll loop calls it with whether the
 * concentration exceeds AlarmConc, and it sets the IsAlarm flag that LoopAlarm reads.
 */
using NModbus;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules.MPS
{
    /// <summary>
    /// Gas kind reported in the ID field of an answer. The underlying type is uint because
    /// GetANSWER reads four bytes into it, and OverRange (0x100) does not fit in a byte.
    /// </summary>
    public enum GasId : uint
    {
        [Description("无气体")]
        NoGas = 0x00,      

        [Description("氢")]
        Hydrogen = 0x01,

        [Description("氢气混合物")]
        HydrogenMixture = 0x02,  /* Hydrogen-rich G1 explosive atmosphere */

        [Description("甲烷")]
        Methane = 0x03,          /* Methane-rich G1 explosive atmosphere */

        [Description("轻质气体")]
        LightGas = 0x04,             /* Example: ISO class G1 - ammonia NH3 */

        [Description("中等气体")]
        MediumGas = 0x05,            /* Example: ISO class G2 - acetylene C2H2 */

        [Description("重质气体")]
        HeavyGas = 0xFD,             /* Example: ISO class G3 - acetone CH3 C(=O) CH3 */


        [Description("未知气体")]
        UnknownGas = 0xFE,

        [Description("低于范围")]
        UnderRange = 0xFF,

        [Description("超过范围")]
        OverRange = 0x100
    }
}

namespace PelteTor.Modules.MPS
{
    /// <summary>
    /// Packs the concentration unit into the high nibble and the measurement mode into the low
    /// nibble of the one payload byte of a Measurement command.
    /// </summary>
    public class MeasurementCommand
    {
        /// <summary>
        /// 浓度单位 0：ISO 标准 %LEL; 2：IEC 标准 %LEL
        /// </summary>
        public ConcentrationUnit Unit { get; set; }

        /// <summary>
        /// 测量模式 2：连续测量模式（出厂默认）; 3：停止测量
        /// </summary>
        public MeasurementMode Mode { get; set; }

        // 将 MeasurementCommand 转换为一个字节
        public byte ToByte()
        {
            // Shifting by four puts the unit in bits 4 to 7. ISO (0) with continuous mode (2)
            // gives 0x02; IEC (2) with stop (3) gives 0x23.
            byte unitByte = (byte)((byte)Unit << 4);
            byte modeByte = (byte)(Mode);

            // 将 Unit 和 Mode 合并为一个字节
            return (byte)(unitByte | modeByte);
        }

        // 从字节解析 MeasurementCommand
        public static MeasurementCommand FromByte(byte data)
        {
            // Reverses ToByte: 0x23 splits into unit 0x2 from the high nibble and mode 0x3 from
            // the low one. Nibble values with no enum member are kept as bare numbers.
            return new MeasurementCommand
            {
                Unit = (ConcentrationUnit)((data & 0xF0) >> 4),
                Mode = (MeasurementMode)(data & 0x0F)
            };
        }
    }

    public class SerialPortCfg
    {
        public bool sava = true;
        /// <summary>
        /// 发送间隔，单位秒
        /// </summary>
        public int interval = 5;
        public string portName = "/dev/ttyAMA3";
        public int baudRate = 38400;
        public Parity parity;
        public int dataBits = 8;
        public StopBits stopBits = StopBits.One;
    }

    public class ModbusCfg
    {
        public string Ip = "127.0.0.1";
        public int port = 502;
        public string functionCode = "03";
        public byte slaveAddress = 2;
        public ushort startAddress = 0;
        public ushort numberOfPoints = 28;
        public int interval = 30000;
    }

    public class MPSCfg
    {
        /// <summary>
        /// 通讯的方式true 为串口 false位Modbus
        /// </summary>
        public bool IsTTYAMA { get; set; } = true;
        /// <summary>
        /// Initialization opens the port only when both enable and IsTTYAMA are true. Otherwise
        /// IsRun stays false and UpdateMPS returns at once without polling.
        /// </summary>
        public bool enable = true;
        public SerialPortCfg SerialPortCfg = new SerialPortCfg();
        public ModbusCfg ModbusCfg = new ModbusCfg();

        /// <summary>
        /// 报警浓度
        /// </summary>
        public float AlarmConc = 30;

        /// <summary>
        /// LoopAlarm checks this at the start of each buzzer cycle; when it is false, IsAlarm is
        /// still updated but nothing sounds.
        /// </summary>
        public bool IsBuzzer = true;
    }

    public enum MeasurementMode : byte
    {
        MPS_CONT = 0x02,
        MPS_STOP = 0x3
    }

    public enum ConcentrationUnit : byte
    {
        /// <summary>
        /// 0：ISO 标准 %LEL
        /// </summary>
        PercentLEL_ISO = 0x0,

        /// <summary>
        /// 2：IEC 标准 %LEL
        /// </summary>
        PercentLEL_IEC = 0x02
    }

    /// <summary>
    /// Holds the serial port, the latest answer and its status. Run blocks for as long as polling
    /// continues, so MPSModule starts it on a pool thread.
    /// </summary>
    public class MPSEquipment
    {
        public bool State = false;
        public MPSCfg mpscfg = new MPSCfg();
        public SerialPort serialPort;
        IModbusMaster modbus;

        public ushort[] Buffer;
        public Action<MPSEquipment> DataChanged;

        /// <summary>
        /// 初始化串口
        /// </summary>
        private void InitSerialPort()
        {
            // Open throws if the port is missing or busy. The exception reaches the catch in
            // Initialization, and InitMPS is skipped.
            serialPort = new SerialPort(mpscfg.SerialPortCfg.portName, mpscfg.SerialPortCfg.baudRate, mpscfg.SerialPortCfg.parity, mpscfg.SerialPortCfg.dataBits, mpscfg.SerialPortCfg.stopBits);
            serialPort.Open();
            // IsRun is set as soon as the port opens, so UpdateMPS keeps polling even when InitMPS
            // later returns false.
            IsRun = true;
        }

        /// <summary>
        /// Errors from opening or configuring are logged and swallowed, so Run always goes on to
        /// UpdateMPS.
        /// </summary>
        public void Initialization()
        {
            try
            {
                if (mpscfg == null)
                {
                    mpscfg = new MPSCfg();
                }

                if (mpscfg.enable && mpscfg.IsTTYAMA)
                {
                    InitSerialPort();
                    if (serialPort.IsOpen)
                    {
                        InitMPS();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs the start-up handshake in a fixed order: status, then version, then start of
        /// continuous ISO %LEL measurement. Each step runs only if the one before it succeeded; any
        /// failure is logged and gives false.
        /// </summary>
        public bool InitMPS()
        {
            try
            {
                //设备上电3000ms后才可以进行通信。
                Thread.Sleep(3000);
                if (SendPacket(CommandId.Status, null, out ResponsePacket responsePacket))
                {
                    // This status is the first payload byte, not the header status byte. A reply
                    // with no payload leaves Payload null, so indexing throws and the catch
                    // returns false.
                    var status = responsePacket.GetMPSStatus();
                    if (status == MPSStatus.OK)
                    {
                        // The version reply is only checked for arrival; its content is discarded.
                        if (SendPacket(CommandId.Version, null, out _))
                        {
                            MeasurementCommand cmd = new MeasurementCommand
                            {
                                //ISO 标准 %LEL (推荐、出厂默认)
                                Unit = ConcentrationUnit.PercentLEL_ISO,
                                //Continuous measurement mode, factory default
                                Mode = MeasurementMode.MPS_CONT
                            };
                            // The payload is the single byte 0x02, built from unit 0 and mode 2.
                            if (SendPacket(CommandId.Measurement, new byte[] { cmd.ToByte() }, out _))
                            {
                                IsRun = true;
                                return true;
                            }
                            else
                            {
                                Log.Error("MPS测量命令发送失败!");
                            }
                        }
                        else
                        {
                            Log.Error("MPS版本信息读取失败!");
                        }
                    }
                    else
                    {
                        Log.Error("MPS状态异常:" + status.ToString());
                    }
                }
                else
                {
                    Log.Error("读取MPS状态异常");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        bool IsRun { get; set; }
        public ResponsePacket.ANSWER ANSWER { get; set; }
        public void Run()
        {
            Initialization();
            UpdateMPS();
        }

        public MPSStatus mPSStatus { get; set; }

        public void UpdateMPS()
        {
            mPSStatus = MPSStatus.DISCONNECTION;

            // Placeholder answer with CYCLE_COUNT 0. The first reply whose count differs from 0
            // replaces it, so a reply with count 0 is never taken as a reading.
            ANSWER = new ResponsePacket.ANSWER();
            ANSWER.ID = GasId.Hydrogen;
            ANSWER.TEMP = 0;
            ANSWER.REL_HUM = 0;
            ANSWER.PRESSURE = 0;
            ANSWER.CONC = 0;
            ANSWER.ABS_HUM = 0;

            // Each outer pass waits 2 s, polls until a new measurement cycle appears, then waits
            // 0.5 s. Readings are therefore taken at most about once every 2.5 s plus transfer
            // time.
            while (IsRun)
            {
                Thread.Sleep(2000);
                do
                {
                    try
                    {
                        // When SendPacket fails, the inner loop asks again at once, with only the
                        // waits inside SendPacket between attempts.
                        if (SendPacket(CommandId.Answer, null, out ResponsePacket answerPacket))
                        {
                            if (answerPacket.ValidateChecksum())
                            {
                                var m = answerPacket.GetANSWER();
                                // A repeated cycle count means no new measurement is ready yet, so
                                // the loop waits 1 s and asks again.
                                if (m.CYCLE_COUNT != ANSWER.CYCLE_COUNT)
                                {
                                    ANSWER = m;
                                    mPSStatus = answerPacket.Status;
                                    if (StatusChanged != null)
                                    {
                                        // The comparison is strict: with AlarmConc 30, a CONC of
                                        // 30.0 gives no alarm and 30.1 does. The callback fires
                                        // only on a new cycle, so the alarm state holds between
                                        // readings.
                                        var alarm = ANSWER.CONC > mpscfg.AlarmConc;
                                        StatusChanged(alarm);
                                    }

                                    break;
                                }
                                else
                                {
                                    Thread.Sleep(1000);
                                }
                            }
                            else
                            {
                                Log.Error("MPS数据校验失败!");
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions, such as GetANSWER on a null payload, are logged and polling
                        // goes on.
                        Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                    }
                }
                while (IsRun);

                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal. Otherwise every field must match exactly
        /// with ==, so a NaN field makes two answers unequal.
        /// </summary>
        public static bool AreAnswersEqual(ResponsePacket.ANSWER current, ResponsePacket.ANSWER previous)
        {
            if (current == null || previous == null)
            {
                return current == previous;
            }

            return current.CYCLE_COUNT == previous.CYCLE_COUNT &&
                   current.CONC == previous.CONC &&
                   current.ID == previous.ID &&
                   current.TEMP == previous.TEMP &&
                   current.PRESSURE == previous.PRESSURE &&
                   current.REL_HUM == previous.REL_HUM &&
                   current.ABS_HUM == previous.ABS_HUM;
        }

        /// <summary>
        /// Writes one request frame, collects the reply and parses it. Returns false, with the
        /// error logged, when nothing parseable came back or the port threw.
        /// </summary>
        public bool SendPacket(CommandId commandId, byte[] payload, out ResponsePacket responsePacket)
        {
            responsePacket = null;
            try
            {
                RequestPacket packet = new RequestPacket(commandId, payload);
                var data = packet.ToBytes();

                serialPort.Write(data, 0, data.Length);
                // 增加空闲超时检测机制
                int retries = 0;
                var receivedData = new List<byte>();
                // Polls every 20 ms, and each poll that finds bytes resets retries. The first
                // empty poll after the first pass ends the read, so a silent device costs about 40
                // ms and a reply ends at its first 20 ms gap.
                do
                {
                    Thread.Sleep(20);
                    if (serialPort.BytesToRead > 0)
                    {
                        var dataArray = new byte[serialPort.BytesToRead];
                        int bytesRead = serialPort.Read(dataArray, 0, dataArray.Length);
                        // Read can return fewer bytes than BytesToRead reported; only the bytes
                        // actually read are kept.
                        if (bytesRead == dataArray.Length)
                        {
                            receivedData.AddRange(dataArray);
                        }
                        else
                        {
                            for (int i = 0; i < bytesRead; i++)
                            {
                                receivedData.Add(dataArray[i]);
                            }
                        }
                        retries = 0;
                    }
                    else if (serialPort.BytesToRead == 0 && retries > 0)
                    {
                        break;
                    }
                } while (retries++ < 15);
                // An empty or short buffer makes the ResponsePacket constructor throw inside
                // TryFromBytes, which then returns false. The checksum is not checked here.
                if (packet.TryFromBytes(receivedData.ToArray(), out responsePacket))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        private TcpClient tcpClient;
        public Action<bool> StatusChanged;
    }
}

namespace PelteTor.Modules.MPS
{
    /// <summary>
    /// Module wrapper that loads the sensor settings, starts the equipment and drives the buzzer.
    /// Most interface members return empty or fixed values.
    /// </summary>
    public class MPSModule : IModule
    {
        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }

        public event ModuleDef.ModuleStateFunc StateChanged;
        public event ModuleDef.DataChangedFunc DataChanged;

        public MPSEquipment mpsequipment;

        public List<IModule> GetChildren()
        {
            return null;
        }

        public DataStruct GetData(string key)
        {
            return null;
        }

        public List<ErrorCfg> GetErrorCfgs()
        {
            return new List<ErrorCfg>();
        }

        public List<MtdItem> GetMtdItems()
        {
            return new List<MtdItem>();
        }

        public ViewState GetMtdView()
        {
            return new ViewState();
        }

        public string GetName()
        {
            return "可燃气体传感器";
        }

        public ModuleState GetState()
        {
            return ModuleState.Normal;
        }

        public string GetVersion()
        {
            return "V251112001";
        }

        public string _sysCfg=string.Empty;
        /// <summary>
        /// Reads settings from the XML file at sysCfg, or writes the defaults there when the file
        /// is missing. The path is kept so SetCfg can save back to it. Returns false when anything
        /// throws.
        /// </summary>
        public bool Init(string sysCfg, string usrCfg)
        {
            try
            {
                _sysCfg = sysCfg;

                mpsequipment = new MPSEquipment();
                if (File.Exists(sysCfg))
                {
                    mpsequipment.mpscfg = mConfig.XmlRead<MPSCfg>(sysCfg, false);
                }
                else
                {
                    mConfig.XmlWrite(sysCfg, mpsequipment.mpscfg, null);
                }

                mpsequipment.DataChanged = EquipmentDataChanged;
                if (StateChanged != null)
                {
                    StateChanged(this);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        void EquipmentDataChanged(MPSEquipment sender)
        {
        }
        bool IsAlarm { get; set; }
        /// <summary>
        /// Called on the equipment's poll thread. LoopAlarm reads IsAlarm on its own task, once per
        /// cycle.
        /// </summary>
        public void Alarm(bool isAlarm)
        {
            IsAlarm = isAlarm;
        }

        /// <summary>
        /// Never returns. While IsAlarm and IsBuzzer are both true, it plays three 200 ms beeps
        /// with 100 ms gaps, then one 600 ms beep and 800 ms of silence, a 2.3 s pattern. Otherwise
        /// it rechecks every second; errors are logged and followed by a 1 s pause.
        /// </summary>
        public async Task LoopAlarm()
        {
            while (true)
            {
                try
                {
                    if (IsAlarm && mpsequipment.mpscfg.IsBuzzer)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            SysCtrl.SetData(MtdInterface.GetInstance().CreateMtdValue("Buzzer", 0, true));
                            await Task.Delay(200);
                            SysCtrl.SetData(MtdInterface.GetInstance().CreateMtdValue("Buzzer", 0, false));
                            await Task.Delay(100);
                        }

                        SysCtrl.SetData(MtdInterface.GetInstance().CreateMtdValue("Buzzer", 0, true));
                        await Task.Delay(600);
                        SysCtrl.SetData(MtdInterface.GetInstance().CreateMtdValue("Buzzer", 0, false));
                        await Task.Delay(800);
                    }
                    else
                    {
                        await Task.Delay(1000);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Init must have succeeded, or mpsequipment is null and nothing starts. The callback is
        /// wired before either task starts, and both tasks run fire-and-forget.
        /// </summary>
        public void Run()
        {
            try
            {
                if (mpsequipment != null)
                {
                    mpsequipment.StatusChanged = Alarm;
                    _ = Task.Run(LoopAlarm);
                    _ = Task.Run(mpsequipment.Run);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public void SetModules(List<IModule> modules)
        {
        }

        public bool SetMtdValue(MtdValue value)
        {
            return false;
        }

        public void SetRunState(RUNState state)
        {
        }

        public string GetPortName()
        {
            return "";
        }

        public string[] GetSerialPorts()
        {
            return System.IO.Directory.GetFiles("/dev", "ttyAMA*");
        }

        public bool SetCfg(string portName)
        {
            return false;
        }

        /// <summary>
        /// Saves the flag to the file loaded in Init. Initialization reads enable only at start-up,
        /// so this does not stop or start a running poll loop.
        /// </summary>
        public bool SetCfg(bool enable)
        {
            if (mpsequipment != null)
            {
                mpsequipment.mpscfg.enable = enable;
                mConfig.XmlWrite(_sysCfg, mpsequipment.mpscfg, null);
                return true;
            }
            return false;
        }

        public bool GetEnable()
        {
            return mpsequipment != null && mpsequipment.mpscfg.enable;
        }

        /// <summary>
        /// Before the port is created, serialPort is null and IsOpen throws; the error is logged
        /// and the same text as for a closed port is returned.
        /// </summary>
        public string GetSerialPortStatus()
        {
            try
            {
                if(mpsequipment!=null && mpsequipment.serialPort.IsOpen)
                {
                    return "正常";
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex);
            }

            return "断开";
        }
    }
}
