/*
 * Builds PDF documents from WPF data with iTextSharp: a generic landscape report from a grid's
 * DataView, a simple guide, a detailed portrait transport guide and a landscape route sheet. Each
 * public entry point runs the same sequence: build a timestamped path under the user's documents
 * folder, open a FileStream and an iText Document, add sections through private helpers, close the
 * document, write an audit entry, show a confirmation and pass the file to the system viewer.
 * Every public path wraps that sequence in a try/catch that reports failures in one error dialog.
 * The class has no fields, so helpers share no state. Most text goes through ValorOuTraco, so
 * blank values print as a dash.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Image = iTextSharp.text.Image;

namespace Transportadora_1
{
    /// <summary>
    /// Static and without fields, so each export call is independent of earlier ones.
    /// </summary>
    public class ExportarPDF
    {
        /// <summary>
        /// Uses the same module name that RegistarAuditoria falls back to for a blank one, so this
        /// overload and a call with an empty module audit the same way.
        /// </summary>
        public static void Gerar(DataGrid grid, string titulo)
        {
            Gerar(grid, titulo, "Auditoria");
        }

        /// <summary>
        /// All work for the generic report, including the empty-grid check and error handling,
        /// happens in GerarRelatorioNormal.
        /// </summary>
        public static void Gerar(DataGrid grid, string titulo, string moduloAuditoria)
        {
            GerarRelatorioNormal(grid, titulo, moduloAuditoria);
        }

        /// <summary>
        /// Produces a portrait A4 guide from whatever DataView the grid is bound to, with a header
        /// carrying client, tracking code, guide number, QR code and barcode. Either image may be
        /// null: the header then shows placeholder text instead of the QR code and leaves out the
        /// barcode.
        /// </summary>
        public static void GerarGuia(DataGrid grid, string titulo, string moduloAuditoria,
                                     string numeroGuia, string trk, string cliente,
                                     BitmapSource qrCode, BitmapSource codigoBarras)
        {
            try
            {
                DataView dataView = ObterDataView(grid);

                // A grid not bound to a DataView also counts as empty, so no file is written and
                // no audit entry is made.
                if (dataView == null || dataView.Count == 0)
                {
                    MostrarSemDados();
                    return;
                }

                string caminhoPdf = CriarCaminhoAutomatico(titulo, "Guias de Transporte");

                // Document.Close writes the final PDF structure to this stream, so it has to run
                // before the using block disposes the FileStream. FileShare.None keeps other
                // processes from opening the file while it is being written.
                using (FileStream fs = new FileStream(caminhoPdf, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Margins are in points (1/72 inch), in the order left, right, top, bottom.
                    Document doc = new Document(PageSize.A4, 28, 28, 24, 24);
                    // The writer has to be attached before Open, and iText accepts Add calls only
                    // between Open and Close.
                    PdfWriter.GetInstance(doc, fs);
                    doc.Open();

                    AdicionarCabecalhoGuia(doc, titulo, numeroGuia, trk, cliente, qrCode, codigoBarras);
                    AdicionarInformacaoGeracao(doc, dataView.Count);
                    // Passing true selects the guide styling: a 28/72 width split when the view
                    // has exactly two columns, larger padding and light striping on alternate
                    // rows.
                    AdicionarTabela(doc, dataView, true);

                    doc.Close();
                }

                // Auditing, the message and the preview come after the using block, so the file is
                // complete and released before it is logged or opened.
                RegistarAuditoria(moduloAuditoria, dataView.Count, caminhoPdf, "Guia com QR Code e código de barras");

                MessageBox.Show($"Guia exportada com sucesso!\n\nTRK, QR Code e código de barras incluídos.\nRegistos exportados: {dataView.Count}",
                                "Exportar PDF", MessageBoxButton.OK, MessageBoxImage.Information);
                // AbrirPreVisualizacao handles only a missing viewer itself. Any other exception
                // it raises lands in the catch below.
                AbrirPreVisualizacao(caminhoPdf);
            }
            catch (Exception ex)
            {
                // Failures in path creation, file access, iText or the audit call all end here and
                // are reported in a dialog instead of propagating to the caller.
                MostrarErro(ex);
            }
        }

        /// <summary>
        /// Builds the detailed portrait transport guide from explicit values instead of a grid.
        /// Unlike GerarGuia it has no empty check: a null or empty goods table still produces a PDF
        /// with a placeholder row and zero totals, and the audit count is then 0.
        /// </summary>
        public static void GerarGuiaModelo(string titulo,
            string moduloAuditoria,
            string numeroGuia,
            string servico,
            string rota,
            string referencia,
            string portesCobranca,
            string trk,
            string remetente,
            string nifRemetente,
            string moradaRemetente,
            string telefoneRemetente,
            string destinatario,
            string nifDestinatario,
            string moradaDestinatario,
            string telefoneDestinatario,
            string localCarga,
            DateTime? dataCarga,
            string localDescarga,
            DateTime? dataDescarga,
            string observacoes,
            DataTable mercadorias,
            BitmapSource qrCode,
            BitmapSource codigoBarras)
        {
            try
            {
                string caminhoPdf = CriarCaminhoAutomatico(titulo, "Guias de Transporte");

                using (FileStream fs = new FileStream(caminhoPdf, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Slightly narrower margins than the simple guide leave more room for the
                    // nine-column goods table.
                    Document doc = new Document(PageSize.A4, 24, 24, 22, 22);
                    PdfWriter.GetInstance(doc, fs);
                    doc.Open();

                    AdicionarCabecalhoGuiaModelo(doc, numeroGuia, servico, rota, referencia,
                                                 portesCobranca, trk, qrCode, codigoBarras);

                    AdicionarRemetenteDestinatario(doc,
                        remetente, nifRemetente, moradaRemetente, telefoneRemetente,
                        destinatario, nifDestinatario, moradaDestinatario, telefoneDestinatario);

                    AdicionarCargaDescarga(doc,
                        localCarga, dataCarga,
                        localDescarga, dataDescarga);

                    // The three totals are filled as out parameters while the goods table is
                    // built. The totals section therefore has to come after
                    // AdicionarMercadoriasGuiaModelo.
                    decimal quantidadeTotal;
                    decimal pesoTotal;
                    decimal volumeTotal;

                    AdicionarMercadoriasGuiaModelo(doc, mercadorias,
                        out quantidadeTotal,
                        out pesoTotal,
                        out volumeTotal);

                    AdicionarTotaisGuiaModelo(doc,
                        quantidadeTotal,
                        pesoTotal,
                        volumeTotal);

                    // Observations are printed, trimmed, only when they contain non-whitespace
                    // text. Otherwise the section is skipped entirely instead of showing a dash.
                    if (!string.IsNullOrWhiteSpace(observacoes))
                    {
                        Paragraph obs = new Paragraph(
                            "Observações: " + observacoes.Trim(),
                            FontFactory.GetFont("Helvetica", 8));
                        obs.SpacingBefore = 7;
                        doc.Add(obs);
                    }

                    // The footer is added after the totals and observations, so its reserved blank
                    // area and signature boxes always end the document.
                    AdicionarRodapeGuiaModelo(doc);

                    doc.Close();
                }

                // The audit count is the number of goods rows, or 0 when the table is null.
                RegistarAuditoria(
                    moduloAuditoria,
                    mercadorias == null ? 0 : mercadorias.Rows.Count,
                    caminhoPdf,
                    "Guia de Transporte em modelo profissional");

                MessageBox.Show(
                    "Guia de Transporte exportada com sucesso!\n\n" +
                    "O PDF inclui QR Code, código de barras, mercadorias, totais e áreas de assinatura.",
                    "Guia de Transporte",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                AbrirPreVisualizacao(caminhoPdf);
            }
            catch (Exception ex)
            {
                MostrarErro(ex);
            }
        }

        /// <summary>
        /// Lays out a 45/55 two-column header. The left cell holds a fixed sender-company block;
        /// the right cell holds a nested barcode/QR row, the guide number and a 2×2 grid of service
        /// fields. A thin grey rule follows, with 8 points of space below it.
        /// </summary>
        private static void AdicionarCabecalhoGuiaModelo(Document doc,
            string numeroGuia,
            string servico,
            string rota,
            string referencia,
            string portesCobranca,
            string trk,
            BitmapSource qrCode,
            BitmapSource codigoBarras)
        {
            PdfPTable cabecalho = new PdfPTable(2);
            cabecalho.WidthPercentage = 100;
            cabecalho.SetWidths(new float[] { 45f, 55f });

            PdfPCell celulaEsquerda = CriarCelulaSemBorda();

            // Two chunks in one paragraph give a two-colour wordmark on a single line.
            Paragraph calletro = new Paragraph();
            calletro.Add(new Chunk("TRANS",
                FontFactory.GetFont("Helvetica-Bold", 23, new BaseColor(234, 88, 12))));
            calletro.Add(new Chunk("ROTA",
                FontFactory.GetFont("Helvetica-Bold", 23, new BaseColor(37, 99, 235))));
            calletro.SpacingAfter = 4;
            celulaEsquerda.AddElement(calletro);

            // The company lines are fixed text. The bool only chooses bold for the identifying
            // lines and regular weight for the contact lines.
            celulaEsquerda.AddElement(CriarParagrafoCompacto("NIF: 500000000", true));
            celulaEsquerda.AddElement(CriarParagrafoCompacto("Rua Exemplo 1", true));
            celulaEsquerda.AddElement(CriarParagrafoCompacto("1000-000 Localidade", true));
            celulaEsquerda.AddElement(CriarParagrafoCompacto("Telef.: (+351) 200 000 000", false));
            celulaEsquerda.AddElement(CriarParagrafoCompacto("E-mail: geral@calletro.example", false));
            celulaEsquerda.AddElement(CriarParagrafoCompacto("calletro.example", true));

            cabecalho.AddCell(celulaEsquerda);

            PdfPCell celulaDireita = CriarCelulaSemBorda();

            // This nested table splits the right cell 78/22 between the barcode and the QR code.
            PdfPTable topoDireito = new PdfPTable(2);
            topoDireito.WidthPercentage = 100;
            topoDireito.SetWidths(new float[] { 78f, 22f });

            PdfPCell codigoBarrasCell = CriarCelulaSemBorda();
            Image barras = ConverterImagem(codigoBarras);

            // A missing image leaves its cell empty, but the cell is still added, so the nested
            // table keeps its two cells per row.
            if (barras != null)
            {
                // ScaleToFit keeps the aspect ratio. A 500×100 barcode becomes 175×35 (limited by
                // height), while a 1000×100 one becomes 250×25 (limited by width).
                barras.ScaleToFit(250f, 35f);
                barras.Alignment = Element.ALIGN_CENTER;
                codigoBarrasCell.AddElement(barras);
            }

            PdfPCell qrCell = CriarCelulaSemBorda();
            Image qr = ConverterImagem(qrCode);

            if (qr != null)
            {
                // The QR code is limited to a 58-point square and pushed to the right edge of its
                // narrow cell.
                qr.ScaleToFit(58f, 58f);
                qr.Alignment = Element.ALIGN_RIGHT;
                qrCell.AddElement(qr);
            }

            topoDireito.AddCell(codigoBarrasCell);
            topoDireito.AddCell(qrCell);

            celulaDireita.AddElement(topoDireito);

            Paragraph num = new Paragraph(
                "Guia Transporte N.º " + ValorOuTraco(numeroGuia),
                FontFactory.GetFont("Helvetica-Bold", 13));
            num.Alignment = Element.ALIGN_CENTER;
            num.SpacingAfter = 7;
            celulaDireita.AddElement(num);

            // The four AdicionarCampoCaixa calls fill exactly two rows of this two-column table.
            // iText does not render an unfinished row, so an odd number of fields would drop the
            // last one.
            PdfPTable info = new PdfPTable(2);
            info.WidthPercentage = 100;
            info.SetWidths(new float[] { 50f, 50f });

            AdicionarCampoCaixa(info, "Serviço", servico);
            AdicionarCampoCaixa(info, "Rota", rota);
            // Reference and tracking code share one box, and each shows a dash when blank. For
            // example, an empty reference with TRK "AB1" prints "- / AB1".
            AdicionarCampoCaixa(info, "Referência / TRK", ValorOuTraco(referencia) + " / " + ValorOuTraco(trk));
            AdicionarCampoCaixa(info, "Portes/Cobrança", portesCobranca);

            celulaDireita.AddElement(info);
            cabecalho.AddCell(celulaDireita);

            doc.Add(cabecalho);
            // The rule separates the header from the party blocks with 8 points of space after it.
            AdicionarLinhaSeparadora(doc, 8);
        }

        /// <summary>
        /// Places the sender and recipient blocks side by side in a 50/50 table; each block draws
        /// only a bottom border.
        /// </summary>
        private static void AdicionarRemetenteDestinatario(Document doc,
            string remetente,
            string nifRemetente,
            string moradaRemetente,
            string telefoneRemetente,
            string destinatario,
            string nifDestinatario,
            string moradaDestinatario,
            string telefoneDestinatario)
        {
            PdfPTable tabela = new PdfPTable(2);
            tabela.WidthPercentage = 100;
            tabela.SetWidths(new float[] { 50f, 50f });
            tabela.AddCell(CriarBlocoEntidade("Remetente", remetente, nifRemetente,
                                              moradaRemetente, telefoneRemetente));
            tabela.AddCell(CriarBlocoEntidade("Destinatário", destinatario, nifDestinatario,
                                              moradaDestinatario, telefoneDestinatario));
            tabela.SpacingAfter = 8;
            doc.Add(tabela);
        }

        /// <summary>
        /// Uses the same two-block layout for the loading and unloading places, with 10 points of
        /// space after instead of 8.
        /// </summary>
        private static void AdicionarCargaDescarga(Document doc,
            string localCarga,
            DateTime? dataCarga,
            string localDescarga,
            DateTime? dataDescarga)
        {
            PdfPTable tabela = new PdfPTable(2);
            tabela.WidthPercentage = 100;
            tabela.SetWidths(new float[] { 50f, 50f });

            tabela.AddCell(CriarBlocoLocal("Local Carga", localCarga, dataCarga));
            tabela.AddCell(CriarBlocoLocal("Local Descarga", localDescarga, dataDescarga));

            tabela.SpacingAfter = 10;
            doc.Add(tabela);
        }

        /// <summary>
        /// Writes the goods table and sums quantity, weight and volume in one pass over the rows.
        /// The out totals start at zero, so an empty or null table still returns defined values.
        /// </summary>
        private static void AdicionarMercadoriasGuiaModelo(Document doc,
            DataTable mercadorias,
            out decimal quantidadeTotal,
            out decimal pesoTotal,
            out decimal volumeTotal)
        {
            quantidadeTotal = 0;
            pesoTotal = 0;
            volumeTotal = 0;

            // colunas holds the DataTable column names read from each row, and titulos holds the
            // matching header labels. Both arrays must keep the same length and order, and
            // SetWidths needs the same count (nine values summing to 100).
            string[] colunas = {
                "Quantidade",
                "Embalagem",
                "Descricao",
                "Peso",
                "Comprimento",
                "Largura",
                "Altura",
                "Volume",
                "Notas"
            };

            string[] titulos = {
                "Qtd.",
                "Emb.",
                "Descrição",
                "Peso",
                "Compr.",
                "Larg.",
                "Altura",
                "Volume",
                "Notas"
            };

            PdfPTable tabela = new PdfPTable(colunas.Length);
            tabela.WidthPercentage = 100;
            // HeaderRows = 1 repeats the dark header row on every page the table spans.
            tabela.HeaderRows = 1;
            tabela.SetWidths(new float[] {
                6f, 10f, 26f, 8f, 9f, 8f, 8f, 9f, 16f
            });

            foreach (string titulo in titulos)
            {
                PdfPCell cell = new PdfPCell(new Phrase(titulo,
                    FontFactory.GetFont("Helvetica-Bold", 7.5f, BaseColor.White)));

                cell.BackgroundColor = new BaseColor(45, 45, 45);
                cell.HorizontalAlignment = Element.ALIGN_CENTER;
                cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                cell.Padding = 4;
                cell.BorderColor = BaseColor.White;
                tabela.AddCell(cell);
            }

            // Empty input becomes a single cell spanning all nine columns, which completes the row
            // so iText prints it.
            if (mercadorias == null || mercadorias.Rows.Count == 0)
            {
                PdfPCell vazio = new PdfPCell(new Phrase(
                    "Sem mercadorias registadas.",
                    FontFactory.GetFont("Helvetica", 8)));

                vazio.Colspan = colunas.Length;
                vazio.HorizontalAlignment = Element.ALIGN_CENTER;
                vazio.Padding = 10;
                tabela.AddCell(vazio);
            }
            else
            {
                foreach (DataRow linha in mercadorias.Rows)
                {
                    // Totals are added before any formatting. A missing column, DBNull or text
                    // that doesn't parse adds 0, so quantities "2", "abc" and "3" total 5.
                    quantidadeTotal += ObterDecimalTabela(linha, "Quantidade");
                    pesoTotal += ObterDecimalTabela(linha, "Peso");
                    volumeTotal += ObterDecimalTabela(linha, "Volume");

                    foreach (string coluna in colunas)
                    {
                        // Each cell is formatted on its own: numeric columns lose trailing zeros,
                        // text columns are trimmed, and blanks show as a dash.
                        string valor = FormatarValorMercadoria(linha, coluna);

                        PdfPCell cell = new PdfPCell(new Phrase(valor,
                            FontFactory.GetFont("Helvetica", 7.2f)));

                        cell.Padding = 3.5f;
                        cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                        cell.BorderColor = new BaseColor(180, 180, 180);

                        // Only the three text columns keep the default left alignment; every
                        // numeric column is centred.
                        if (coluna != "Descricao" && coluna != "Notas" && coluna != "Embalagem")
                        {
                            cell.HorizontalAlignment = Element.ALIGN_CENTER;
                        }

                        tabela.AddCell(cell);
                    }
                }
            }

            doc.Add(tabela);
        }

        /// <summary>
        /// Three totals in a three-column table make exactly one row. The quantity total is the one
        /// labelled as total volumes.
        /// </summary>
        private static void AdicionarTotaisGuiaModelo(Document doc,
            decimal quantidadeTotal,
            decimal pesoTotal,
            decimal volumeTotal)
        {
            PdfPTable tabela = new PdfPTable(3);
            tabela.WidthPercentage = 100;
            tabela.SpacingBefore = 10;

            AdicionarTotal(tabela, "Volumes Totais", quantidadeTotal);
            AdicionarTotal(tabela, "Peso Total", pesoTotal);
            AdicionarTotal(tabela, "Total volumétrico", volumeTotal);

            doc.Add(tabela);
        }

        /// <summary>
        /// Footer order: a 150-point empty borderless block as free space, the fixed fuel-price and
        /// packaging note, a row of three signature boxes, then a short processed-by-computer line.
        /// </summary>
        private static void AdicionarRodapeGuiaModelo(Document doc)
        {
            PdfPTable areaObs = new PdfPTable(1);
            areaObs.WidthPercentage = 100;

            PdfPCell obs = CriarCelulaSemBorda();
            // FixedHeight reserves the space even though the cell has no content.
            obs.FixedHeight = 150;
            areaObs.AddCell(obs);

            doc.Add(areaObs);

            Paragraph ref1 = new Paragraph(
                "Preço ref. combustível: 1,37€/Litro (N.º 4, art. 4-A, DL 239/2003 de 4/10, alterado pelo DL 145/2008 de 28/07). Material embalado não conferido.",
                FontFactory.GetFont("Helvetica", 6.8f));

            ref1.Alignment = Element.ALIGN_CENTER;
            ref1.SpacingAfter = 7;
            doc.Add(ref1);

            // Relative widths of 33/34/33 give the middle box the extra unit, so the three sum to
            // 100.
            PdfPTable assinaturas = new PdfPTable(3);
            assinaturas.WidthPercentage = 100;
            assinaturas.SetWidths(new float[] { 33f, 34f, 33f });

            assinaturas.AddCell(CriarCaixaAssinatura(
                "Expedidor", "Assinatura, Data e Hora de Carga"));

            assinaturas.AddCell(CriarCaixaAssinatura(
                "Transportador", "Assinatura Transportador"));

            assinaturas.AddCell(CriarCaixaAssinatura(
                "Destinatário", "Assinatura, Data e Hora de Entrega"));

            doc.Add(assinaturas);

            Paragraph pc = new Paragraph(
                "Processado por computador.",
                FontFactory.GetFont("Helvetica", 7.5f));

            pc.SpacingBefore = 6;
            doc.Add(pc);
        }

        /// <summary>
        /// Builds one party block: the title and NIF on the first line, then the name and address
        /// in bold, then the phone number. Name and address go through CriarParagrafoCompacto, so
        /// blank values print as a dash.
        /// </summary>
        private static PdfPCell CriarBlocoEntidade(string titulo,
            string nome,
            string nif,
            string morada,
            string telefone)
        {
            PdfPCell bloco = new PdfPCell();
            bloco.Border = PdfPCell.BOTTOM_BORDER;
            bloco.BorderColor = new BaseColor(170, 170, 170);
            bloco.Padding = 8;

            Paragraph linha1 = new Paragraph();

            linha1.Add(new Chunk(
                titulo,
                FontFactory.GetFont("Helvetica", 8)));

            // The run of spaces pushes the NIF to the right on the same line. Its position depends
            // on the title's width and the font, not on an alignment setting.
            linha1.Add(new Chunk(
                "                                      NIF " +
                ValorOuTraco(nif),
                FontFactory.GetFont("Helvetica", 7.5f)));

            bloco.AddElement(linha1);
            bloco.AddElement(CriarParagrafoCompacto(nome, true));
            bloco.AddElement(CriarParagrafoCompacto(morada, true));
            bloco.AddElement(CriarParagrafoCompacto(
                "Tlf.: " + ValorOuTraco(telefone), false));

            return bloco;
        }

        /// <summary>
        /// Stacks the title, the place in bold, and the date as yyyy-MM-dd, or a dash when the
        /// nullable date has no value.
        /// </summary>
        private static PdfPCell CriarBlocoLocal(string titulo,
            string local,
            DateTime? data)
        {
            PdfPCell bloco = new PdfPCell();
            bloco.Border = PdfPCell.BOTTOM_BORDER;
            bloco.BorderColor = new BaseColor(170, 170, 170);
            bloco.Padding = 8;

            bloco.AddElement(CriarParagrafoCompacto(titulo, false));
            bloco.AddElement(CriarParagrafoCompacto(local, true));
            bloco.AddElement(CriarParagrafoCompacto(
                "DATA: " +
                (data.HasValue
                    ? data.Value.ToString("yyyy-MM-dd")
                    : "-"),
                false));

            return bloco;
        }

        /// <summary>
        /// Builds a boxed cell with the label above the value. Both lines use regular weight, and a
        /// blank value prints as a dash.
        /// </summary>
        private static void AdicionarCampoCaixa(PdfPTable tabela,
            string titulo,
            string valor)
        {
            PdfPCell c = new PdfPCell();
            c.Padding = 5;
            c.BorderColor = new BaseColor(80, 80, 80);

            c.AddElement(CriarParagrafoCompacto(titulo, false));
            c.AddElement(CriarParagrafoCompacto(valor, false));

            tabela.AddCell(c);
        }

        /// <summary>
        /// Builds a box with a fixed height of 68 points. The leading newline in the second
        /// paragraph leaves a gap above the printed signature line and its caption.
        /// </summary>
        private static PdfPCell CriarCaixaAssinatura(string titulo,
            string legenda)
        {
            PdfPCell c = new PdfPCell();
            c.Padding = 7;
            c.FixedHeight = 68;
            c.HorizontalAlignment = Element.ALIGN_CENTER;
            c.BorderColor = new BaseColor(205, 205, 205);

            Paragraph p1 = new Paragraph(titulo,
                FontFactory.GetFont("Helvetica", 7.5f));
            p1.Alignment = Element.ALIGN_CENTER;

            c.AddElement(p1);

            Paragraph p2 = new Paragraph(
                "\n______________________________\n" +
                legenda,
                FontFactory.GetFont("Helvetica", 6.8f));
            p2.Alignment = Element.ALIGN_CENTER;

            c.AddElement(p2);

            return c;
        }

        /// <summary>
        /// Formats the value with "0.####": 12.50 prints as 12.5, 0 prints as 0, and 1.23456 rounds
        /// to 1.2346.
        /// </summary>
        private static void AdicionarTotal(PdfPTable tabela,
            string titulo,
            decimal valor)
        {
            PdfPCell c = new PdfPCell(new Phrase(
                titulo + ": " + valor.ToString("0.####"),
                FontFactory.GetFont("Helvetica", 9.5f)));

            c.Border = PdfPCell.BOTTOM_BORDER;
            c.BorderColor = new BaseColor(110, 110, 110);
            c.PaddingBottom = 5;

            tabela.AddCell(c);
        }

        /// <summary>
        /// Shared borderless cell with 4 points of padding, used wherever a layout cell must not
        /// draw lines.
        /// </summary>
        private static PdfPCell CriarCelulaSemBorda()
        {
            return new PdfPCell
            {
                Border = PdfPCell.NO_BORDER,
                Padding = 4
            };
        }

        /// <summary>
        /// A tight leading of 9.5 for an 8.2-point font keeps stacked lines compact. The text shows
        /// as a dash when blank and is trimmed otherwise.
        /// </summary>
        private static Paragraph CriarParagrafoCompacto(string texto,
            bool negrito)
        {
            Paragraph p = new Paragraph(
                ValorOuTraco(texto),
                FontFactory.GetFont(
                    negrito ? "Helvetica-Bold" : "Helvetica",
                    8.2f));

            p.Leading = 9.5f;
            p.SpacingAfter = 0;

            return p;
        }

        /// <summary>
        /// Draws a horizontal rule as a one-cell table whose 1-point-high grey background is the
        /// line. espacoDepois sets the gap below it.
        /// </summary>
        private static void AdicionarLinhaSeparadora(Document doc,
            float espacoDepois)
        {
            PdfPTable tabela = new PdfPTable(1);
            tabela.WidthPercentage = 100;

            PdfPCell cell = new PdfPCell(new Phrase(" "));
            cell.FixedHeight = 1;
            cell.BackgroundColor = new BaseColor(150, 150, 150);
            cell.Border = PdfPCell.NO_BORDER;

            tabela.AddCell(cell);
            tabela.SpacingAfter = espacoDepois;

            doc.Add(tabela);
        }

        /// <summary>
        /// Returns 0 for a null row, a column the table lacks, DBNull, or text that
        /// decimal.TryParse rejects. Parsing uses the current culture, so the decimal separator
        /// follows the machine's settings.
        /// </summary>
        private static decimal ObterDecimalTabela(DataRow linha,
            string coluna)
        {
            if (linha == null ||
                !linha.Table.Columns.Contains(coluna) ||
                linha[coluna] == DBNull.Value)
            {
                return 0;
            }

            decimal valor;

            return decimal.TryParse(
                Convert.ToString(linha[coluna]),
                out valor)
                    ? valor
                    : 0;
        }

        /// <summary>
        /// Numeric columns are parsed and reformatted with "0.####", so "3.500" becomes 3.5 under a
        /// culture that uses a dot. A value that doesn't parse falls through and is printed as
        /// trimmed text.
        /// </summary>
        private static string FormatarValorMercadoria(DataRow linha,
            string coluna)
        {
            if (linha == null ||
                !linha.Table.Columns.Contains(coluna) ||
                linha[coluna] == DBNull.Value)
            {
                return "-";
            }

            if (coluna == "Quantidade" ||
                coluna == "Peso" ||
                coluna == "Comprimento" ||
                coluna == "Largura" ||
                coluna == "Altura" ||
                coluna == "Volume")
            {
                decimal numero;

                if (decimal.TryParse(
                    Convert.ToString(linha[coluna]),
                    out numero))
                {
                    return numero.ToString("0.####");
                }
            }

            return ValorOuTraco(
                Convert.ToString(linha[coluna]));
        }

        // =========================
        // FOLHA DE ROTA
        // =========================

        public static void GerarRota(
            string titulo,
            string moduloAuditoria,
            string codigoRota,
            string motorista,
            string ajudante,
            string veiculo,
            DateTime? dataRota,
            string estado,
            string observacoes,
            DataTable pedidos,
            BitmapSource qrCode,
            BitmapSource codigoBarras)
        {
            try
            {
                // Builds the landscape A4 route sheet: a header with title, a four-column summary
                // and the QR code, then the barcode, the route code, the order list, optional
                // observations and three signature lines. Like GerarGuiaModelo it has no empty
                // check; a null orders table prints a placeholder and is audited as 0.
                string caminhoPdf = CriarCaminhoAutomatico(titulo, "Folhas de Rota");

                using (FileStream fs = new FileStream(caminhoPdf, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Rotate swaps A4's width and height for landscape, which gives room for the
                    // eight-column orders table.
                    Document doc = new Document(PageSize.A4.Rotate(), 24, 24, 20, 20);
                    PdfWriter.GetInstance(doc, fs);
                    doc.Open();

                    PdfPTable cabecalhoTabela = new PdfPTable(2);
                    cabecalhoTabela.WidthPercentage = 100;
                    cabecalhoTabela.SetWidths(new float[] { 76f, 24f });

                    PdfPCell esq = new PdfPCell();
                    esq.Border = PdfPCell.NO_BORDER;
                    esq.Padding = 4;

                    Paragraph logo = new Paragraph("CALLETRO", FontFactory.GetFont("Helvetica-Bold", 20));
                    logo.SpacingAfter = 5;
                    esq.AddElement(logo);

                    Paragraph tit = new Paragraph(ValorOuTraco(titulo), FontFactory.GetFont("Helvetica-Bold", 15));
                    tit.SpacingAfter = 10;
                    esq.AddElement(tit);

                    // Six label/value pairs of two cells each make twelve cells, exactly three
                    // rows of this four-column table.
                    PdfPTable resumo = new PdfPTable(4);
                    resumo.WidthPercentage = 100;
                    resumo.SetWidths(new float[] { 15, 35, 15, 35 });

                    AdicionarCelulaResumo(resumo, "Código", codigoRota);
                    // The date is printed day-first, as dd/MM/yyyy, and a missing date shows a
                    // dash.
                    AdicionarCelulaResumo(resumo, "Data", dataRota.HasValue ? dataRota.Value.ToString("dd/MM/yyyy") : "-");
                    AdicionarCelulaResumo(resumo, "Motorista", motorista);
                    AdicionarCelulaResumo(resumo, "Ajudante", ajudante);
                    AdicionarCelulaResumo(resumo, "Veículo", veiculo);
                    AdicionarCelulaResumo(resumo, "Estado", estado);

                    esq.AddElement(resumo);
                    cabecalhoTabela.AddCell(esq);

                    PdfPCell dir = new PdfPCell();
                    dir.Border = PdfPCell.NO_BORDER;
                    dir.HorizontalAlignment = Element.ALIGN_RIGHT;
                    dir.VerticalAlignment = Element.ALIGN_TOP;

                    // A missing QR code leaves the right cell empty, with no placeholder text.
                    Image qr = ConverterImagem(qrCode);
                    if (qr != null)
                    {
                        qr.ScaleToFit(70, 70);
                        qr.Alignment = Element.ALIGN_RIGHT;
                        dir.AddElement(qr);
                    }

                    cabecalhoTabela.AddCell(dir);
                    doc.Add(cabecalhoTabela);

                    Image barras = ConverterImagem(codigoBarras);
                    if (barras != null)
                    {
                        barras.ScaleToFit(250, 35);
                        barras.Alignment = Element.ALIGN_CENTER;
                        doc.Add(barras);
                    }

                    Paragraph numeroCodigoRota = new Paragraph(ValorOuTraco(codigoRota), FontFactory.GetFont("Helvetica-Bold", 10));
                    numeroCodigoRota.Alignment = Element.ALIGN_CENTER;
                    numeroCodigoRota.SpacingAfter = 8;
                    doc.Add(numeroCodigoRota);

                    // The count in the heading is the row count of the orders table, or 0 when the
                    // table is null.
                    Paragraph listaTitulo = new Paragraph("Pedidos da rota (" + (pedidos == null ? 0 : pedidos.Rows.Count) + ")", FontFactory.GetFont("Helvetica-Bold", 12));
                    listaTitulo.SpacingAfter = 6;
                    doc.Add(listaTitulo);

                    AdicionarTabelaPedidosRota(doc, pedidos);

                    if (!string.IsNullOrWhiteSpace(observacoes))
                    {
                        Paragraph obs = new Paragraph("Observações: " + observacoes.Trim(), FontFactory.GetFont("Helvetica", 9));
                        obs.SpacingBefore = 8;
                        obs.SpacingAfter = 10;
                        doc.Add(obs);
                    }

                    // The three signature cells fill the single row of this table.
                    PdfPTable assinaturas = new PdfPTable(3);
                    assinaturas.WidthPercentage = 100;
                    assinaturas.SpacingBefore = 18;

                    AdicionarAssinatura(assinaturas, "Motorista");
                    AdicionarAssinatura(assinaturas, "Responsável de armazém");
                    AdicionarAssinatura(assinaturas, "Conferência final");

                    doc.Add(assinaturas);

                    doc.Close();
                }

                RegistarAuditoria(moduloAuditoria, pedidos == null ? 0 : pedidos.Rows.Count, caminhoPdf, "Folha de Rota com QR Code e código de barras");
                MessageBox.Show("Folha de Rota exportada com sucesso!\n\nQR Code e código de barras incluídos.", "Folha de Rota", MessageBoxButton.OK, MessageBoxImage.Information);
                AbrirPreVisualizacao(caminhoPdf);
            }
            catch (Exception ex)
            {
                MostrarErro(ex);
            }
        }

        /// <summary>
        /// Adds a grey label cell followed by its value cell, so each call uses two columns of the
        /// summary table.
        /// </summary>
        private static void AdicionarCelulaResumo(PdfPTable tabela, string etiqueta, string valor)
        {
            PdfPCell cEtiqueta = new PdfPCell(new Phrase(etiqueta, FontFactory.GetFont("Helvetica-Bold", 9)));
            cEtiqueta.BackgroundColor = BaseColor.LightGray;
            cEtiqueta.Padding = 5;
            tabela.AddCell(cEtiqueta);

            PdfPCell cValor = new PdfPCell(new Phrase(ValorOuTraco(valor), FontFactory.GetFont("Helvetica", 9)));
            cValor.Padding = 5;
            tabela.AddCell(cValor);
        }

        /// <summary>
        /// Uses the same parallel-array scheme as the goods table: eight column names, eight labels
        /// and eight relative widths, which sum to 102 and are used as proportions.
        /// </summary>
        private static void AdicionarTabelaPedidosRota(Document doc, DataTable pedidos)
        {
            string[] colunas = { "PedidoId", "NumeroGuia", "TRK", "Cliente", "Expedidor", "Destinatario", "DataCarga", "EstadoPedido" };
            string[] titulos = { "Pedido", "Guia", "TRK", "Cliente", "Expedidor", "Destinatário", "Data", "Estado" };

            PdfPTable tabela = new PdfPTable(colunas.Length);
            tabela.WidthPercentage = 100;
            tabela.HeaderRows = 1;
            tabela.SetWidths(new float[] { 8, 12, 13, 18, 16, 16, 9, 10 });

            foreach (string titulo in titulos)
            {
                PdfPCell cell = new PdfPCell(new Phrase(titulo, FontFactory.GetFont("Helvetica-Bold", 8)));
                cell.BackgroundColor = BaseColor.LightGray;
                cell.HorizontalAlignment = Element.ALIGN_CENTER;
                cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                cell.Padding = 4;
                tabela.AddCell(cell);
            }

            if (pedidos == null || pedidos.Rows.Count == 0)
            {
                PdfPCell vazio = new PdfPCell(new Phrase("A rota ainda não possui pedidos associados.", FontFactory.GetFont("Helvetica", 9)));
                vazio.Colspan = colunas.Length;
                vazio.HorizontalAlignment = Element.ALIGN_CENTER;
                vazio.Padding = 12;
                tabela.AddCell(vazio);
            }
            else
            {
                // zebra counts rows, not cells, so each row is shaded as a whole. The second,
                // fourth and later alternate rows get the light background.
                int zebra = 0;

                foreach (DataRow linha in pedidos.Rows)
                {
                    foreach (string coluna in colunas)
                    {
                        string valor = ObterValorTabela(linha, coluna);

                        // For DataCarga, a day-first date replaces the generic text.
                        // Convert.ToDateTime throws on text it can't read, and that exception
                        // surfaces through GerarRota's error dialog.
                        if (coluna == "DataCarga" && linha.Table.Columns.Contains(coluna) && linha[coluna] != DBNull.Value)
                        {
                            valor = Convert.ToDateTime(linha[coluna]).ToString("dd/MM/yyyy");
                        }

                        PdfPCell cell = new PdfPCell(new Phrase(valor, FontFactory.GetFont("Helvetica", 7.5f)));
                        cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                        cell.Padding = 4;

                        if (zebra % 2 == 1)
                            cell.BackgroundColor = new BaseColor(248, 250, 252);

                        tabela.AddCell(cell);
                    }

                    zebra++;
                }
            }

            doc.Add(tabela);
        }

        /// <summary>
        /// Builds a borderless, centred signature cell: a drawn line, the role, and blanks for the
        /// date and time.
        /// </summary>
        private static void AdicionarAssinatura(PdfPTable tabela, string titulo)
        {
            PdfPCell cell = new PdfPCell();
            cell.Border = PdfPCell.NO_BORDER;
            cell.PaddingTop = 20;
            cell.PaddingLeft = 10;
            cell.PaddingRight = 10;

            Paragraph p = new Paragraph(
                "__________________________________\n" + titulo + "\nData/Hora: ____/____/______  ____:____",
                FontFactory.GetFont("Helvetica", 8));

            p.Alignment = Element.ALIGN_CENTER;
            cell.AddElement(p);

            tabela.AddCell(cell);
        }

        /// <summary>
        /// A null row, a missing column and DBNull all print "-"; any other value is converted to
        /// text and trimmed.
        /// </summary>
        private static string ObterValorTabela(DataRow linha, string coluna)
        {
            if (linha == null || !linha.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value)
                return "-";

            string valor = Convert.ToString(linha[coluna]);
            return ValorOuTraco(valor);
        }

        // =========================
        // RELATÓRIOS NORMAIS
        // =========================

        private static void GerarRelatorioNormal(DataGrid grid, string titulo, string moduloAuditoria)
        {
            // Generic export for any grid bound to a DataView: a landscape page with the company
            // name and title centred, the generation info, then every column of the underlying
            // table. Both public Gerar overloads end up here.
            try
            {
                DataView dataView = ObterDataView(grid);

                if (dataView == null || dataView.Count == 0)
                {
                    MostrarSemDados();
                    return;
                }

                string caminhoPdf = CriarCaminhoAutomatico(titulo, "Relatorios");

                using (FileStream fs = new FileStream(caminhoPdf, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    Document doc = new Document(PageSize.A4.Rotate(), 20, 20, 20, 20);
                    PdfWriter.GetInstance(doc, fs);
                    doc.Open();

                    // The trailing newlines act as vertical spacing after each heading line.
                    Paragraph empresa = new Paragraph("CALLETRO\n\n", FontFactory.GetFont("Helvetica-Bold", 20));
                    empresa.Alignment = Element.ALIGN_CENTER;
                    doc.Add(empresa);

                    Paragraph tit = new Paragraph(titulo + "\n\n", FontFactory.GetFont("Helvetica-Bold", 16));
                    tit.Alignment = Element.ALIGN_CENTER;
                    doc.Add(tit);

                    AdicionarInformacaoGeracao(doc, dataView.Count);
                    // Passing false keeps the default equal column widths, with no striping and
                    // smaller padding.
                    AdicionarTabela(doc, dataView, false);

                    doc.Close();
                }

                // A null detail means the audit text carries only the count and the file name.
                RegistarAuditoria(moduloAuditoria, dataView.Count, caminhoPdf, null);
                MessageBox.Show($"PDF exportado com sucesso!\n\nRegistos exportados: {dataView.Count}", "Exportar PDF", MessageBoxButton.OK, MessageBoxImage.Information);
                AbrirPreVisualizacao(caminhoPdf);
            }
            catch (Exception ex)
            {
                MostrarErro(ex);
            }
        }

        /// <summary>
        /// Builds a 72/28 header. The left cell holds the name, the title and three identification
        /// lines; the right cell holds the QR code, or placeholder text when none is given. Below
        /// come the barcode if present, the guide number centred, and a 2-point blue rule.
        /// </summary>
        private static void AdicionarCabecalhoGuia(Document doc, string titulo, string numeroGuia, string trk, string cliente, BitmapSource qrCode, BitmapSource codigoBarras)
        {
            PdfPTable cabecalho = new PdfPTable(2);
            cabecalho.WidthPercentage = 100;
            cabecalho.SetWidths(new float[] { 72f, 28f });

            PdfPCell cEsq = new PdfPCell();
            cEsq.Border = PdfPCell.NO_BORDER;
            cEsq.Padding = 4;

            Paragraph empresa = new Paragraph("CALLETRO", FontFactory.GetFont("Helvetica-Bold", 20));
            empresa.SpacingAfter = 8;
            cEsq.AddElement(empresa);

            Paragraph tit = new Paragraph(ValorOuTraco(titulo), FontFactory.GetFont("Helvetica-Bold", 15));
            tit.SpacingAfter = 12;
            cEsq.AddElement(tit);

            cEsq.AddElement(CriarLinhaIdentificacao("Cliente", cliente));
            cEsq.AddElement(CriarLinhaIdentificacao("TRK", trk));
            cEsq.AddElement(CriarLinhaIdentificacao("N.º da guia", numeroGuia));

            cabecalho.AddCell(cEsq);

            PdfPCell cDir = new PdfPCell();
            cDir.Border = PdfPCell.NO_BORDER;
            cDir.HorizontalAlignment = Element.ALIGN_RIGHT;
            cDir.VerticalAlignment = Element.ALIGN_TOP;
            cDir.Padding = 4;

            Image qr = ConverterImagem(qrCode);
            if (qr != null)
            {
                qr.ScaleToFit(70, 70);
                qr.Alignment = Element.ALIGN_RIGHT;
                cDir.AddElement(qr);
            }
            else
            {
                cDir.AddElement(new Paragraph("QR Code indisponível", FontFactory.GetFont("Helvetica", 8)));
            }

            cabecalho.AddCell(cDir);
            doc.Add(cabecalho);

            Image barras = ConverterImagem(codigoBarras);
            if (barras != null)
            {
                barras.ScaleToFit(250, 35);
                barras.Alignment = Element.ALIGN_CENTER;
                doc.Add(barras);
            }

            Paragraph numeroCodigo = new Paragraph(ValorOuTraco(numeroGuia), FontFactory.GetFont("Helvetica-Bold", 10));
            numeroCodigo.Alignment = Element.ALIGN_CENTER;
            numeroCodigo.SpacingAfter = 10;
            doc.Add(numeroCodigo);

            PdfPTable linha = new PdfPTable(1);
            linha.WidthPercentage = 100;
            PdfPCell linhaCell = new PdfPCell(new Phrase(" "));
            linhaCell.FixedHeight = 2;
            linhaCell.BackgroundColor = new BaseColor(37, 99, 235);
            linhaCell.Border = PdfPCell.NO_BORDER;
            linha.AddCell(linhaCell);
            linha.SpacingAfter = 10;
            doc.Add(linha);
        }

        /// <summary>
        /// Puts a bold label and a regular value on one line, with a dash for a blank value.
        /// </summary>
        private static Paragraph CriarLinhaIdentificacao(string etiqueta, string valor)
        {
            Paragraph p = new Paragraph();
            p.SpacingAfter = 4;
            p.Add(new Chunk(etiqueta + ": ", FontFactory.GetFont("Helvetica-Bold", 10)));
            p.Add(new Chunk(ValorOuTraco(valor), FontFactory.GetFont("Helvetica", 10)));
            return p;
        }

        /// <summary>
        /// Adds three right-aligned lines: the local time of generation to the second, the session
        /// user's name through ValorOuTraco, and the record count passed in by the caller.
        /// </summary>
        private static void AdicionarInformacaoGeracao(Document doc, int totalRegistos)
        {
            Paragraph dataGeracao = new Paragraph("Gerado em: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), FontFactory.GetFont("Helvetica", 9));
            dataGeracao.Alignment = Element.ALIGN_RIGHT;
            dataGeracao.SpacingAfter = 3;
            doc.Add(dataGeracao);

            Paragraph utilizador = new Paragraph("Utilizador: " + ValorOuTraco(Sessao.Nome), FontFactory.GetFont("Helvetica", 9));
            utilizador.Alignment = Element.ALIGN_RIGHT;
            utilizador.SpacingAfter = 3;
            doc.Add(utilizador);

            Paragraph total = new Paragraph("Total de registos: " + totalRegistos, FontFactory.GetFont("Helvetica", 9));
            total.Alignment = Element.ALIGN_RIGHT;
            total.SpacingAfter = 10;
            doc.Add(total);
        }

        /// <summary>
        /// Columns come from view.Table, so every column of the underlying DataTable is printed,
        /// including any the grid may hide. Rows come from the view itself, so they follow its
        /// current filter and sort order.
        /// </summary>
        private static void AdicionarTabela(Document doc, DataView view, bool guia)
        {
            PdfPTable tabela = new PdfPTable(view.Table.Columns.Count);
            tabela.WidthPercentage = 100;
            tabela.HeaderRows = 1;

            // No formato guia, a primeira coluna fica mais estreita (Campo) e a coluna de valor tem mais espaço.
            if (guia && view.Table.Columns.Count == 2)
            {
                tabela.SetWidths(new float[] { 28f, 72f });
            }

            foreach (DataColumn coluna in view.Table.Columns)
            {
                PdfPCell cell = new PdfPCell(new Phrase(coluna.ColumnName, FontFactory.GetFont("Helvetica-Bold", guia ? 9 : 9)));
                cell.BackgroundColor = BaseColor.LightGray;
                cell.HorizontalAlignment = Element.ALIGN_CENTER;
                cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                cell.Padding = 5;
                tabela.AddCell(cell);
            }

            int linhaIndex = 0;
            foreach (DataRowView row in view)
            {
                foreach (DataColumn col in view.Table.Columns)
                {
                    // DBNull prints as an empty string here, not a dash, so blank cells stay blank
                    // in these tables.
                    string valor = row[col.ColumnName] == DBNull.Value ? string.Empty : row[col.ColumnName].ToString();
                    PdfPCell cell = new PdfPCell(new Phrase(valor, FontFactory.GetFont("Helvetica", guia ? 8.5f : 8)));
                    cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                    cell.Padding = guia ? 5 : 4;

                    // Striping applies only in guide mode. linhaIndex counts rows, so odd indices
                    // (the second row, the fourth, and so on) are shaded.
                    if (guia && linhaIndex % 2 == 1)
                        cell.BackgroundColor = new BaseColor(248, 250, 252);

                    tabela.AddCell(cell);
                }
                linhaIndex++;
            }

            doc.Add(tabela);
        }

        // ==================================================
        // CONVERSOR DE IMAGEM
        // ==================================================
        private static Image ConverterImagem(BitmapSource imagem)
        {
            // Converts a WPF bitmap to an iText image by encoding it as PNG in memory. A null
            // input gives a null result, which each caller treats as no image.
            if (imagem == null) return null;

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(imagem));

            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                // ToArray copies the bytes before the stream is disposed, so the returned image
                // doesn't depend on the stream.
                return Image.GetInstance(ms.ToArray());
            }
        }

        private static DataView ObterDataView(DataGrid grid)
        {
            if (grid == null) return null;
            // Only a DataView binding is recognised. Any other ItemsSource, such as a plain list,
            // yields null and is reported as no data.
            return grid.ItemsSource as DataView;
        }

        /// <summary>
        /// A blank module name falls back to "Auditoria". The details record only the file name,
        /// not the full path, for example "Exportou 3 registo(s) para PDF | Ficheiro: X.pdf |
        /// detail", with the detail part left out when blank.
        /// </summary>
        private static void RegistarAuditoria(string moduloAuditoria, int total, string ficheiro, string detalhe)
        {
            string operacao = string.IsNullOrWhiteSpace(moduloAuditoria) ? "Auditoria" : moduloAuditoria.Trim();
            string dados = "Exportou " + total + " registo(s) para PDF | Ficheiro: " + Path.GetFileName(ficheiro);

            if (!string.IsNullOrWhiteSpace(detalhe))
            {
                dados += " | " + detalhe.Trim();
            }

            AuditoriaService.Registar(operacao, "EXPORTAR PDF", dados);
        }

        private static string CriarCaminhoAutomatico(string titulo, string subpasta)
        {
            // Path is Documents\CALLETRO\PDF\<subpasta>. SpecialFolder.Personal resolves to the
            // user's documents folder on Windows.
            string pasta = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                "CALLETRO",
                "PDF",
                subpasta
            );

            // CreateDirectory builds any missing folders along the path and does nothing if they
            // already exist.
            System.IO.Directory.CreateDirectory(pasta);

            // The timestamp down to milliseconds makes names from separate exports of one title
            // differ. The cleaned title comes first, then an underscore, the timestamp and .pdf.
            string nome = LimparNomeFicheiro(titulo) + "_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".pdf";

            return System.IO.Path.Combine(pasta, nome);
        }



        private static void AbrirPreVisualizacao(string caminhoPdf)
        {
            // Only opens a file that exists. UseShellExecute hands it to the PDF viewer associated
            // with .pdf files; without one, the user is told where the file was saved.
            if (string.IsNullOrWhiteSpace(caminhoPdf) || !File.Exists(caminhoPdf)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = caminhoPdf, UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show("O PDF foi guardado em:\n" + caminhoPdf + "\n\nNão existe um programa para o abrir.", "Exportar PDF", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// A blank title becomes "Documento". Each invalid file-name character is replaced by an
        /// underscore, so "Guia 12/3" becomes "Guia 12_3".
        /// </summary>
        private static string LimparNomeFicheiro(string texto)
        {
            string resultado = string.IsNullOrWhiteSpace(texto) ? "Documento" : texto.Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                resultado = resultado.Replace(c, '_');
            }
            return resultado;
        }

        private static void MostrarSemDados()
        {
            // Shown before any file is created, so nothing is written or audited.
            MessageBox.Show("Não existem dados para exportar.", "Exportar PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private static void MostrarErro(Exception ex)
        {
            // Only the exception message is shown, not its type or stack trace.
            MessageBox.Show($"Ocorreu um erro ao exportar o PDF.\n\n{ex.Message}", "Erro na exportação", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private static string ValorOuTraco(string valor)
        {
            // Central blank handling: null, empty or whitespace becomes "-", and anything else is
            // trimmed, so "  ABC " prints "ABC".
            return string.IsNullOrWhiteSpace(valor) ? "-" : valor.Trim();
        }
    }
}
