/*
 * Exposes the window's date fields, calendars, client, receipt and list controls as properties
 * that look each one up by name on every access, with nothing cached. The name looked up is the
 * property's own nameof, so renaming a property means renaming the control it was registered
 * under, and the null-forgiving lookup turns a missing control into a null reference at the point
 * of use.
 */
using Avalonia.Controls;

namespace Pdv.App.Views;

/// <summary>
/// Os controles que ImportarConsignadoWindow.Construtor monta em código e registra pelo nome na janela.
/// </summary>
public partial class ImportarConsignadoWindow
{
    private TextBox CampoDataInicial => this.FindControl<TextBox>(nameof(CampoDataInicial))!;
    private TextBox CampoDataFinal => this.FindControl<TextBox>(nameof(CampoDataFinal))!;
    private Button BotaoCalendarioInicial => this.FindControl<Button>(nameof(BotaoCalendarioInicial))!;
    private Button BotaoCalendarioFinal => this.FindControl<Button>(nameof(BotaoCalendarioFinal))!;
    private Calendar CalendarioInicial => this.FindControl<Calendar>(nameof(CalendarioInicial))!;
    private Calendar CalendarioFinal => this.FindControl<Calendar>(nameof(CalendarioFinal))!;
    private Button BotaoCadastrarCliente => this.FindControl<Button>(nameof(BotaoCadastrarCliente))!;
    private AutoCompleteBox CampoCliente => this.FindControl<AutoCompleteBox>(nameof(CampoCliente))!;
    private TextBox CampoCupom => this.FindControl<TextBox>(nameof(CampoCupom))!;
    private CheckBox CampoSemCliente => this.FindControl<CheckBox>(nameof(CampoSemCliente))!;
    private CheckBox MarcarTudo => this.FindControl<CheckBox>(nameof(MarcarTudo))!;
    private ListBox ListaConsignados => this.FindControl<ListBox>(nameof(ListaConsignados))!;
}
