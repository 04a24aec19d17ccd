/*
 * A key together with whether Ctrl is held. Ctrl defaults to false, and equality compares both
 * values.
 */
namespace Pdv.Nucleo.Atalhos;

public readonly record struct TeclaPdv(TeclaFisica Tecla, bool Ctrl = false);
