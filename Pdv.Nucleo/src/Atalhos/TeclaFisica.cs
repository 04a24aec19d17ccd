/*
 * Physical keys the shortcut map recognizes; Nenhuma is the default value 0.
 */
namespace Pdv.Nucleo.Atalhos;

public enum TeclaFisica
{
    Nenhuma,
    Escape,
    SetaCima,
    Letra_F,
    F1,
    F2,
    F3,
    F4,
    F5,
    F6,
    F7,
    F8,
    F9,
    F10,
    F11,
    F12
}
