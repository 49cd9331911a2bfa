/*
 * Turns a list of shipping labels into one PDF with a 100 x 150 mm page per label, saved under the
 * user's documents folder with a timestamped name and then opened in the default viewer. Gerar
 * checks the list, builds the path, opens one iTextSharp document on a file stream and calls
 * AdicionarEtiqueta for each item. That method stacks tables from top to bottom: a header with a
 * QR code, a separator, recipient and sender blocks, a two-by-two grid, the goods, the barcode,
 * the code text and a footer. The small Criar helpers build styled cells and paragraphs, and
 * ValorOuTraco prints a dash for any blank value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Transportadora_1
{
    /// <summary>
    /// Plain data for one label page. Null Peso, Volume and DataExpedicao print as a dash, and
    /// NumeroVolume with TotalVolumes gives the "n / total" count.
    /// </summary>
    public class EtiquetaMercadoria
    {
        public string Codigo { get; set; }
        public string TRK { get; set; }
        public string Pedido { get; set; }
        public string Guia { get; set; }
        public string Cliente { get; set; }
        public string Expedidor { get; set; }
        public string MoradaExpedidor { get; set; }
        public string Destinatario { get; set; }
        public string MoradaDestinatario { get; set; }
        public string Descricao { get; set; }
        public string TipoEmbalagem { get; set; }
        public decimal? Peso { get; set; }
        public decimal? Volume { get; set; }
        public string Notas { get; set; }
        public int NumeroVolume { get; set; }
        public int TotalVolumes { get; set; }
        public DateTime? DataExpedicao { get; set; }
        public string JanelaHoraria { get; set; }
    }

    public static class ExportarEtiquetasPDF
    {
        /// <summary>
        /// A null or empty list shows a warning and writes nothing. Exceptions raised inside the
        /// try, from writing the PDF onward, are shown in a message box instead of reaching the
        /// caller.
        /// </summary>
        public static void Gerar(IList<EtiquetaMercadoria> etiquetas, string nomeFicheiro)
        {
            if (etiquetas == null || etiquetas.Count == 0)
            {
                MessageBox.Show("Não existem etiquetas para imprimir.", "Etiquetas de Mercadoria", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string caminhoPdf = CriarCaminhoAutomatico(nomeFicheiro);

            try
            {
                // iTextSharp measures in points at 72 per inch, so 100 x 150 mm becomes about
                // 283.5 x 425.2 points.
                float largura = iTextSharp.text.Utilities.MillimetersToPoints(100f);
                float altura = iTextSharp.text.Utilities.MillimetersToPoints(150f);
                Rectangle tamanhoEtiqueta = new Rectangle(largura, altura);

                using (FileStream stream = new FileStream(caminhoPdf, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Margins of 2.5 mm on every side, about 7.1 points each, leave roughly 95 x
                    // 145 mm for content.
                    Document documento = new Document(
                        tamanhoEtiqueta,
                        iTextSharp.text.Utilities.MillimetersToPoints(2.5f),
                        iTextSharp.text.Utilities.MillimetersToPoints(2.5f),
                        iTextSharp.text.Utilities.MillimetersToPoints(2.5f),
                        iTextSharp.text.Utilities.MillimetersToPoints(2.5f));

                    // The writer is bound to the stream before Open so that everything added
                    // afterwards is written to the file.
                    PdfWriter.GetInstance(documento, stream);
                    documento.Open();

                    for (int linha = 0; linha < etiquetas.Count; linha++)
                    {
                        // NewPage is called before every label except the first, so each label
                        // starts on its own page.
                        if (linha > 0) documento.NewPage();
                        AdicionarEtiqueta(documento, etiquetas[linha]);
                    }

                    // Close runs inside the using block, so the document finishes writing before
                    // the stream is disposed.
                    documento.Close();
                }

                MessageBox.Show(etiquetas.Count + " etiqueta(s) criada(s) em formato 100 x 150 mm.", "Etiquetas de Mercadoria", MessageBoxButton.OK, MessageBoxImage.Information);
                // Preview runs after the success message; a PDF that no program can open is
                // reported there, not by the catch below.
                AbrirPreVisualizacao(caminhoPdf);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível criar o PDF das etiquetas.\n\n" + ex.Message, "Etiquetas de Mercadoria", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Appends one label to the current page. The order of the Add calls here is the order
        /// printed, from top to bottom.
        /// </summary>
        private static void AdicionarEtiqueta(Document documento, EtiquetaMercadoria etiqueta)
        {
            PdfPTable cabecalho = new PdfPTable(2);
            cabecalho.WidthPercentage = 100;
            cabecalho.KeepTogether = true;
            // Relative widths give 68% of the row to the identity text and 32% to the QR code.
            cabecalho.SetWidths(new float[] { 68, 32 });

            PdfPCell celulaIdentidade = CriarCelulaSemBorda();
            Paragraph logi = new Paragraph();
            logi.Add(new Chunk("LOGI", FontFactory.GetFont("Helvetica-Bold", 16f, new BaseColor(234, 88, 12))));
            logi.Add(new Chunk("SIMPLE", FontFactory.GetFont("Helvetica-Bold", 16f, new BaseColor(37, 99, 235))));
            celulaIdentidade.AddElement(logi);
            celulaIdentidade.AddElement(CriarLinha("TRK", etiqueta.TRK, 7.2f));
            celulaIdentidade.AddElement(CriarLinha("Pedido", etiqueta.Pedido, 7.2f));
            celulaIdentidade.AddElement(CriarLinha("Guia", etiqueta.Guia, 7.2f));
            cabecalho.AddCell(celulaIdentidade);

            PdfPCell celulaQr = CriarCelulaSemBorda();
            // The QR text comes from CriarConteudoQr. The bitmap is rendered at 260 x 260 pixels
            // and then scaled down to fit within 22 mm.
            BitmapSource qr = IdentificacaoService.GerarQRCode(CriarConteudoQr(etiqueta), 260, 260, 1);
            Image imagemQr = ConverterImagem(qr);
            // A null bitmap produces no image, but the cell is still added, empty, so the
            // two-column header row stays complete.
            if (imagemQr != null)
            {
                imagemQr.ScaleToFit(iTextSharp.text.Utilities.MillimetersToPoints(22f), iTextSharp.text.Utilities.MillimetersToPoints(22f));
                imagemQr.Alignment = Element.ALIGN_RIGHT;
                celulaQr.AddElement(imagemQr);
            }
            cabecalho.AddCell(celulaQr);
            documento.Add(cabecalho);

            AdicionarSeparador(documento);

            AdicionarBloco(documento, "DESTINATÁRIO", etiqueta.Destinatario, etiqueta.MoradaDestinatario, 9.5f);
            AdicionarBloco(documento, "EXPEDIDOR", etiqueta.Expedidor, etiqueta.MoradaExpedidor, 7.2f);

            PdfPTable grelha = new PdfPTable(2);
            grelha.WidthPercentage = 100;
            grelha.KeepTogether = true;
            grelha.SetWidths(new float[] { 50, 50 });
            // Prints, for example, "2 / 5" for the second of five volumes.
            grelha.AddCell(CriarCampo("VOLUME", etiqueta.NumeroVolume + " / " + etiqueta.TotalVolumes, 10f));
            grelha.AddCell(CriarCampo("EMBALAGEM", etiqueta.TipoEmbalagem, 10f));
            // Keeps up to three decimals and drops trailing zeros, using the current culture's
            // separator: 12.500 prints as 12.5 kg and 3 prints as 3 kg. A null weight prints "-".
            grelha.AddCell(CriarCampo("PESO", etiqueta.Peso.HasValue ? etiqueta.Peso.Value.ToString("0.###") + " kg" : "-", 10f));
            // Keeps up to four decimals and drops trailing zeros, so 0.25000 prints as 0.25.
            grelha.AddCell(CriarCampo("VOLUME M³", etiqueta.Volume.HasValue ? etiqueta.Volume.Value.ToString("0.####") : "-", 10f));
            documento.Add(grelha);

            PdfPTable merc = new PdfPTable(1);
            merc.WidthPercentage = 100;
            merc.KeepTogether = true;
            merc.SpacingBefore = 2f;
            PdfPCell celulaMerc = new PdfPCell();
            celulaMerc.Padding = 3f;
            celulaMerc.BorderColor = new BaseColor(90, 90, 90);
            celulaMerc.AddElement(CriarTitulo("MERCADORIA"));
            celulaMerc.AddElement(new Paragraph(ValorOuTraco(etiqueta.Descricao), FontFactory.GetFont("Helvetica-Bold", 8.5f)));
            // Notes appear only when they are not blank; they are trimmed and prefixed with
            // "Notas: ".
            if (!string.IsNullOrWhiteSpace(etiqueta.Notas))
            {
                celulaMerc.AddElement(new Paragraph("Notas: " + etiqueta.Notas.Trim(), FontFactory.GetFont("Helvetica", 7f)));
            }
            merc.AddCell(celulaMerc);
            documento.Add(merc);

            // The 720 x 150 pixel bitmap is scaled to fit 88 x 14 mm while keeping its aspect
            // ratio. Its ratio of 4.8 is narrower than the box's 6.29, so height limits it and it
            // ends up about 67.2 x 14 mm.
            BitmapSource barcode = IdentificacaoService.GerarCode128(etiqueta.Codigo, 720, 150, 8);
            Image imagemBarcode = ConverterImagem(barcode);
            if (imagemBarcode != null)
            {
                imagemBarcode.ScaleToFit(iTextSharp.text.Utilities.MillimetersToPoints(88f), iTextSharp.text.Utilities.MillimetersToPoints(14f));
                imagemBarcode.Alignment = Element.ALIGN_CENTER;
                imagemBarcode.SpacingBefore = 2f;
                documento.Add(imagemBarcode);
            }

            // The code is printed as text under the barcode, and it is printed even when no
            // barcode image was produced.
            Paragraph codigo = new Paragraph(etiqueta.Codigo, FontFactory.GetFont("Helvetica-Bold", 7f));
            codigo.Alignment = Element.ALIGN_CENTER;
            codigo.SpacingAfter = 2f;
            documento.Add(codigo);

            PdfPTable rodape = new PdfPTable(2);
            rodape.WidthPercentage = 100;
            rodape.KeepTogether = true;
            rodape.SetWidths(new float[] { 55, 45 });
            // The shipping date prints as day/month/year, or "-" when it is null.
            rodape.AddCell(CriarCampo("DATA DE EXPEDIÇÃO", etiqueta.DataExpedicao.HasValue ? etiqueta.DataExpedicao.Value.ToString("dd/MM/yyyy") : "-", 8.5f));
            rodape.AddCell(CriarCampo("JANELA HORÁRIA", etiqueta.JanelaHoraria, 7.5f));
            documento.Add(rodape);
        }

        /// <summary>
        /// Builds a full-width bordered box with one cell: a grey title, the name in bold at the
        /// given size, then the address at 7.2 pt, with blanks shown as "-". Leading is the size
        /// plus 1.5, so a 9.5 pt name gets 11 pt lines.
        /// </summary>
        private static void AdicionarBloco(Document documento, string titulo, string nome, string morada, float tamanhoNome)
        {
            PdfPTable tabela = new PdfPTable(1);
            tabela.WidthPercentage = 100;
            tabela.SpacingAfter = 2f;
            PdfPCell celula = new PdfPCell();
            celula.Padding = 3f;
            celula.BorderColor = new BaseColor(90, 90, 90);
            celula.AddElement(CriarTitulo(titulo));

            Paragraph pNome = new Paragraph(ValorOuTraco(nome), FontFactory.GetFont("Helvetica-Bold", tamanhoNome));
            pNome.Leading = tamanhoNome + 1.5f;
            celula.AddElement(pNome);

            Paragraph pMorada = new Paragraph(ValorOuTraco(morada), FontFactory.GetFont("Helvetica", 7.2f));
            pMorada.Leading = 8f;
            celula.AddElement(pMorada);

            tabela.AddCell(celula);
            documento.Add(tabela);
        }

        /// <summary>
        /// Uses the same layout as AdicionarBloco but returns the cell, so the caller places it in
        /// a grid. A 10 pt value gets 11.5 pt leading.
        /// </summary>
        private static PdfPCell CriarCampo(string titulo, string valor, float tamanho)
        {
            PdfPCell celula = new PdfPCell();
            celula.Padding = 3f;
            celula.BorderColor = new BaseColor(90, 90, 90);
            celula.AddElement(CriarTitulo(titulo));

            Paragraph texto = new Paragraph(ValorOuTraco(valor), FontFactory.GetFont("Helvetica-Bold", tamanho));
            texto.Leading = tamanho + 1.5f;
            celula.AddElement(texto);
            return celula;
        }

        private static Paragraph CriarTitulo(string texto)
        {
            Paragraph titulo = new Paragraph(texto, FontFactory.GetFont("Helvetica-Bold", 6.2f, new BaseColor(70, 70, 70)));
            titulo.SpacingAfter = 1f;
            return titulo;
        }

        /// <summary>
        /// Puts a bold "title: " and the value in regular weight in one paragraph. At 7.2 pt the
        /// leading is 8 pt.
        /// </summary>
        private static Paragraph CriarLinha(string titulo, string valor, float tamanho)
        {
            Paragraph paragrafo = new Paragraph();
            paragrafo.Leading = tamanho + 0.8f;
            paragrafo.Add(new Chunk(titulo + ": ", FontFactory.GetFont("Helvetica-Bold", tamanho)));
            paragrafo.Add(new Chunk(ValorOuTraco(valor), FontFactory.GetFont("Helvetica", tamanho)));
            return paragrafo;
        }

        /// <summary>
        /// Draws a thin full-width colored bar as a one-cell table. The cell holds a single space,
        /// and its fixed 1.2 pt height sets the bar's thickness.
        /// </summary>
        private static void AdicionarSeparador(Document documento)
        {
            PdfPTable separador = new PdfPTable(1);
            separador.WidthPercentage = 100;
            separador.SpacingAfter = 2f;
            PdfPCell celula = new PdfPCell(new Phrase(" "));
            celula.FixedHeight = 1.2f;
            celula.BackgroundColor = new BaseColor(37, 99, 235);
            celula.Border = Rectangle.NO_BORDER;
            separador.AddCell(celula);
            documento.Add(separador);
        }

        private static PdfPCell CriarCelulaSemBorda()
        {
            return new PdfPCell { Border = Rectangle.NO_BORDER, Padding = 1f };
        }

        /// <summary>
        /// Encodes the WPF bitmap to PNG in memory and passes the bytes to iTextSharp. A null input
        /// returns null, and callers then skip the image.
        /// </summary>
        private static Image ConverterImagem(BitmapSource imagem)
        {
            if (imagem == null) return null;
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(imagem));
            using (MemoryStream memoria = new MemoryStream())
            {
                encoder.Save(memoria);
                return Image.GetInstance(memoria.ToArray());
            }
        }

        /// <summary>
        /// Builds fixed labels separated by "\n". A null field concatenates as empty text, so the
        /// QR still encodes every label line.
        /// </summary>
        private static string CriarConteudoQr(EtiquetaMercadoria etiqueta)
        {
            return "CALLETRO\nCODIGO: " + etiqueta.Codigo +
                "\nTRK: " + etiqueta.TRK +
                "\nPEDIDO: " + etiqueta.Pedido +
                "\nGUIA: " + etiqueta.Guia +
                "\nDESTINATARIO: " + etiqueta.Destinatario +
                "\nVOLUME: " + etiqueta.NumeroVolume + "/" + etiqueta.TotalVolumes;
        }

        /// <summary>
        /// CreateDirectory builds the folder tree if it is missing and does nothing when it already
        /// exists. The timestamp goes down to milliseconds, so exports made within the same second
        /// still get different names.
        /// </summary>
        private static string CriarCaminhoAutomatico(string nomeFicheiro)
        {
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CALLETRO", "PDF", "Etiquetas");
            Directory.CreateDirectory(pasta);
            string nome = LimparNomeFicheiro(nomeFicheiro) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".pdf";
            return Path.Combine(pasta, nome);
        }

        /// <summary>
        /// A missing file returns silently. A Win32Exception, such as when no program is associated
        /// with PDF, becomes an information message that shows where the file was saved.
        /// </summary>
        private static void AbrirPreVisualizacao(string caminhoPdf)
        {
            if (string.IsNullOrWhiteSpace(caminhoPdf) || !File.Exists(caminhoPdf)) return;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = caminhoPdf, UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show("O PDF foi guardado em:\n" + caminhoPdf + "\n\nNão existe um programa para o abrir.", "Etiquetas de Mercadoria", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Blank input falls back to "Etiquetas", and each invalid file-name character becomes "_",
        /// so "A/B" becomes "A_B".
        /// </summary>
        private static string LimparNomeFicheiro(string texto)
        {
            string limpo = string.IsNullOrWhiteSpace(texto) ? "Etiquetas" : texto.Trim();
            foreach (char invalido in Path.GetInvalidFileNameChars()) limpo = limpo.Replace(invalido, '_');
            return limpo;
        }

        /// <summary>
        /// A null or blank value becomes "-", and any other value is trimmed.
        /// </summary>
        private static string ValorOuTraco(string valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? "-" : valor.Trim();
        }
    }
}
