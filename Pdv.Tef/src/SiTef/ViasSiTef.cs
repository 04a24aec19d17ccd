using System;

namespace Pdv.Tef.SiTef
{
    /// <summary>
    /// Via do cliente e via do estabelecimento de uma resposta.
    /// </summary>
    /// <remarks>
    /// A via do cliente vem no campo 121, a do estabelecimento no campo 122.
    /// </remarks>
    public static class ViasSiTef
    {
        /// <param name="resposta">A resposta já conferida.</param>
        public static Vias Montar(RespostaCliSiTef resposta)
        {
            // Where a field is absent it becomes an empty string, so the copies are never null and
            // Vazias can test length alone.
            ArgumentNullException.ThrowIfNull(resposta);

            // Só o último de cada campo vale.
            return new Vias(
                Cliente: resposta.Ultimo(121) ?? "",
                Estabelecimento: resposta.Ultimo(122) ?? "");
        }

        public readonly record struct Vias(
            string Cliente,
            string Estabelecimento)
        {
            /// <summary>
            /// True only when neither copy has any text.
            /// </summary>
            public bool Vazias => Cliente.Length == 0 && Estabelecimento.Length == 0;
        }
    }
}
