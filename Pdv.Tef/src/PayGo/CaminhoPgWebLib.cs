using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;

namespace Pdv.Tef.PayGo
{
    /// <summary>
    /// Onde a PGWebLib fica e o que ela tem que ser.
    /// </summary>
    public static class CaminhoPgWebLib
    {
        public const string NomeArquivo = "PGWebLib.dll";
        public const ushort MaquinaX64 = 0x8664;
        public const ushort MaquinaX86 = 0x014C;

        /// <summary>A versão mínima aceita da PGWebLib.</summary>
        public static readonly Version VersaoMinima = new(4, 0, 82, 3);

        /// <summary>
        /// O padrão do programa: junto do executável.
        /// </summary>
        public static string Padrao() => Path.Combine(AppContext.BaseDirectory, NomeArquivo);

        /// <summary>
        /// Por que a DLL dada não serve, ou null se serve. Cabeçalho PE puro: nada disso chama a
        /// biblioteca, então a checagem roda antes de carregá-la no processo.
        /// </summary>
        /// <remarks>
        /// O caminho tem de ser absoluto, o arquivo tem de existir e ser um executável do
        /// Windows para a máquina x64.
        /// </remarks>
        public static string? Conferir(string caminho)
        {
            // A bare file name would let Windows search its DLL paths and load another library of
            // the same name.
            if (string.IsNullOrWhiteSpace(caminho) || !Path.IsPathFullyQualified(caminho))
            {
                return $"O caminho da PGWebLib precisa ser absoluto ({caminho}): pelo nome solto o Windows pode carregar outra DLL.";
            }

            if (!File.Exists(caminho))
            {
                return $"A PGWebLib x64 não foi encontrada em {caminho}. Ela vem junto com o PDV: reinstale ou atualize o PDV.";
            }

            var maquina = LerMaquina(caminho);
            if (maquina == null)
            {
                return $"O arquivo {caminho} não é uma PGWebLib válida. Reinstale ou atualize o PDV.";
            }

            // x86 is tested before the general case so the user gets a specific message about a
            // 32-bit library.
            if (maquina == MaquinaX86)
            {
                return $"A PGWebLib em {caminho} é de 32 bits (x86); o PDV precisa da versão x64. Reinstale ou atualize o PDV.";
            }

            if (maquina != MaquinaX64)
            {
                // Any other machine code is shown in hexadecimal, for example 0xAA64.
                return $"A PGWebLib em {caminho} não é x64 (máquina 0x{maquina.Value.ToString("X4", CultureInfo.InvariantCulture)}). Reinstale ou atualize o PDV.";
            }

            return null;
        }

        /// <summary>
        /// A máquina do executável em um arquivo, ou null se não lê como executável do Windows.
        /// "MZ" + o ponteiro do cabeçalho PE no offset 0x3C + "PE\0\0" + o campo Machine.
        /// </summary>
        /// <remarks>
        /// O arquivo é aberto em FileShare.ReadWrite | Delete, para não travar quem mexe nele.
        /// </remarks>
        public static ushort? LerMaquina(string caminho)
        {
            try
            {
                using FileStream stream = new(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                Span<byte> cabecalho = stackalloc byte[64];
                // If fewer than 64 bytes can be read there is no room for the pointer at 0x3C, so
                // the file is not read as an executable.
                if (stream.ReadAtLeast(cabecalho, cabecalho.Length, throwOnEndOfStream: false) != cabecalho.Length
                    || cabecalho[0] != (byte)'M' || cabecalho[1] != (byte)'Z')
                {
                    return null;
                }

                var peOffset = BinaryPrimitives.ReadInt32LittleEndian(cabecalho[0x3C..]);
                // The offset must point past the 64 bytes already read and leave room for the
                // signature plus the 2-byte Machine field.
                if (peOffset < 64 || peOffset > stream.Length - 6)
                {
                    return null;
                }

                stream.Position = peOffset;
                Span<byte> assinatura = stackalloc byte[6]; // "PE\0\0" + 2 bytes do Machine
                if (stream.ReadAtLeast(assinatura, assinatura.Length, throwOnEndOfStream: false) != assinatura.Length
                    || assinatura[0] != (byte)'P' || assinatura[1] != (byte)'E' || assinatura[2] != 0 || assinatura[3] != 0)
                {
                    return null;
                }

                return BinaryPrimitives.ReadUInt16LittleEndian(assinatura[4..]);
            }
            catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Se a versão do arquivo (Major.Minor.Build.Revision) alcança a mínima.
        /// Versão que não lê volta true.
        /// </summary>
        public static bool VersaoSuficiente(string? versaoDoArquivo)
        {
            // A missing version is treated as good enough, so only a version that can be read and
            // is below the minimum gets rejected.
            if (string.IsNullOrWhiteSpace(versaoDoArquivo))
            {
                return true;
            }

            var primeiroTermo = versaoDoArquivo.Trim();
            var aComplementar = primeiroTermo.IndexOf(' ');
            if (aComplementar > 0)
            {
                primeiroTermo = primeiroTermo[..aComplementar];
            }

            var termos = primeiroTermo.Split('.');
            var partes = new int[4];
            for (var i = 0; i < partes.Length; i++)
            {
                if (i >= termos.Length)
                {
                    break;
                }

                // NumberStyles.None rejects signs and spaces; a part that cannot be read makes the
                // result true.
                if (!int.TryParse(termos[i], NumberStyles.None, CultureInfo.InvariantCulture, out partes[i]))
                {
                    return true;
                }
            }

            return new Version(partes[0], partes[1], partes[2], partes[3]) >= VersaoMinima;
        }

        /// <summary>
        /// A raiz da instalação dada a pasta do executável.
        /// </summary>
        /// <remarks>
        /// Se a pasta do executável fica dentro de "versoes", a raiz é a pasta acima dela.
        /// Senão, sobe da pasta do executável até achar o appsettings.Local.json; sem ele, a
        /// própria pasta do executável.
        /// </remarks>
        public static string RaizDaInstalacao(string pastaDoExecutavel)
        {
            var atual = new DirectoryInfo(Path.TrimEndingDirectorySeparator(pastaDoExecutavel));
            // For a layout such as raiz\versoes\1.2\, the folder above "versoes" is returned
            // without looking for the configuration file.
            if (atual.Parent is { } pai && string.Equals(pai.Name, CaminhoPgWebLib.PastaVersoes, StringComparison.OrdinalIgnoreCase) && pai.Parent is { } raiz)
            {
                return raiz.FullName;
            }

            // The search goes up as far as the drive root; the first folder that holds the file is
            // the one returned.
            for (var candidata = atual; candidata != null; candidata = candidata.Parent)
            {
                if (File.Exists(Path.Combine(candidata.FullName, ArquivoConfiguracao)))
                {
                    return candidata.FullName;
                }
            }

            return atual.FullName;
        }

        public const string PastaVersoes = "versoes";
        public const string ArquivoConfiguracao = "appsettings.Local.json";

        /// <summary>A pasta de trabalho da PGWebLib dentro da raiz dada.</summary>
        public static string DiretorioTrabalho(string raiz) => Path.Combine(raiz, "TEF", "PGWeb");

        /// <summary>A pasta de trabalho da PGWebLib na raiz da instalação atual.</summary>
        public static string DiretorioTrabalhoPadrao() => DiretorioTrabalho(RaizDaInstalacao(AppContext.BaseDirectory));
    }
}
