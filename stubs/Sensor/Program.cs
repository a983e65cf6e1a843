// Stands in for the gas sensor: `Sensor <path> [concentration]`, then type a concentration (%LEL) and Enter.
using System;
using System.Globalization;
using System.Threading;
using PelteTor.Modules.MPS.Sensor;

var sensor = new GasSensor(args[0]);
if (args.Length > 1)
{
    sensor.Conc = float.Parse(args[1], CultureInfo.InvariantCulture);
}
Console.WriteLine($"Gas sensor on {args[0]} at {sensor.Conc} %LEL; type a concentration and Enter.");
string line;
while ((line = Console.ReadLine()) != null)
{
    if (float.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out float conc))
    {
        sensor.Conc = conc;
    }
}
// Without standard input it goes on answering.
Thread.Sleep(Timeout.Infinite);
