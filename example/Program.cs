// Plays the host controller's part: `Example <settings file>` runs the module until Enter.
using System;
using System.Threading.Tasks;
using PelteTor.DataDef;
using PelteTor.Modules.MPS;

// SysCtrl is set before Init and Run, so every value the module hands the host is printed.
var module = new MPSModule { SysCtrl = new ConsoleSysCtrl() };
module.Init(args[0], "");
module.Run();
// Polls every 100 ms and prints only readings that differ from the last one printed; two nulls
// compare equal, so nothing prints before the first answer arrives.
_ = Task.Run(async () =>
{
    ResponsePacket.ANSWER last = null;
    while (true)
    {
        var answer = module.mpsequipment.ANSWER;
        if (!MPSEquipment.AreAnswersEqual(answer, last))
        {
            Console.WriteLine($"reading: cycle {answer.CYCLE_COUNT}, {answer.CONC} %LEL, {answer.ID}, {module.mpsequipment.mPSStatus}");
            last = answer;
        }
        await Task.Delay(100);
    }
});
Console.ReadLine();

class ConsoleSysCtrl : ISysCtrl
{
    public void SetData(MtdValue value)
    {
        Console.WriteLine($"{value.Name}[{value.Index}] = {value.Value}");
    }
}
