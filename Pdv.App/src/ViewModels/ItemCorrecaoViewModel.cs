using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Fiscal;

namespace Pdv.App.ViewModels;

/// <summary>Um item (&lt;det&gt;) da NFC-e em contingência no modal de correção: as tags
/// CEAN, XPROD, NCM, CEST, CFOP e UCOM viram campos editáveis; o resto do item fica
/// como está.</summary>
public partial class ItemCorrecaoViewModel : ObservableObject
{
    public ItemCorrecaoViewModel(ItemContingencia item)
    {
        // Fields are copied from the item, so edits stay local until Aplicar writes them back;
        // cancelling just means not calling it.
        Item = item;
        CEan = item.CEan;
        XProd = item.XProd;
        Ncm = item.Ncm;
        Cest = item.Cest;
        Cfop = item.Cfop;
        UCom = item.UCom;
    }

    /// <summary>O item do XML (tags intocadas, exceto as seis editáveis).</summary>
    public ItemContingencia Item { get; }

    /// <summary>Número do item (nItem) — só exibição.</summary>
    public string Numero => Item.NItem.ToString(CultureInfo.InvariantCulture);

    /// <summary>Código do produto (cProd) — identificador interno, somente exibição.</summary>
    public string CProd => Item.CProd;

    [ObservableProperty] private string cEan = "";
    [ObservableProperty] private string xProd = "";
    [ObservableProperty] private string ncm = "";
    [ObservableProperty] private string cest = "";
    [ObservableProperty] private string cfop = "";
    [ObservableProperty] private string uCom = "";

    /// <summary>Grava os campos editados no item.</summary>
    public void Aplicar()
    {
        // Values go back as typed, with no trimming or validation; an empty field writes an empty
        // string into the tag.
        Item.CEan = CEan;
        Item.XProd = XProd;
        Item.Ncm = Ncm;
        Item.Cest = Cest;
        Item.Cfop = Cfop;
        Item.UCom = UCom;
    }

    /// <summary>Relê o item para os campos.</summary>
    public void Reler()
    {
        // Throws away unapplied edits by reloading the item's current values, including anything
        // another view has changed.
        CEan = Item.CEan;
        XProd = Item.XProd;
        Ncm = Item.Ncm;
        Cest = Item.Cest;
        Cfop = Item.Cfop;
        UCom = Item.UCom;
    }
}
