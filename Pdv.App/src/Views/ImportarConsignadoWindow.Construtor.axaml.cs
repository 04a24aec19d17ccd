/*
 * Builds the import-consignment window's whole control tree in code: a header, a filter panel, a
 * results panel and a footer, all bound to the view model set as DataContext. Sort buttons, the
 * list and action buttons route clicks to handlers of the partial class. Each named control is
 * registered in one NameScope, which is attached to the window and completed at the end of
 * InitializeComponent.
 */
using System;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Pdv.App.ViewModels;
using Pdv.Dados.Repositorios;
using Path = Avalonia.Controls.Shapes.Path;
namespace Pdv.App.Views {
	public partial class ImportarConsignadoWindow : Window {
		const string IconeLupa = "M10.5 4a6.5 6.5 0 1 0 0 13a6.5 6.5 0 0 0 0-13 M15.5 15.5L21 21";
		const string IconeCalendario = "M4 5h16v15H4Z M4 9h16 M8 3v4 M16 3v4 M8 13h3 M13 13h3 M8 16h3";

		public ImportarConsignadoWindow(ImportarConsignadoViewModel viewModel) {
			DataContext = viewModel; InitializeComponent();
			// Tunnel routing lets the window see each key press before the focused control does.
			AddHandler(KeyDownEvent, TratarTeclas, RoutingStrategies.Tunnel);
		}

		/// <summary>
		/// Nomear sets a control's Name and registers it in the local scope, so a name must not be
		/// used twice here.
		/// </summary>
		void InitializeComponent() {
			var escopo = new NameScope();

			T Nomear<T>(T controle, string nome) where T : StyledElement {
				controle.Name = nome;
				escopo.Register(nome, controle);
				return controle;
			}

			TextBlock Rotulo(string texto) => new TextBlock { Classes = { "rotulo" }, Text = texto };

			Path Icone(string dados) => new Path { Data = Geometry.Parse(dados) };

			StackPanel ConteudoAcao(string icone, string texto) => new StackPanel {
				Children = { Icone(icone), new TextBlock { Text = texto } }
			};

			Border TituloSecao(string icone, string texto) => new Border {
				Classes = { "tituloSecao" },
				Child = new StackPanel {
					Orientation = Orientation.Horizontal,
					Spacing = 9,
					Children = {
						new Border { Classes = { "iconeSecao" }, Child = Icone(icone) },
						new TextBlock { Classes = { "secao" }, Text = texto }
					}
				}
			};

			Grid CampoData(string nomeCampo, string caminho, string nomeBotao, string dica, string nomeCalendario) => new Grid {
				Children = {
					Nomear(new TextBox {
						Classes = { "campo" },
						Padding = new Thickness(10, 0, 38, 0),
						[!TextBox.TextProperty] = new Binding(caminho) { Mode = BindingMode.OneWay, StringFormat = "{0:dd/MM/yyyy}" },
						PlaceholderText = "dd/mm/aaaa"
					}, nomeCampo),
					Nomear(new Button {
						Classes = { "calendario" },
						[ToolTip.TipProperty] = dica,
						Flyout = new Flyout {
							Placement = PlacementMode.BottomEdgeAlignedRight,
							Content = Nomear(new Calendar {
								SelectionMode = CalendarSelectionMode.SingleDate,
								IsTodayHighlighted = true
							}, nomeCalendario)
						},
						Content = new Path {
							Width = 17,
							Height = 17,
							Stretch = Stretch.Uniform,
							[!Path.StrokeProperty] = new DynamicResourceExtension("MarcaSecundaria"),
							StrokeThickness = 1.7,
							Data = Geometry.Parse(IconeCalendario)
						}
					}, nomeBotao)
				}
			};

			Button Ordenar(int coluna, string chave, string texto, string? classeExtra = null) {
				var botao = new Button {
					[Grid.ColumnProperty] = coluna,
					Classes = { "ordenar" },
					Tag = chave,
					Content = Rotulo(texto)
				};
				if (classeExtra != null) botao.Classes.Add(classeExtra);
				botao.Click += AoOrdenar;
				return botao;
			}

			Title = "Importação de consignado";
			WindowState = WindowState.Maximized;
			MinWidth = 850;
			MinHeight = 580;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			this[!BackgroundProperty] = new DynamicResourceExtension("PdvFundoDocumento");

			Styles.Add(new StyleInclude(new Uri("avares://Pdv.App/Views/ImportarConsignadoWindow.axaml")) {
				Source = new Uri("avares://Pdv.App/Estilos/EstilosFormulario.axaml")
			});
			Styles.Add(new Style(x => x.OfType<Button>().Class("ordenar")) {
				Setters = {
					new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
					new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
					new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
					new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
					new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
					new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
					new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
					new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
					new Setter(InputElement.FocusableProperty, false)
				}
			});
			Styles.Add(new Style(x => x.OfType<Button>().Class("ordenar").Class(":pointerover").Template().OfType<ContentPresenter>()) {
				Setters = {
					new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("MarcaHover"))
				}
			});
			Styles.Add(new Style(x => x.OfType<Button>().Class("ordenar").Class("direita")) {
				Setters = {
					new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Right)
				}
			});

			var cabecalho = new Border {
				[!Border.BackgroundProperty] = new DynamicResourceExtension("MarcaGradiente"),
				Padding = new Thickness(20, 0),
				Child = new Grid {
					ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
					ColumnSpacing = 12,
					Children = {
						new Border {
							Width = 38,
							Height = 38,
							CornerRadius = new CornerRadius(10),
							Background = new ImmutableSolidColorBrush(0x26FFFFFF),
							VerticalAlignment = VerticalAlignment.Center,
							Child = new Path {
								Width = 22,
								Height = 22,
								Stretch = Stretch.Uniform,
								HorizontalAlignment = HorizontalAlignment.Center,
								VerticalAlignment = VerticalAlignment.Center,
								Stroke = Brushes.White,
								StrokeThickness = 1.8,
								StrokeLineCap = PenLineCap.Round,
								StrokeJoin = PenLineJoin.Round,
								Data = Geometry.Parse("M12 3v12 M7 10l5 5 5-5 M4 15v6h16v-6")
							}
						},
						new StackPanel {
							[Grid.ColumnProperty] = 1,
							VerticalAlignment = VerticalAlignment.Center,
							Spacing = 2,
							Children = {
								new TextBlock {
									Text = "IMPORTAÇÃO DE CONSIGNADO",
									Foreground = Brushes.White,
									FontSize = 15,
									FontWeight = FontWeight.Bold,
									LetterSpacing = 1.2
								},
								new TextBlock {
									Text = "Marque um consignado para editar na tela, ou vários para faturar o saldo de todos numa venda",
									Foreground = new ImmutableSolidColorBrush(0xEAFFFFFF),
									FontSize = 11.5
								}
							}
						},
						new Border {
							[Grid.ColumnProperty] = 2,
							CornerRadius = new CornerRadius(8),
							Background = new ImmutableSolidColorBrush(0x24FFFFFF),
							Padding = new Thickness(12, 6),
							VerticalAlignment = VerticalAlignment.Center,
							Child = new TextBlock {
								Text = "F2",
								Foreground = Brushes.White,
								FontSize = 11,
								FontWeight = FontWeight.Bold
							}
						}
					}
				}
			};

			var cadastrarCliente = Nomear(new Button {
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(6, 0, 0, 0),
				Width = 24,
				Height = 24,
				Padding = new Thickness(0),
				CornerRadius = new CornerRadius(5),
				Cursor = new Cursor(StandardCursorType.Hand),
				Focusable = false,
				[!BackgroundProperty] = new DynamicResourceExtension("PdvSucesso"),
				BorderThickness = new Thickness(0),
				[ToolTip.TipProperty] = "Cadastrar cliente",
				Content = new TextBlock {
					Text = "+",
					FontSize = 15,
					FontWeight = FontWeight.Bold,
					Foreground = Brushes.White,
					VerticalAlignment = VerticalAlignment.Center,
					HorizontalAlignment = HorizontalAlignment.Center,
					Margin = new Thickness(0, -2, 0, 0)
				}
			}, "BotaoCadastrarCliente");
			cadastrarCliente.Click += AoCadastrarCliente;

			var filtroCliente = new StackPanel {
				Spacing = 5,
				[!IsEnabledProperty] = new Binding("PodeFiltrarPorDocumento"),
				Children = {
					Rotulo("CLIENTE"),
					new Panel {
						Children = {
							Nomear(new AutoCompleteBox {
								Classes = { "campo" },
								Padding = new Thickness(36, 0, 10, 0),
								PlaceholderText = "Nome, CPF/CNPJ, fantasia ou telefone…",
								[!AutoCompleteBox.SelectedItemProperty] = new Binding("Cliente") { Mode = BindingMode.TwoWay },
								MinimumPrefixLength = 2,
								ValueMemberBinding = new Binding("Nome"),
								FilterMode = AutoCompleteFilterMode.None,
								ItemTemplate = new FuncDataTemplate<PessoaLinha>((_, _) => CriarModeloCliente())
							}, "CampoCliente"),
							cadastrarCliente
						}
					}
				}
			};

			var buscar = new Button {
				[Grid.ColumnProperty] = 5,
				Classes = { "acao", "confirmar" },
				VerticalAlignment = VerticalAlignment.Bottom,
				MinWidth = 170,
				[!IsEnabledProperty] = new Binding("PodeFiltrar"),
				Content = ConteudoAcao(IconeLupa, "BUSCAR (ENTER)")
			};
			buscar.Click += AoBuscar;

			var limpar = new Button {
				[Grid.ColumnProperty] = 6,
				Classes = { "acao", "secundario" },
				VerticalAlignment = VerticalAlignment.Bottom,
				MinWidth = 200,
				Content = ConteudoAcao("M6 6l12 12 M18 6L6 18", "LIMPAR PESQUISA (F4)")
			};
			limpar.Click += AoLimpar;

			var linhaFiltros = new Grid {
				[Grid.RowProperty] = 1,
				ColumnDefinitions = new ColumnDefinitions("132,132,110,Auto,*,Auto,Auto"),
				ColumnSpacing = 12,
				Children = {
					new StackPanel {
						Spacing = 5,
						[!IsEnabledProperty] = new Binding("PodeFiltrar"),
						Children = {
							Rotulo("PERÍODO · DE"),
							CampoData("CampoDataInicial", "Inicio", "BotaoCalendarioInicial", "Escolher a data inicial", "CalendarioInicial")
						}
					},
					new StackPanel {
						[Grid.ColumnProperty] = 1,
						Spacing = 5,
						[!IsEnabledProperty] = new Binding("PodeFiltrar"),
						Children = {
							Rotulo("ATÉ"),
							CampoData("CampoDataFinal", "Fim", "BotaoCalendarioFinal", "Escolher a data final", "CalendarioFinal")
						}
					},
					new StackPanel {
						[Grid.ColumnProperty] = 2,
						Spacing = 5,
						[!IsEnabledProperty] = new Binding("PodeFiltrar"),
						Children = {
							Rotulo("Nº CUPOM"),
							Nomear(new TextBox {
								Classes = { "campo", "numero" },
								[!TextBox.TextProperty] = new Binding("Cupom") { Mode = BindingMode.TwoWay },
								PlaceholderText = "Nº do cupom"
							}, "CampoCupom")
						}
					},
					new Panel {
						[Grid.ColumnProperty] = 3,
						Height = 42,
						VerticalAlignment = VerticalAlignment.Bottom,
						Children = {
							Nomear(new CheckBox {
								VerticalAlignment = VerticalAlignment.Center,
								MinHeight = 0,
								[!ToggleButton.IsCheckedProperty] = new Binding("SemCliente") { Mode = BindingMode.TwoWay },
								[!IsEnabledProperty] = new Binding("PodeMarcarSemCliente"),
								[ToolTip.TipProperty] = "Lista só os consignados que não têm cliente informado",
								Content = new TextBlock {
									Text = "Apenas sem cliente",
									FontSize = 11.5,
									VerticalAlignment = VerticalAlignment.Center
								}
							}, "CampoSemCliente")
						}
					},
					buscar,
					limpar
				}
			};

			var filtros = new Border {
				Classes = { "painel" },
				[!IsEnabledProperty] = new Binding("!Ocupado"),
				Child = new StackPanel {
					Children = {
						TituloSecao(IconeLupa, "FILTROS DA CONSULTA"),
						new Grid {
							Margin = new Thickness(14, 12),
							RowDefinitions = new RowDefinitions("Auto,Auto"),
							RowSpacing = 10,
							Children = { filtroCliente, linhaFiltros }
						}
					}
				}
			};

			var colunas = new Grid {
				Classes = { "colunas" },
				ColumnDefinitions = new ColumnDefinitions("34,80,52,125,135,*,110,*"),
				ColumnSpacing = 12,
				Margin = new Thickness(14, 0, 32, 0),
				Children = {
					Nomear(new CheckBox {
						IsThreeState = true,
						Focusable = false,
						MinWidth = 0,
						Padding = new Thickness(0),
						VerticalAlignment = VerticalAlignment.Center,
						[ToolTip.TipProperty] = "Marcar / desmarcar todos os consignados da grade",
						[!ToggleButton.IsCheckedProperty] = new Binding("MarcacaoGeral") { Mode = BindingMode.TwoWay },
						[!IsEnabledProperty] = new Binding("TemLinhas")
					}, "MarcarTudo"),
					Ordenar(1, "cupom", "Nº CUPOM"),
					Ordenar(2, "caixa", "CAIXA"),
					Ordenar(3, "data", "DATA"),
					Ordenar(4, "cpf", "CPF / CNPJ"),
					Ordenar(5, "cliente", "CLIENTE"),
					Ordenar(6, "total", "VALOR TOTAL", "direita"),
					Ordenar(7, "obs", "OBSERVAÇÃO")
				}
			};
			colunas.Loaded += AoCarregarColunas;

			var lista = Nomear(new ListBox {
				Classes = { "grade" },
				Focusable = true,
				[!ItemsControl.ItemsSourceProperty] = new Binding("Consignados"),
				[!SelectingItemsControl.SelectedItemProperty] = new Binding("Atual") { Mode = BindingMode.TwoWay },
				[!IsEnabledProperty] = new Binding("!Ocupado"),
				ItemTemplate = new FuncDataTemplate<LinhaConsignadoImportar>((_, _) => CriarModeloLinhaConsignado())
			}, "ListaConsignados");
			lista.DoubleTapped += AoDuploClique;

			var resultados = new Border {
				[Grid.RowProperty] = 1,
				Classes = { "painel" },
				Child = new Grid {
					RowDefinitions = new RowDefinitions("Auto,Auto,36,*"),
					Children = {
						TituloSecao("M6 3h12v18H6Z M9 8h6 M9 12h6 M9 16h4", "CONSIGNADOS ENCONTRADOS"),
						new Border {
							[Grid.RowProperty] = 1,
							[!IsVisibleProperty] = new Binding("TemAviso"),
							[!Border.BackgroundProperty] = new DynamicResourceExtension("PdvAtencaoFundo"),
							Padding = new Thickness(14, 7),
							Child = new TextBlock {
								[!TextBlock.TextProperty] = new Binding("Aviso"),
								[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PdvAtencaoTexto"),
								FontSize = 11.5,
								FontWeight = FontWeight.SemiBold,
								TextWrapping = TextWrapping.Wrap
							}
						},
						new Border {
							[Grid.RowProperty] = 2,
							[!Border.BackgroundProperty] = new DynamicResourceExtension("PdvCabecalhoGrade"),
							[!Border.BorderBrushProperty] = new DynamicResourceExtension("PdvBorda"),
							BorderThickness = new Thickness(0, 1, 0, 1),
							Child = colunas
						},
						new Grid {
							[Grid.RowProperty] = 3,
							Children = {
								lista,
								new StackPanel {
									[!IsVisibleProperty] = new Binding("SemResultados"),
									HorizontalAlignment = HorizontalAlignment.Center,
									VerticalAlignment = VerticalAlignment.Center,
									Spacing = 10,
									Children = {
										new Border {
											Width = 58,
											Height = 58,
											CornerRadius = new CornerRadius(29),
											[!Border.BackgroundProperty] = new DynamicResourceExtension("MarcaSuave"),
											Child = new Path {
												Width = 26,
												Height = 26,
												Stretch = Stretch.Uniform,
												HorizontalAlignment = HorizontalAlignment.Center,
												VerticalAlignment = VerticalAlignment.Center,
												[!Path.StrokeProperty] = new DynamicResourceExtension("MarcaSecundaria"),
												StrokeThickness = 1.7,
												StrokeLineCap = PenLineCap.Round,
												Data = Geometry.Parse(IconeLupa)
											}
										},
										new TextBlock {
											Text = "Nenhum consignado na grade",
											FontSize = 15,
											FontWeight = FontWeight.SemiBold,
											HorizontalAlignment = HorizontalAlignment.Center
										},
										new TextBlock {
											Text = "Informe os filtros e pressione ENTER na data final, ou clique em Buscar.",
											FontSize = 11.5,
											[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PdvRotulo"),
											HorizontalAlignment = HorizontalAlignment.Center
										}
									}
								},
								new StackPanel {
									[!IsVisibleProperty] = new Binding("Ocupado"),
									HorizontalAlignment = HorizontalAlignment.Center,
									VerticalAlignment = VerticalAlignment.Center,
									Spacing = 12,
									Children = {
										new Path {
											Classes = { "girando" },
											Data = Geometry.Parse("M12 2a10 10 0 0 1 10 10"),
											[!Path.StrokeProperty] = new DynamicResourceExtension("MarcaSecundaria"),
											StrokeThickness = 2.4,
											StrokeLineCap = PenLineCap.Round,
											Stretch = Stretch.Uniform,
											Width = 26,
											Height = 26,
											HorizontalAlignment = HorizontalAlignment.Center
										},
										new TextBlock {
											Text = "Consultando os consignados no ERP…",
											FontSize = 12,
											[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PdvRotulo")
										}
									}
								}
							}
						}
					}
				}
			};

			var corpo = new Grid {
				[Grid.RowProperty] = 1,
				Margin = new Thickness(16, 14),
				RowDefinitions = new RowDefinitions("Auto,*"),
				RowSpacing = 12,
				Children = { filtros, resultados }
			};

			var voltar = new Button {
				Classes = { "acao", "voltar" },
				Content = ConteudoAcao("M19 12H5 M12 19l-7-7 7-7", "VOLTAR (ESC)")
			};
			voltar.Click += AoVoltar;

			var confirmar = new Button {
				[Grid.ColumnProperty] = 2,
				Classes = { "acao", "confirmar" },
				Height = 48,
				MinWidth = 200,
				[!IsEnabledProperty] = new Binding("!Ocupado"),
				Content = ConteudoAcao("M5 12l5 5L20 7", "CONFIRMAR (F10)")
			};
			confirmar.Click += AoConfirmar;

			var rodape = new Border {
				[Grid.RowProperty] = 2,
				[!Border.BackgroundProperty] = new DynamicResourceExtension("PdvPainel"),
				[!Border.BorderBrushProperty] = new DynamicResourceExtension("PdvBorda"),
				BorderThickness = new Thickness(0, 1, 0, 0),
				Padding = new Thickness(18, 10),
				Child = new Grid {
					ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
					ColumnSpacing = 16,
					Children = {
						voltar,
						new StackPanel {
							[Grid.ColumnProperty] = 1,
							Orientation = Orientation.Horizontal,
							Spacing = 14,
							VerticalAlignment = VerticalAlignment.Center,
							Children = {
								new TextBlock {
									[!TextBlock.TextProperty] = new Binding("Situacao"),
									FontSize = 11.5,
									[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PdvRotulo"),
									VerticalAlignment = VerticalAlignment.Center
								},
								new Border {
									[!Border.BackgroundProperty] = new DynamicResourceExtension("MarcaSuave"),
									CornerRadius = new CornerRadius(6),
									Padding = new Thickness(9, 3),
									VerticalAlignment = VerticalAlignment.Center,
									[!IsVisibleProperty] = new Binding("TemLinhas"),
									Child = new TextBlock {
										[!TextBlock.TextProperty] = new Binding("SelecaoTexto"),
										FontSize = 11.5,
										FontWeight = FontWeight.SemiBold,
										[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MarcaSecundaria")
									}
								},
								new TextBlock {
									[!TextBlock.TextProperty] = new Binding("TotalSelecionadoTexto"),
									FontSize = 12.5,
									FontWeight = FontWeight.Bold,
									VerticalAlignment = VerticalAlignment.Center,
									[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PdvTotalNumero"),
									[!IsVisibleProperty] = new Binding("TemLinhas")
								}
							}
						},
						confirmar
					}
				}
			};

			Content = new Grid {
				RowDefinitions = new RowDefinitions("62,*,72"),
				Children = { cabecalho, corpo, rodape }
			};

			NameScope.SetNameScope(this, escopo);
			escopo.Complete();
		}

		/// <summary>A customer of the list: the name, and the CPF/CNPJ under it.</summary>
		static Control CriarModeloCliente() => new StackPanel {
			Margin = new Thickness(0, 3),
			Spacing = 2,
			Children = {
				new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding("Nome") },
				new TextBlock {
					FontSize = 10.5,
					[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PdvRotulo"),
					[!TextBlock.TextProperty] = new Binding("Cpf")
				}
			}
		};

		/// <summary>A consignment of the grid, in the columns of the header: the mark, then the
		/// fields the header sorts by.</summary>
		Control CriarModeloLinhaConsignado() {
			// Each binding path starts with "Consignado.", so the row item exposes its fields
			// through that property.
			TextBlock Coluna(int coluna, string caminho, string? formato = null) => new TextBlock {
				[Grid.ColumnProperty] = coluna,
				VerticalAlignment = VerticalAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis,
				[!TextBlock.TextProperty] = new Binding("Consignado." + caminho) { StringFormat = formato }
			};
			// These widths copy the header grid's column definitions, so rows line up under the
			// header only while both stay the same.
			var colunas = new Grid {
				Classes = { "colunas" },
				ColumnDefinitions = new ColumnDefinitions("34,80,52,125,135,*,110,*"),
				ColumnSpacing = 12,
				Children = {
					new CheckBox {
						Focusable = false,
						MinWidth = 0,
						Padding = new Thickness(0),
						VerticalAlignment = VerticalAlignment.Center,
						[!ToggleButton.IsCheckedProperty] = new Binding("Selecionado") { Mode = BindingMode.TwoWay }
					},
					Coluna(1, "NumOrcamento"),
					Coluna(2, "NumCaixa"),
					Coluna(3, "DataOrcamento", "{0:dd/MM/yyyy}"),
					Coluna(4, "CpfCliente"),
					Coluna(5, "NomeCliente"),
					Coluna(6, "ValTotal", "{0:N2}"),
					Coluna(7, "Observacao")
				}
			};
			// Child 6 is the value-total column (the checkbox is child 0); right alignment matches
			// the header's "direita" button.
			colunas.Children[6].HorizontalAlignment = HorizontalAlignment.Right;
			colunas.Loaded += AoCarregarColunas;
			return colunas;
		}
	}
}
