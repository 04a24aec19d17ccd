/*
 * Wraps ordem-servico status, warranty term and responsible person in presentation records whose
 * ToString returns the display text, so combo boxes show readable labels; the responsible wrapper
 * also derives a secondary line and initials.
 */
using System;
using System.Collections.Generic;
using Pdv.Nucleo.Venda;

namespace Pdv.App.ViewModels;

/// <summary>Status de domínio com descrição de tela para o combo box.</summary>
public sealed record StatusAmigavel(StatusOrdemServico Status)
{
    public string Descricao => Status.Descricao;
    public override string ToString() => Status.Descricao; // legível no combo box.
}

/// <summary>Termo de garantia como record de apresentação.</summary>
public sealed record TermoGarantiaAmigavel(TermoGarantiaOrdemServico Termo)
{
    public string Descricao => Termo.Descricao;
    public override string ToString() => Termo.Descricao;
}

/// <summary>Responsável visível com nome, complemento (CPF/fantasia) e iniciais.</summary>
public sealed record ResponsavelAmigavel(ResponsavelOrdemServico Responsavel)
{
    public string Nome => Responsavel.Nome;
    public string Complemento
    {
        get
        {
            var partes = new List<string>(2);
            // CPF and fantasia are trimmed first, so whitespace-only values add nothing; fantasia
            // is skipped when it matches the name ignoring case, e.g. CPF " 123 " with fantasia
            // equal to the name yields "CPF 123".
            var cpf  = Responsavel.Cpf.Trim();  if (cpf.Length > 0)  partes.Add("CPF " + cpf);
            var fa = Responsavel.Fantasia.Trim();
            var nome = Responsavel.Nome.Trim();if (fa.Length > 0 && !fa.Equals(nome, StringComparison.OrdinalIgnoreCase))  
                partes.Add(fa);
            return string.Join(" · ", partes);
        }
    }
    /// <summary>
    /// Rebuilds Complemento on every read; empty when neither part qualifies.
    /// </summary>
    public bool TemComplemento => Complemento.Length > 0;
    public string Iniciais
    {
        get
        {
            // Splits only on spaces and drops empty entries, so each part has a first character:
            // "ana maria souza" gives "AS", "ana" gives "A", a blank name gives "?".
            var p = Responsavel.Nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) return "?";
            return p.Length == 1
                ? p[0].Substring(0, 1).ToUpperInvariant()
                : (p[0].Substring(0, 1) + p[^1].Substring(0, 1)).ToUpperInvariant();
        }
    }
    public override string ToString() => Responsavel.Nome;
}
