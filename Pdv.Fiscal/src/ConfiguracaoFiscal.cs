using Npgsql;

using Pdv.Dados.Conexao;

using System.Data.Common;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Pdv.Fiscal;

/// <summary>
/// O que a emissão da NFC-e precisa saber do caixa: o ambiente (TpAmb), o certificado A1
/// (PFX + senha), o par IdCSC/CSC, o próximo número de cupom e se o caixa pode emitir em
/// contingência. Sai de <see cref="ConfiguracaoFiscalRepositorio"/> e viaja dentro de
/// <see cref="ReservaNumeroFiscal"/>.
/// </summary>
public sealed record ConfiguracaoFiscal(
    int TpAmb,
    byte[] CertificadoPfx,
    string SenhaCertificado,
    string IdCsc,
    string Csc,
    long ProximoNumero,
    bool PermiteContingencia)
{
    /// <summary>true quando a operação é real (TpAmb = 1); qualquer outro valor do campo é
    /// tratado como <b>homologação</b>.</summary>
    public bool Producao => TpAmb == 1;
}
