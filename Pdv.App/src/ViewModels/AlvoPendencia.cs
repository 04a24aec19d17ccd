/*
 * Holds a target field key and optional item number built by CamposNfeTela.AlvoDe.
 */
namespace Pdv.App.ViewModels;

public sealed record AlvoPendencia(string Campo, int? NItem = null);
