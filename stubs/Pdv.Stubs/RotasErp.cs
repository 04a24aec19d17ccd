// Stand-in route set (to be filled): see the README's list of stand-ins.
namespace Pdv.Stubs;

public static class RotasErp
{
    public static void Mapear(WebApplication app)
    {
    }
}
