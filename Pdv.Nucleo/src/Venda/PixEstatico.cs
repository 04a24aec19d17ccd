using System.Globalization;

namespace Pdv.Nucleo.Venda;

// Geração do payload do Pix EMV (TLV com CRC16-CCITT), usado pelo PIX para
// o cliente escanear QR Code na tela do pagamento.
//
// Campos montados conforme o BR Code (Banco Central): 00 (Payload Format
// Indicator), 26 (Merchant Account Info), 52 (MCC), 53 (Currency 986 = BRL),
// 54 (Valor), 58 (Country), 59 (Beneficiário), 60 (Cidade), 62 (TxId), 63 (CRC).
public static class PixEstatico
{
    // Monta o payload EMV completo para exibição no QR Code. A chave PIX vai dentro
    // do tag 26; o CRC é calculado sobre tudo até o "6304" e acrescentado no fim.
    public static string Payload(string chavePix, string beneficiario, string cidade, string codTransferencia, decimal valor)
    {
        // Invariant culture keeps a dot decimal separator, so 12.5 becomes "12.50".
        string cv = valor.ToString("0.00", CultureInfo.InvariantCulture);
        string ct = "BR";

        // Every field is an id, a two-digit length and the value; this nested block becomes the
        // value of tag 26.
        string mai = "00" + "14" + "BR.GOV.BCB.PIX"
                   + "01" + chavePix.Length.ToString("00") + chavePix;

        string add = "05" + codTransferencia.Length.ToString("00") + codTransferencia;

        string semCrc = "000201"
                   + "26" + mai.Length.ToString() + mai
                   + "52" + "04" + "0000"
                   + "53" + "03"  + "986"
                   + "54" + cv.Length.ToString("00") + cv
                   + "58" + ct.Length.ToString("00") + ct
                   + "59" + beneficiario.Length.ToString("00") + beneficiario
                   + "60" + cidade.Length.ToString("00") + cidade
                   + "62" + add.Length.ToString("00") + add
                   + "6304";

        // The CRC covers the text including the "6304" id and length, then four uppercase hex
        // digits are appended.
        string crc = Crc16Ccitt(semCrc).ToString("X4");
        return semCrc + crc;
    }

    // Polinomio 0x1021 (CRC-16/CCITT-FALSE), init 0xFFFF.
    public static ushort Crc16Ccitt(string texto)
    {
        const ushort polynomial = 0x1021;
        const ushort initial = 0xFFFF;
        ushort crc = initial;

        foreach (char c in texto)
        {
            // Only the low byte of each char is used, fed most significant bit first.
            byte b = (byte)c;
            for (int i = 0; i < 8; i++)
            {
                bool bit = ((b >> (7 - i)) & 1) == 1;
                bool crcBit = ((crc >> 15) & 1) == 1;
                crc <<= 1;
                if (crcBit ^ bit)
                    crc ^= polynomial;
            }
        }
        return (ushort)(crc & 0xFFFF);
    }
}
