/*
 * Holds the core library's name as a compile-time constant.
 */
namespace Pdv.Nucleo;

public static class NucleoInfo
{
    public const string Nome = "Pdv.Nucleo";
}
