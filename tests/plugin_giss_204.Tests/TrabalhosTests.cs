/*
 * Drives each job of the plug-in through the nfsecomum.IPluginSolucao interface, passing
 * Ambiente's URL and certificate and reading the answer the plug-in writes into a ref string. The
 * EnviaLote and ConsultaRps helpers wrap sending a lot and querying by RPS number. Most tests send
 * a fresh lot first, so the later query or cancellation refers to data from that same send.
 * Sending also leaves tracking files under a relative "lotes" folder, which one test reads back.
 */
using System.IO;
using Xunit;

namespace plugin_giss_204.Tests
{
    /// <summary>
    /// Each job of the plug-in, called as the host calls it, against the GISS stand-in.
    /// </summary>
    public class TrabalhosTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own plug-in
        /// object.
        /// </summary>
        readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_giss_204();

        string EnviaLote(nfsetipos.BeltaroEnviarLoteRpsEnvio lote)
        {
            // Starts as null, so if the plug-in never assigns the ref argument the helper returns
            // null.
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(lote, Ambiente.Url, Ambiente.Certificado, ref resposta);
            return resposta;
        }

        string ConsultaRps(string numero)
        {
            // Only the RPS number is overwritten, so every other field of the query, such as the
            // series, comes from the XML file.
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio = Ambiente.Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numero;
            string resposta = null;
            plugin.BeltaroConsultarNfseRps(envio, Ambiente.Url, Ambiente.Certificado, ref resposta);
            return resposta;
        }

        [Fact]
        public void EnviarLoteRps_AceitaOLoteAssinadoEGravaOsArquivosDeAcompanhamento()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Ambiente.Lote();
            string primeiro = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;

            string resposta = EnviaLote(lote);

            // Ambiente.Campo pulls a field's text out of the response; the whole response is the
            // failure message, so a rejected lot shows why.
            string protocolo = Ambiente.Campo(resposta, "Protocolo");
            Assert.False(string.IsNullOrEmpty(protocolo), resposta);
            Assert.Equal("1", Ambiente.Campo(resposta, "NumeroLote"));
            // Sending must write two files named after the CNPJ plus a key, one keyed by protocol
            // and one by the first RPS number, each holding exactly two lines: that RPS number and
            // series "A". For protocol 123 the first file would be lotes/<CNPJ>.123.
            Assert.Equal(new[] { primeiro, "A" }, File.ReadAllLines(Path.Combine("lotes", Ambiente.Cnpj + "." + protocolo)));
            Assert.Equal(new[] { primeiro, "A" }, File.ReadAllLines(Path.Combine("lotes", Ambiente.Cnpj + "." + primeiro)));
        }

        [Fact]
        public void ConsultarLoteRps_DevolveANfseDoLote()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Ambiente.Lote();
            string primeiro = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = Ambiente.Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
            // The protocol comes from a send made in this same test, so the query refers to this
            // lot and not to whatever the template holds.
            envio.ConsultarLoteRpsEnvio.Protocolo = Ambiente.Campo(EnviaLote(lote), "Protocolo");
            string resposta = null;

            plugin.BeltaroConsultarLoteRps(envio, Ambiente.Url, Ambiente.Certificado, ref resposta);

            Assert.Equal("4", Ambiente.Campo(resposta, "Situacao"));
            Assert.Contains("<IdentificacaoRps><Numero>" + primeiro + "</Numero><Serie>A</Serie>", resposta);
        }

        [Fact]
        public void ConsultarLoteRps_SemCertificadoEnviaSemAssinaturaTambemPorHttps()
        {
            // ServidorTls answers every request with this fixed body and keeps what it received,
            // so the test can check both what was sent and how the reply is passed back.
            ServidorTls servidor = new ServidorTls("<ConsultarLoteRpsResposta><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno>" +
                "<Codigo>E92</Codigo><Mensagem>Lote em processamento</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>");
            string resposta = null;

            // A null certificate is the case under test: the plug-in must still post the request,
            // just unsigned.
            plugin.BeltaroConsultarLoteRps(Ambiente.Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml"), servidor.Url, null, ref resposta);

            // 000001 is the protocol already in the ConsultarLoteRps.xml template, which this test
            // does not overwrite.
            Assert.Contains("<Protocolo>000001</Protocolo>", servidor.Recebido);
            Assert.DoesNotContain("Signature", servidor.Recebido);
            Assert.Equal("2", Ambiente.Campo(resposta, "Situacao"));
        }

        [Fact]
        public void ConsultarNfseRps_DevolveANfseDoRps()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Ambiente.Lote();
            string segundo = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            EnviaLote(lote);

            string resposta = ConsultaRps(segundo);

            Assert.False(string.IsNullOrEmpty(Ambiente.Campo(resposta, "CodigoVerificacao")), resposta);
            Assert.Contains("<IdentificacaoRps><Numero>" + segundo + "</Numero><Serie>A</Serie>", resposta);
        }

        [Fact]
        public void CancelarNfse_CancelaUmaVezEDepoisDevolveAMensagemDoServico()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Ambiente.Lote();
            EnviaLote(lote);
            nfsetipos.BeltaroCancelarNfseEnvio envio = Ambiente.Le<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
            // The NFS-e number to cancel is read from the Numero field of a query on the lot's
            // first RPS.
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero =
                Ambiente.Campo(ConsultaRps(lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero), "Numero");
            string primeira = null, segunda = null;

            plugin.BeltaroCancelarNfse(envio, Ambiente.Url, Ambiente.Certificado, ref primeira);
            // The identical request is sent again; it must not succeed twice, and the second
            // answer must carry code E79 and the service's message.
            plugin.BeltaroCancelarNfse(envio, Ambiente.Url, Ambiente.Certificado, ref segunda);

            Assert.NotNull(Ambiente.Campo(primeira, "DataHora"));
            Assert.Equal(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero, Ambiente.Campo(primeira, "Numero"));
            Assert.Equal("E79", Ambiente.Campo(segunda, "Codigo"));
            Assert.Contains("já está cancelada", segunda);
        }

        [Fact]
        public void ConsultarNfse_PorFaixaRespondeNaoImplementada()
        {
            string resposta = null;

            // For a range query the plug-in must answer with a ConsultarNfseFaixaResposta in the
            // ABRASF namespace whose Mensagem says the operation is not implemented.
            plugin.BeltaroConsultarNfse(Ambiente.Le<nfsetipos.BeltaroConsultarNfseEnvio>("ConsultarNfse.xml"), Ambiente.Url, Ambiente.Certificado, ref resposta);

            Assert.StartsWith("<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", resposta);
            Assert.Contains("ConsultarNfseFaixa não implementada", Ambiente.Campo(resposta, "Mensagem"));
        }

        [Fact]
        public void Versao_E_RetornaURLs()
        {
            string versao = null, producao = null, homologacao = null;

            // Both calls fill fixed values: the version, the production WSDL address and a notice
            // that no test environment address is given.
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);

            Assert.Equal("6", versao);
            Assert.Equal("https://ws3524709.giss.com.br/nf/nfse-ws?wsdl", producao);
            Assert.Equal("Não disponibilizado.", homologacao);
        }
    }
}
