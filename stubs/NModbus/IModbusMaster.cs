// Stands in for the NModbus package, which NuGet does not serve here: only the type that MPSEquipment declares.
namespace NModbus
{
    public interface IModbusMaster
    {
    }
}
