using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace plugin_giss_204.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RegrasTests
    {
        /// <summary>
        /// Two MensagemRetorno entries, the second with an empty Correcao. It serves as a reply
        /// every send can parse, and the lot-reply test shows that the empty Correcao is dropped in
        /// conversion.
        /// </summary>
        const string Rejeicao = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E1</Codigo><Mensagem>Um</Mensagem><Correcao>C1</Correcao></MensagemRetorno>" +
            "<MensagemRetorno><Codigo>E2</Codigo><Mensagem>Dois</Mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets its own
        /// plug-in.
        /// </summary>
        readonly plugins.plugin_giss_204 plugin = new plugins.plugin_giss_204();

        /// <summary>
        /// Sends over plain http to the fixed server with no certificate and returns what the
        /// plug-in left in the ref argument, which starts as null.
        /// </summary>
        string EnviaLote(nfsetipos.BeltaroEnviarLoteRpsEnvio lote, ServidorFixo servidor)
        {
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(lote, servidor.Url, null, ref resposta);
            return resposta;
        }

        /// <summary>
        /// Searches only inside the service at that index, so a field missing there gives null even
        /// if another service has it.
        /// </summary>
        static string CampoDoServico(XmlNodeList servicos, int indice, string nome)
        {
            return Ambiente.Campo(servicos[indice].OuterXml, nome);
        }

        [Fact]
        public void Configuracoes_RetiramOuAjustamValoresEEsperamAntesDaConsulta()
        {
            // Each line is CNPJ;setting;value for the example's CNPJ. SIM and sim are both
            // expected to take effect, so the value is matched regardless of case. timeout;1 is
            // expected to hold back the later query by at least 1000 ms.
            File.WriteAllLines("complementos.txt", new[] { "naoEnviarTomador;SIM", "naoEnviarValorIss;sim", "divideAliquotaPor100;sim", "naoEnviarOutrasRetencoes;sim",
                "naoEnviarDescontoCondicionado;sim", "naoEnviarDescontoIncondicionado;sim", "timeout;1" }.Select(linha => Ambiente.Cnpj + ";" + linha));
            try
            {
                nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Ambiente.Lote();
                lote.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 1;
                nfsetipos.tcInfDeclaracaoPrestacaoServico inf = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
                // An empty tomador is present in the request, so its absence from the output can
                // only come from naoEnviarTomador.
                inf.Tomador = new nfsetipos.tcDadosTomador();
                nfsetipos.tcValoresDeclaracaoServico valores = inf.Servico.Valores;
                valores.OutrasRetencoes = 5;
                // The Specified flags mark these values as present, so their absence from the sent
                // XML is due to the settings.
                valores.OutrasRetencoesSpecified = valores.DescontoCondicionadoSpecified = valores.DescontoIncondicionadoSpecified = true;
                valores.DescontoCondicionado = 0;
                valores.DescontoIncondicionado = 7.5m;
                ServidorFixo servidor = new ServidorFixo(Rejeicao);

                EnviaLote(lote, servidor);

                // Expected with these settings: the message has no tomador, ValorIss,
                // OutrasRetencoes (5) or DescontoCondicionado (0), while DescontoIncondicionado is
                // still sent as 7.5 although its setting is on.
                Assert.DoesNotContain("TomadorServico", servidor.Recebido);
                Assert.Null(Ambiente.Campo(servidor.Recebido, "ValorIss"));
                // Read with the invariant culture because the value is written with a dot; 0.05 is
                // the rate expected after divideAliquotaPor100.
                Assert.Equal(0.05m, decimal.Parse(Ambiente.Campo(servidor.Recebido, "Aliquota"), System.Globalization.CultureInfo.InvariantCulture));
                Assert.Null(Ambiente.Campo(servidor.Recebido, "OutrasRetencoes"));
                Assert.Null(Ambiente.Campo(servidor.Recebido, "DescontoCondicionado"));
                Assert.Equal("7.5", Ambiente.Campo(servidor.Recebido, "DescontoIncondicionado"));

                string resposta = null;
                // Only the elapsed time matters here; the fixed server answers the query with
                // Rejeicao.
                Stopwatch relogio = Stopwatch.StartNew();
                plugin.BeltaroConsultarLoteRps(Ambiente.Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml"), servidor.Url, null, ref resposta);
                Assert.True(relogio.ElapsedMilliseconds >= 1000, relogio.ElapsedMilliseconds + " ms");
            }
            finally
            {
                // Removed even on failure, so the remaining tests run without settings;
                // parallelization is off for the assembly, so no other test sees the file
                // meanwhile.
                File.Delete("complementos.txt");
            }
        }

        [Fact]
        public void ExigibilidadeISS_DecideMunicipioIncidenciaEOPaisDoComplemento()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Ambiente.Lote();
            // Only the first RPS and the first complement change; the second service keeps the
            // example's values and serves as the comparison.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 4;
            lote.ComplementoServicos[0].Servico.CodigoPais = "2496";
            ServidorFixo servidor = new ServidorFixo(Rejeicao);

            EnviaLote(lote, servidor);

            XmlDocument enviado = new XmlDocument();
            enviado.LoadXml(servidor.Recebido);
            // Matched by local name in any namespace and in document order, so indexes 0 and 1 are
            // the first and second services sent.
            XmlNodeList servicos = enviado.GetElementsByTagName("Servico", "*");
            // Expected: the first service, with ExigibilidadeISS 4, goes out with CodigoPais 0840
            // and no MunicipioIncidencia, not with the 2496 set in its complement; the second goes
            // out with 0076 and MunicipioIncidencia 3524709.
            Assert.Equal("0840", CampoDoServico(servicos, 0, "CodigoPais"));
            Assert.Null(CampoDoServico(servicos, 0, "MunicipioIncidencia"));
            Assert.Equal("0076", CampoDoServico(servicos, 1, "CodigoPais"));
            Assert.Equal("3524709", CampoDoServico(servicos, 1, "MunicipioIncidencia"));
        }

        [Fact]
        public void ItemListaEUf_DesconhecidosCaemNoPadrao()
        {
            // An exact code maps to its enum member, while 17.1, which has no member, falls back
            // to Item0101. A state is matched regardless of case, but a leading space already
            // makes it unknown and gives the default DF.
            Assert.Equal(nfse_giss_204.tsItemListaServico.Item1701, plugin.RetornItemLista("17.01"));
            Assert.Equal(nfse_giss_204.tsItemListaServico.Item0101, plugin.RetornItemLista("17.1"));
            Assert.Equal(nfse_giss_204.tsUf.SP, plugin.SelecionaUF("sp"));
            Assert.Equal(nfse_giss_204.tsUf.DF, plugin.SelecionaUF(" SP"));
        }

        [Fact]
        public void CancelarNfse_EncurtaSoNumerosComMaisDeOnzeCaracteres()
        {
            nfsetipos.BeltaroCancelarNfseEnvio envio = Ambiente.Le<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
            nfsetipos.tcIdentificacaoNfse nfse = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse;

            // With twelve characters the number is cut, and 202500000567 becomes 567; with eleven
            // characters, leading zeros included, it passes unchanged. The same request is
            // converted twice with only Numero changed.
            nfse.Numero = "202500000567";
            Assert.Equal("567", plugin.ConverteCancelarNfseEnvio(envio).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            nfse.Numero = "00000000567";
            Assert.Equal("00000000567", plugin.ConverteCancelarNfseEnvio(envio).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
        }

        [Fact]
        public void RespostaDoLote_CodigoErroListaDeMensagensEE99()
        {
            // A flat reply with CodigoErro, MensagemErro and Correcao is turned into one
            // MensagemRetorno inside a ListaMensagemRetorno under the ABRASF namespace.
            ServidorFixo servidor = new ServidorFixo("<EnviarLoteRpsResposta><CodigoErro>E4</CodigoErro><MensagemErro>Lote inválido</MensagemErro><Correcao>Corrija</Correcao></EnviarLoteRpsResposta>");
            Assert.Equal("<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E4</Codigo><Mensagem>Lote inválido</Mensagem><Correcao>Corrija</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>",
                EnviaLote(Ambiente.Lote(), servidor));

            // The same server is reused by swapping its reply, and each send takes a freshly
            // numbered lot. Here the empty Correcao of the second message is left out.
            servidor.Resposta = Rejeicao;
            Assert.Equal("<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E1</Codigo><Mensagem>Um</Mensagem><Correcao>C1</Correcao></MensagemRetorno>" +
                "<MensagemRetorno><Codigo>E2</Codigo><Mensagem>Dois</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>", EnviaLote(Ambiente.Lote(), servidor));

            // A message with no Correcao element at all, unlike an empty one, makes the conversion
            // answer with code E99.
            servidor.Resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E1</Codigo><Mensagem>Um</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            Assert.Equal("E99", Ambiente.Campo(EnviaLote(Ambiente.Lote(), servidor), "Codigo"));
        }

        [Fact]
        public void RespostaDaConsultaDeLote_E97ComSituacaoEE99()
        {
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = Ambiente.Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");

            // The Situacao is copied, and the messages collapse into one with code E97 that
            // carries only the first Mensagem.
            string resposta = plugin.ConverteConsultarLoteRpsResposta("<R><Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E86</Codigo><Mensagem>Primeira</Mensagem></MensagemRetorno>" +
                "<MensagemRetorno><Codigo>E87</Codigo><Mensagem>Segunda</Mensagem></MensagemRetorno></ListaMensagemRetorno></R>", envio);
            Assert.Equal("3", Ambiente.Campo(resposta, "Situacao"));
            Assert.Equal("E97", Ambiente.Campo(resposta, "Codigo"));
            Assert.Equal("Primeira", Ambiente.Campo(resposta, "Mensagem"));
            Assert.DoesNotContain("Segunda", resposta);

            // Unparsable XML gives E99, here and in the conversion tests below.
            Assert.Equal("E99", Ambiente.Campo(plugin.ConverteConsultarLoteRpsResposta("<R>", envio), "Codigo"));
        }

        [Fact]
        public void RespostaDaConsultaPorRps_E999ParesDeMensagensEE99()
        {
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio = Ambiente.Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");

            // A reply with no messages gives E999; messages are kept as Codigo and Mensagem pairs,
            // with Correcao dropped.
            Assert.Equal("E999", Ambiente.Campo(plugin.ConverteConsultarNfseRpsResposta("<R/>", envio), "Codigo"));
            Assert.Contains("<MensagemRetorno><Codigo>E1</Codigo><Mensagem>Um</Mensagem></MensagemRetorno><MensagemRetorno><Codigo>E2</Codigo><Mensagem>Dois</Mensagem></MensagemRetorno>",
                plugin.ConverteConsultarNfseRpsResposta(Rejeicao, envio));
            Assert.Equal("E99", Ambiente.Campo(plugin.ConverteConsultarNfseRpsResposta("<R>", envio), "Codigo"));
        }

        [Fact]
        public void RespostaDoCancelamento_UsaOPrimeiroCodigoEE99SemCodigo()
        {
            nfsetipos.BeltaroCancelarNfseEnvio envio = Ambiente.Le<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse.xml");

            string resposta = plugin.ConverteCancelarNfseResposta("<R><ListaMensagemRetorno><MensagemRetorno><Codigo>E78</Codigo><Mensagem>Não encontrada</Mensagem></MensagemRetorno></ListaMensagemRetorno></R>", envio);
            // The Mensagem is prefixed with its Codigo with no separator, so E78 runs straight
            // into the text.
            Assert.Equal("<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E78</Codigo><Mensagem>E78Não encontrada</Mensagem></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>", resposta);
            // A Mensagem outside any MensagemRetorno, with no Codigo, gives E99.
            Assert.Equal("E99", Ambiente.Campo(plugin.ConverteCancelarNfseResposta("<R><ListaMensagemRetorno><Mensagem>Sem código</Mensagem></ListaMensagemRetorno></R>", envio), "Codigo"));
        }

        [Fact]
        public void RespostaDaFaixa_RefeitaDoArquivoDeAcompanhamento()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Ambiente.Lote();
            // Series B sets this RPS apart from the example, so the rebuilt identification can be
            // shown to come from this send.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = "B";
            string primeiro = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(lote, Ambiente.Url, Ambiente.Certificado, ref resposta);
            nfsetipos.BeltaroConsultarNfseEnvio envio = Ambiente.Le<nfsetipos.BeltaroConsultarNfseEnvio>("ConsultarNfse.xml");
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = primeiro;

            // Numero and CodigoVerificacao come from the server reply, while the RPS
            // identification, with Tipo 1, comes from the lot sent above.
            resposta = plugin.ConverteConsultarNfseResposta("<R><Numero>7</Numero><CodigoVerificacao>AB12</CodigoVerificacao><DataEmissao>2026-12-14T10:00:00</DataEmissao></R>", envio);
            Assert.Contains("<InfNfse><Numero>7</Numero><CodigoVerificacao>AB12</CodigoVerificacao>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>" + primeiro + "</Numero><Serie>B</Serie><Tipo>1</Tipo>", resposta);

            // An empty reply gives E999, and a starting number that was never sent gives E99 even
            // when the reply holds a Numero.
            Assert.Equal("E999", Ambiente.Campo(plugin.ConverteConsultarNfseResposta("<R/>", envio), "Codigo"));
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "999999";
            Assert.Equal("E99", Ambiente.Campo(plugin.ConverteConsultarNfseResposta("<R><Numero>7</Numero></R>", envio), "Codigo"));
        }
    }
}
