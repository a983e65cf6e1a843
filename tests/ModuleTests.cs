/*
 * Exercises MPSModule's settings handling without a serial port: Init on a missing, partial or
 * unreadable file, persisting the enable flag, and the identity strings. Each test uses its own
 * temporary file path.
 */
using System;
using System.IO;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules.MPS;
using Xunit;

public class ModuleTests
{
    static string TempPath()
    {
        return Path.Combine(Path.GetTempPath(), "mps-" + Guid.NewGuid() + ".xml");
    }

    [Fact]
    public void MissingSettingsFileIsWrittenWithDefaults()
    {
        string path = TempPath();
        var module = new MPSModule();
        IModule changed = null;
        module.StateChanged += m => changed = m;

        // A missing file still makes Init return true and raise StateChanged. The defaults written
        // are an alarm level of 30, port /dev/ttyAMA3 and enabled.
        Assert.True(module.Init(path, ""));
        Assert.Same(module, changed);
        var written = mConfig.XmlRead<MPSCfg>(path, true);
        Assert.Equal((30f, "/dev/ttyAMA3", true), (written.AlarmConc, written.SerialPortCfg.portName, written.enable));
    }

    [Fact]
    public void ExistingSettingsFileIsRead()
    {
        string path = TempPath();
        // The file omits enable, so only the two values it gives are checked.
        File.WriteAllText(path, "<MPSCfg><SerialPortCfg><portName>/dev/ttyUSB1</portName></SerialPortCfg><AlarmConc>45</AlarmConc></MPSCfg>");
        var module = new MPSModule();

        Assert.True(module.Init(path, ""));
        Assert.Equal((45f, "/dev/ttyUSB1"), (module.mpsequipment.mpscfg.AlarmConc, module.mpsequipment.mpscfg.SerialPortCfg.portName));
    }

    [Fact]
    public void UnreadableSettingsFileFallsBackToDefaultsAtStart()
    {
        string path = TempPath();
        File.WriteAllText(path, "not xml");
        var module = new MPSModule();

        Assert.True(module.Init(path, ""));
        // An unreadable file leaves mpscfg null after Init; defaults are filled in only when
        // Initialization runs.
        Assert.Null(module.mpsequipment.mpscfg);
        module.mpsequipment.Initialization();
        Assert.Equal(30f, module.mpsequipment.mpscfg.AlarmConc);
    }

    [Fact]
    public void DisablingIsWrittenAndReadBack()
    {
        string path = TempPath();
        var module = new MPSModule();
        module.Init(path, "");

        Assert.True(module.SetCfg(false));
        var reloaded = new MPSModule();
        reloaded.Init(path, "");
        Assert.False(reloaded.GetEnable());
    }

    [Fact]
    public void IdentityAndPortList()
    {
        IModule module = new MPSModule();
        Assert.Equal(("可燃气体传感器", "V251112001", ModuleState.Normal), (module.GetName(), module.GetVersion(), module.GetState()));
        // Assert.All also passes on an empty list, so this holds on machines with no such ports.
        Assert.All(module.GetSerialPorts(), port => Assert.StartsWith("/dev/ttyAMA", port));
    }
}
