/*
 * Runs MPSModule end to end against a GasSensor that answers on a pseudo-terminal linked at a
 * fresh temporary path. Every value the module hands the host is recorded with its timestamp.
 * Start writes a settings file naming that path, then calls Init and Run. Each test then polls
 * with WaitFor until the module's state or the recorded values show the expected result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules.MPS;
using PelteTor.Modules.MPS.Sensor;
using Xunit;

/// <summary>
/// The module as the host runs it, against the sensor stand-in on a pseudo-terminal.
/// </summary>
public class SessionTests
{
    class RecordingSysCtrl : ISysCtrl
    {
        /// <summary>
        /// SetData may add while Snapshot copies, so both take the same lock.
        /// </summary>
        public readonly List<(MtdValue value, DateTime at)> Values = new List<(MtdValue, DateTime)>();

        public void SetData(MtdValue value)
        {
            lock (Values)
            {
                Values.Add((value, DateTime.Now));
            }
        }

        public (MtdValue value, DateTime at)[] Snapshot()
        {
            lock (Values)
            {
                return Values.ToArray();
            }
        }
    }

    readonly string portPath = Path.Combine(Path.GetTempPath(), "mps-tty-" + Guid.NewGuid());
    readonly RecordingSysCtrl sysCtrl = new RecordingSysCtrl();

    MPSModule Start(bool enable)
    {
        string settings = portPath + ".xml";
        var cfg = new MPSCfg { enable = enable };
        cfg.SerialPortCfg.portName = portPath;
        mConfig.XmlWrite(settings, cfg, null);
        var module = new MPSModule { SysCtrl = sysCtrl };
        Assert.True(module.Init(settings, ""));
        module.Run();
        return module;
    }

    /// <summary>
    /// Polls every 50 ms and fails the test through Assert once the limit in seconds has passed.
    /// </summary>
    static void WaitFor(Func<bool> condition, int seconds)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void BuzzerBeepsWhileAboveAlarmLevel()
    {
        var sensor = new GasSensor(portPath) { Conc = 45 };
        var module = Start(true);

        // At 45, above the default alarm level of 30, the buzzer alternates on and off. The first
        // gap is short, 150 to 500 ms, and the gap before the eighth value is 550 to 1000 ms.
        WaitFor(() => sysCtrl.Snapshot().Length >= 8, 20);
        var beeps = sysCtrl.Snapshot().Take(8).ToArray();
        Assert.All(beeps, b => Assert.Equal(("Buzzer", 0), (b.value.Name, b.value.Index)));
        Assert.Equal(new object[] { true, false, true, false, true, false, true, false }, beeps.Select(b => b.value.Value));
        Assert.InRange((beeps[1].at - beeps[0].at).TotalMilliseconds, 150, 500);
        Assert.InRange((beeps[7].at - beeps[6].at).TotalMilliseconds, 550, 1000);
        Assert.Equal((45f, GasId.Methane, MPSStatus.OK), (module.mpsequipment.ANSWER.CONC, module.mpsequipment.ANSWER.ID, module.mpsequipment.mPSStatus));
        Assert.Equal("正常", module.GetSerialPortStatus());

        // At the alarm level itself the buzzer stops: within an alarm it is never quiet for 2.5 s.
        sensor.Conc = 30;
        WaitFor(() => module.mpsequipment.ANSWER.CONC == 30, 10);
        // Waits for 2.5 s without any new value; the last recorded value must be off.
        WaitFor(() => DateTime.Now - sysCtrl.Snapshot().Last().at > TimeSpan.FromSeconds(2.5), 10);
        Assert.Equal(false, sysCtrl.Snapshot().Last().value.Value);
    }

    [Fact]
    public void DisabledModuleOpensNoPort()
    {
        var sensor = new GasSensor(portPath) { Conc = 45 };
        var module = Start(false);

        // ANSWER gets a value even though the sensor has seen no request.
        WaitFor(() => module.mpsequipment.ANSWER != null, 10);
        Assert.Equal(0, sensor.Requests);
        Assert.Equal("断开", module.GetSerialPortStatus());
    }

    [Fact]
    public void MissingPortIsLoggedAndDisconnected()
    {
        var error = new StringWriter();
        var stderr = Console.Error;
        // Log.Error writes to Console.Error, so redirecting it captures the message naming the
        // port, and the finally restores the real stream. No GasSensor is created here, so nothing
        // exists at portPath.
        Console.SetError(error);
        try
        {
            var module = Start(true);
            WaitFor(() => module.mpsequipment.ANSWER != null, 10);
            Assert.Contains(portPath, error.ToString());
            Assert.Equal("断开", module.GetSerialPortStatus());
        }
        finally
        {
            Console.SetError(stderr);
        }
    }
}
