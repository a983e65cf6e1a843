/*
 * Declares the contract between the host controller and a loaded module. The host sets SysCtrl,
 * calls Init with a settings path, then calls Run. The module reports back in two ways: through
 * StateChanged and DataChanged, whose handlers receive an IModule, and by pushing name, index and
 * value triples through ISysCtrl.SetData.
 */
using System.Collections.Generic;

namespace PelteTor.DataDef
{
    /// <summary>
    /// The calls the host controller makes on a module it has loaded.
    /// </summary>
    public interface IModule
    {
        ISysCtrl SysCtrl { get; set; }
        IModule Parent { get; set; }
        string SN { get; set; }

        event ModuleDef.ModuleStateFunc StateChanged;
        event ModuleDef.DataChangedFunc DataChanged;

        List<IModule> GetChildren();
        DataStruct GetData(string key);
        List<ErrorCfg> GetErrorCfgs();
        List<MtdItem> GetMtdItems();
        ViewState GetMtdView();
        string GetName();
        ModuleState GetState();
        string GetVersion();
        /// <summary>
        /// Takes the settings file path first; the example and the tests pass an empty string for
        /// usrCfg.
        /// </summary>
        bool Init(string sysCfg, string usrCfg);
        void Run();
        bool SetDataRange(string key, double Min, double Max);
        void SetModules(List<IModule> modules);
        bool SetMtdValue(MtdValue value);
        void SetRunState(RUNState state);
        string GetPortName();
        string[] GetSerialPorts();
        bool SetCfg(string portName);
        /// <summary>
        /// The bool overload switches the module on or off; MPSModule writes the change to the
        /// settings file, so a fresh Init reads it back.
        /// </summary>
        bool SetCfg(bool enable);
        bool GetEnable();
        string GetSerialPortStatus();
    }

    public static class ModuleDef
    {
        public delegate void ModuleStateFunc(IModule module);
        public delegate void DataChangedFunc(IModule module);
    }

    /// <summary>
    /// The host's side: a module hands it values, such as the buzzer state.
    /// </summary>
    public interface ISysCtrl
    {
        void SetData(MtdValue value);
    }

    public class MtdValue
    {
        public string Name { get; set; }
        public int Index { get; set; }
        public object Value { get; set; }
    }

    public class MtdInterface
    {
        /// <summary>
        /// Built once when the type initializes, so GetInstance always returns the same object;
        /// CreateMtdValue keeps no state and returns a new MtdValue on each call.
        /// </summary>
        private static readonly MtdInterface instance = new MtdInterface();

        public static MtdInterface GetInstance()
        {
            return instance;
        }

        public MtdValue CreateMtdValue(string name, int index, object value)
        {
            return new MtdValue { Name = name, Index = index, Value = value };
        }
    }

    public class DataStruct
    {
    }

    public class ErrorCfg
    {
    }

    public class MtdItem
    {
    }

    public class ViewState
    {
    }

    public enum ModuleState
    {
        Normal
    }

    public enum RUNState
    {
    }
}
