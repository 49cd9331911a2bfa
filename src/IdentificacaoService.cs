/*
 * Turns text into barcode images and saves them as PNG files. Both public generators return null
 * for blank input, trim the text and pass it to a shared renderer. That renderer draws the symbol
 * with ZXing and wraps the raw pixels in a frozen WPF bitmap. The two content builders produce the
 * multi-line text for those codes, using "-" for any missing field, and a generated bitmap can
 * then go to the PNG writer.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace Transportadora_1
{
    public static class IdentificacaoService
    {
        /// <summary>
        /// Returns null instead of throwing for null, empty or whitespace-only content, so callers
        /// must check the result before showing or saving it.
        /// </summary>
        public static BitmapSource GerarQRCode(string conteudo, int largura = 260, int altura = 260, int margem = 1)
        {
            if (string.IsNullOrWhiteSpace(conteudo))
                return null;

            return GerarImagem(
                BarcodeFormat.QR_CODE,
                conteudo.Trim(),
                largura,
                altura,
                margem);
        }

        public static BitmapSource GerarCode128(string conteudo, int largura = 620, int altura = 150, int margem = 8)
        {
            if (string.IsNullOrWhiteSpace(conteudo))
                return null;

            return GerarImagem(
                BarcodeFormat.CODE_128,
                conteudo.Trim(),
                largura,
                altura,
                margem);
        }

        /// <summary>
        /// Each field is trimmed, or replaced by "-" when blank. For guide "12", an empty TRK,
        /// client " Loja 3 " and no date, the lines are GUIA: 12, TRK: -, CLIENTE: Loja 3 and DATA:
        /// -.
        /// </summary>
        public static string CriarConteudoGuia(string numeroGuia, string trk, string cliente, DateTime? dataCarga)
        {
            return
                "LOGISIMPLE\n" +
                "GUIA: " + Valor(numeroGuia) + "\n" +
                "TRK: " + Valor(trk) + "\n" +
                "CLIENTE: " + Valor(cliente) + "\n" +
                "DATA: " + (dataCarga.HasValue ? dataCarga.Value.ToString("dd/MM/yyyy") : "-");
        }

        public static string CriarConteudoCliente(string trk, string cliente, string nif)
        {
            return
                "LOGISIMPLE\n" +
                "TRK: " + Valor(trk) + "\n" +
                "CLIENTE: " + Valor(cliente) + "\n" +
                "NIF: " + Valor(nif);
        }

        /// <summary>
        /// Fails before touching the disk when there is no image or the path is blank. It creates
        /// the folder part of the path when needed, and FileMode.Create overwrites any existing
        /// file.
        /// </summary>
        public static void GuardarPng(BitmapSource imagem, string caminho)
        {
            if (imagem == null)
                throw new InvalidOperationException("A imagem ainda não foi gerada.");

            if (string.IsNullOrWhiteSpace(caminho))
                throw new ArgumentException("Indique o caminho do ficheiro.", nameof(caminho));

            string pasta = Path.GetDirectoryName(caminho);
            if (!string.IsNullOrWhiteSpace(pasta))
                Directory.CreateDirectory(pasta);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(imagem));

            using (FileStream stream = new FileStream(caminho, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
            }
        }

        private static BitmapSource GerarImagem(BarcodeFormat formato, string conteudo, int largura, int altura, int margem)
        {
            EncodingOptions opcoes;

            // Only the QR options carry a character set, and UTF-8 keeps accented letters intact.
            // PureBarcode asks ZXing to draw just the symbol, without printed text.
            if (formato == BarcodeFormat.QR_CODE)
            {
                opcoes = new QrCodeEncodingOptions
                {
                    Width = largura,
                    Height = altura,
                    Margin = margem,
                    CharacterSet = "UTF-8",
                    PureBarcode = true
                };
            }
            else
            {
                opcoes = new EncodingOptions
                {
                    Width = largura,
                    Height = altura,
                    Margin = margem,
                    PureBarcode = true
                };
            }

            BarcodeWriterPixelData escritor = new BarcodeWriterPixelData
            {
                Format = formato,
                Options = opcoes
            };

            ZXing.Rendering.PixelData pixeis = escritor.Write(conteudo);

            // ZXing's pixel data is 32-bit BGRA, so each row is width times 4 bytes. The size is
            // read from the result rather than the requested values, because the result matches
            // the buffer.
            BitmapSource imagem = BitmapSource.Create(
                pixeis.Width,
                pixeis.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                pixeis.Pixels,
                pixeis.Width * 4);

            // Freezing makes the bitmap read-only, so any thread can use it.
            imagem.Freeze();
            return imagem;
        }

        private static string Valor(string texto)
        {
            return string.IsNullOrWhiteSpace(texto) ? "-" : texto.Trim();
        }
    }
}
