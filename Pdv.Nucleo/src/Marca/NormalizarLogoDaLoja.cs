/*
 * Turns raw logo bytes into new bytes, given a maximum side length.
 */
namespace Pdv.Nucleo.Marca;

public delegate byte[] NormalizarLogoDaLoja(byte[] bytes, int ladoMaximo);
