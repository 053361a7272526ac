// Stand-in for the GISS 2.04 municipal NFS-e web service (SOAP 1.1), which no run or test may
// call. It checks each request as the service's schema and signature checks would, issues NFS-e
// in memory while it runs, and answers in the service's envelope with the answer escaped inside
// outputXML. Run: mono GissServer.exe [prefix], by default http://127.0.0.1:8090/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace GissServer
{
    public class ServidorGiss
    {
        const string BASE = "http://www.giss.com.br/";
        const string TIPOS = BASE + "tipos-v2_04.xsd";

        /// <summary>
        /// Each SOAP operation with the root and the schema file its request must have.
        /// </summary>
        static readonly Dictionary<string, string[]> operacoes = new Dictionary<string, string[]>
        {
            { "RecepcionarLoteRps", new[] { "EnviarLoteRpsEnvio", "enviar-lote-rps-envio-v2_04.xsd" } },
            { "ConsultarLoteRps", new[] { "ConsultarLoteRpsEnvio", "consultar-lote-rps-envio-v2_04.xsd" } },
            { "ConsultarNfsePorRps", new[] { "ConsultarNfseRpsEnvio", "consultar-nfse-rps-envio-v2_04.xsd" } },
            { "CancelarNfse", new[] { "CancelarNfseEnvio", "cancelar-nfse-envio-v2_04.xsd" } },
        };

        class Nfse
        {
            public string Prestador, Protocolo, Numero, CodigoVerificacao, DataEmissao, RpsNumero, RpsSerie, RpsTipo;
            public bool Cancelada;
        }

        readonly HttpListener ouvinte = new HttpListener();
        readonly List<Nfse> notas = new List<Nfse>();
        int protocolos;

        public ServidorGiss(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
        }

        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            new ServidorGiss(prefixo).Inicia();
            Console.WriteLine("GISS 2.04 stand-in listening on " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia()
        {
            ouvinte.Start();
            Thread atendimento = new Thread(() => { while (true) Atende(ouvinte.GetContext()); });
            atendimento.IsBackground = true;
            atendimento.Start();
        }

        void Atende(HttpListenerContext contexto)
        {
            string operacao = "", raiz = "ListaMensagemRetorno", ns = BASE, resposta;
            try
            {
                XmlDocument soap = new XmlDocument();
                soap.LoadXml(new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd());
                XmlElement pedido = (XmlElement)soap.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
                operacao = pedido.LocalName.Replace("Request", "");
                string[] esperado = operacoes[operacao];
                raiz = esperado[0].Replace("Envio", "Resposta");
                ns = BASE + esperado[1].Replace("-envio-", "-resposta-");
                XmlDocument dados = new XmlDocument();
                dados.LoadXml(pedido["nfseDadosMsg"].InnerText);
                lock (notas) resposta = Processa(operacao, esperado, dados.DocumentElement);
            }
            catch (Exception e)
            {
                resposta = Erro("E160", "Requisição fora do leiaute: " + e.Message, "Envie o XML conforme o leiaute 2.04.");
            }
            resposta = "<" + raiz + " xmlns=\"" + ns + "\">" + resposta + "</" + raiz + ">";
            byte[] corpo = Encoding.UTF8.GetBytes("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ns2:" + operacao + "Response xmlns:ns2=\"http://nfse.abrasf.org.br\"><outputXML>" +
                Escapa("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + resposta) + "</outputXML></ns2:" + operacao + "Response></S:Body></S:Envelope>");
            contexto.Response.ContentType = "text/xml;charset=utf-8";
            contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
            contexto.Response.Close();
        }

        string Processa(string operacao, string[] esperado, XmlElement raiz)
        {
            // No XSD validation is run here, only a check of the root's name and namespace. A
            // request whose fields are missing or out of order therefore passes, whereas the
            // service answers such a request with a schema error.
            if (raiz.LocalName != esperado[0] || raiz.NamespaceURI != BASE + esperado[1])
                return Erro("E160", "Elemento raiz {" + raiz.NamespaceURI + "}" + raiz.LocalName + " não esperado.", "Envie " + esperado[0] + " no namespace " + BASE + esperado[1] + ".");
            foreach (XmlElement assinatura in raiz.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml verificador = new SignedXml(raiz.OwnerDocument);
                verificador.LoadXml(assinatura);
                if (!verificador.CheckSignature())
                    return Erro("E61", "Assinatura digital inválida.", "Assine o XML com o certificado do prestador, sem alterá-lo depois.");
            }
            XmlNode documento = raiz.SelectSingleNode("//*[(local-name()='Cnpj' or local-name()='Cpf') and namespace-uri()='" + TIPOS + "']");
            if (documento == null)
                return Erro("E46", "CPF/CNPJ do prestador não informado.", "Informe o CPF ou CNPJ do prestador.");
            string prestador = documento.InnerText;

            if (operacao == "RecepcionarLoteRps") return RecebeLote(raiz, prestador);
            if (operacao == "ConsultarLoteRps") return ConsultaLote(raiz, prestador);
            if (operacao == "ConsultarNfsePorRps") return ConsultaRps(raiz, prestador);
            return Cancela(raiz, prestador);
        }

        string RecebeLote(XmlElement raiz, string prestador)
        {
            XmlNodeList identificacoes = raiz.GetElementsByTagName("IdentificacaoRps", TIPOS);
            if (Campo(raiz, "QuantidadeRps") != identificacoes.Count.ToString())
                return Erro("E69", "QuantidadeRps difere do número de RPS do lote (" + identificacoes.Count + ").", "Informe em QuantidadeRps o número de RPS enviados.");
            string protocolo = (++protocolos).ToString("D6");
            List<Nfse> novas = new List<Nfse>();
            foreach (XmlElement identificacao in identificacoes)
            {
                string numero = Campo(identificacao, "Numero"), serie = Campo(identificacao, "Serie"), tipo = Campo(identificacao, "Tipo");
                if (Busca(notas.Concat(novas), prestador, numero, serie, tipo) != null)
                    return Erro("E10", "RPS " + numero + " série " + serie + " já informado.", "Envie apenas RPS ainda não convertidos em NFS-e.");
                novas.Add(new Nfse
                {
                    Prestador = prestador, Protocolo = protocolo, Numero = (notas.Count + novas.Count + 1).ToString(),
                    CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper(), DataEmissao = Agora(),
                    RpsNumero = numero, RpsSerie = serie, RpsTipo = tipo
                });
            }
            notas.AddRange(novas);
            return "<NumeroLote>" + Escapa(Campo(raiz, "NumeroLote")) + "</NumeroLote><DataRecebimento>" + Agora() + "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo>";
        }

        string ConsultaLote(XmlElement raiz, string prestador)
        {
            string protocolo = Campo(raiz, "Protocolo", raiz.NamespaceURI);
            List<Nfse> lote = notas.Where(n => n.Prestador == prestador && n.Protocolo == protocolo).ToList();
            if (lote.Count == 0)
                return Erro("E86", "Protocolo não encontrado para o prestador.", "Confira o número do protocolo e o CPF/CNPJ do prestador.");
            return "<Situacao>4</Situacao><ListaNfse>" + string.Concat(lote.Select(CompNfse)) + "</ListaNfse>";
        }

        string ConsultaRps(XmlElement raiz, string prestador)
        {
            Nfse nota = Busca(notas, prestador, Campo(raiz, "Numero"), Campo(raiz, "Serie"), Campo(raiz, "Tipo"));
            if (nota == null)
                return Erro("E92", "RPS não convertido em NFS-e para o prestador.", "Confira a identificação do RPS ou aguarde o processamento do lote.");
            return CompNfse(nota);
        }

        string Cancela(XmlElement raiz, string prestador)
        {
            XmlElement pedido = (XmlElement)raiz.GetElementsByTagName("InfPedidoCancelamento", TIPOS)[0];
            if (pedido == null)
                return Erro("E160", "InfPedidoCancelamento não informado.", "Informe o pedido de cancelamento.");
            string numero = Campo(pedido, "Numero");
            Nfse nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Numero == numero);
            if (nota == null)
                return Erro("E78", "NFS-e " + numero + " não encontrada para o prestador.", "Confira o número da NFS-e.");
            if (nota.Cancelada)
                return Erro("E79", "NFS-e " + numero + " já está cancelada.", "Consulte a situação da NFS-e antes de cancelar.");
            nota.Cancelada = true;
            return "<RetCancelamento><NfseCancelamento><Confirmacao>" + pedido.ParentNode.OuterXml + "<DataHora>" + Agora() + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
        }

        static Nfse Busca(IEnumerable<Nfse> lista, string prestador, string numero, string serie, string tipo)
        {
            return lista.FirstOrDefault(n => n.Prestador == prestador && n.RpsNumero == numero && n.RpsSerie == serie && n.RpsTipo == tipo);
        }

        static string CompNfse(Nfse nota)
        {
            return "<CompNfse><Nfse><InfNfse><Numero>" + nota.Numero + "</Numero><CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao><DataEmissao>" + nota.DataEmissao +
                "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + Escapa(nota.RpsNumero) + "</Numero><Serie>" + Escapa(nota.RpsSerie) +
                "</Serie><Tipo>" + Escapa(nota.RpsTipo) + "</Tipo></IdentificacaoRps></Rps></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
        }

        /// <summary>
        /// A data field, by local name in the tipos namespace unless another is given, or null
        /// when it is missing.
        /// </summary>
        static string Campo(XmlElement elemento, string nome, string ns = TIPOS)
        {
            XmlNode campo = elemento.GetElementsByTagName(nome, ns)[0];
            return campo == null ? null : campo.InnerText;
        }

        static string Erro(string codigo, string mensagem, string correcao)
        {
            return "<ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + Escapa(mensagem) + "</Mensagem><Correcao>" + Escapa(correcao) + "</Correcao></MensagemRetorno></ListaMensagemRetorno>";
        }

        static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        static string Escapa(string texto)
        {
            return (texto ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }
}
