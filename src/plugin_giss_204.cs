/*
 * Converts the host's nfsetipos requests into nfse_giss_204 documents, sends them as SOAP calls to
 * a municipal NFS-e web service, and turns the replies back into reply XML in the host's format.
 * The send, query and cancel operations share one path. A Converte...Envio method maps the
 * request, XmlSerializer writes it, and namespace declarations and prefixes are rewritten by DOM
 * edits or by string replacement. The text is then parsed again and signed when a certificate is
 * given, placed in CDATA inside a SOAP envelope, and posted by Transmite. The reply's escaped
 * payload is unescaped by string replacement, and a Converte...Resposta method builds the result
 * string, mostly from the first element of each name it finds. A successful lot send also writes
 * small tracking files under a relative lotes folder, which ConverteConsultarNfseResposta reads
 * back, and it loads a country-code table once per process.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Xml.Schema;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Funcoes;

namespace plugins
{
    /// <summary>
    /// Holds no instance state. What it shares across calls is the process-wide ServicePointManager
    /// settings that each operation sets and the static country table in Paises. The Beltaro
    /// operations report through ref resposta, except BeltaroEnviarLoteRpsSincrono, which leaves
    /// resposta as passed.
    /// </summary>
    public class plugin_giss_204 : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Versao hands this value to the host, while VERSAO is only written to the log at the
        /// start of each operation.
        /// </summary>
        const string VERSAONOVA = "6";
        const string VERSAO = "v6 08/10/2025";
        /// <summary>
        /// Written as LoteRps.versao. Keep it equal to the 2.04 in CABECALHO, which every SOAP
        /// envelope below carries.
        /// </summary>
        const string VERSAO_ABRASF = "2.04";
        /// <summary>
        /// Placed verbatim inside CDATA as nfseCabecMsg in all four envelopes built below. It
        /// therefore travels as text and is not parsed as part of the envelope, and it needs no
        /// escaping as long as it contains no ]]&gt;.
        /// </summary>
        const string CABECALHO = "<cabecalho versao=\"2.04\" xmlns=\"http://www.giss.com.br/cabecalho-v2_04.xsd\"><versaoDados>2.04</versaoDados></cabecalho>";

        #region IPlugin Members

        /// <summary>
        /// Gives the host the short VERSAONOVA value, not the longer VERSAO log label.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Only production receives a URL. Homologation receives a plain message text, so there is
        /// no test endpoint a caller could send to.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://ws3524709.giss.com.br/nf/nfse-ws?wsdl";
            homologacao = "Não disponibilizado.";
        }

        /// <summary>
        /// Server-certificate check in the shape of a RemoteCertificateValidationCallback. It logs
        /// the certificate's subject and accepts the connection only when the TLS stack reported no
        /// policy error at all, so an expired, name-mismatched or untrusted-chain certificate is
        /// refused. A null certificate makes GetName throw before the result is returned.
        /// </summary>
        private static bool ValidaCertificado(
               object sender,
               X509Certificate certificate,
               X509Chain chain,
               System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a lot of RPS in order: config lookup, country table load, conversion,
        /// serialization, optional removal of an empty TomadorServico, namespace rewrite, reparse,
        /// signing, SOAP wrap, transmission, reply unescaping, tracking files and
        /// ConverteEnviarLoteRpsResposta. Nothing in this method catches exceptions, so failures in
        /// serialization, XML parsing, the HTTP call, file writing or the RPS-number parse reach
        /// the caller. Only the final conversion traps its own errors.
        /// </summary>
        public void BeltaroEnviarLoteRps (nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_giss204 BeltaroEnviarLoteRps " + VERSAO);
            // Per-provider switch looked up by the lot's CpfCnpj. Only a case-insensitive "sim"
            // turns on the empty-tomador removal below, and any other value, including an empty
            // one, leaves the element in place.
            string tomdefault = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarTomador");
            // Loads CodPaisesBacenIBGE.txt only on the first call in the process. It has to run
            // before conversion because ConverteEnviarLoteRpsEnvio may call Paises.PesquisaPaises,
            // and a missing file throws here, before anything has been sent.
            Paises.CarregaPaises();

            // All per-RPS mapping, the flag handling for values and the country lookup happen
            // inside this call. The result is a plain object graph ready for XmlSerializer.
            nfse_giss_204.EnviarLoteRpsEnvio envioGiss = this.ConverteEnviarLoteRpsEnvio(envio);

            // The 512000 is only the initial buffer capacity. MemoryStream grows for larger lots,
            // so it is no size limit.
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_giss_204.EnviarLoteRpsEnvio));
            serializer.Serialize(stream, envioGiss);
            // Rewinds so the read below starts at the first byte the serializer wrote. Without it
            // Read would start at the end and copy no bytes.
            stream.Seek(0, SeekOrigin.Begin);

            // The cast to int caps the document at int.MaxValue bytes. A single Read on a
            // MemoryStream copies every requested byte it holds, so one call is enough here.
            int tamanho = (int)stream.Length;
            Byte[] binFile = new Byte[stream.Length];
            stream.Read(binFile, 0, tamanho);
            // A text form is needed because the following steps edit the XML both as a DOM and as
            // a plain string.
            string envioTexto = Encoding.UTF8.GetString(binFile);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + envioTexto);
            XmlDocument envioXML = new XmlDocument();
            // This DOM is the one edited below, and envioTexto is refreshed from it with OuterXml
            // before it is used again.
            envioXML.LoadXml(envioTexto);

            if (tomdefault.Equals("sim", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first TomadorServico in the document is examined, and it is removed
                // from the first InfDeclaracaoPrestacaoServico. If that first TomadorServico lies
                // under a later RPS, RemoveChild throws because it is not a child of the first
                // declaration. An empty element in any later RPS is sent as is.
                XmlNodeList tomador = envioXML.GetElementsByTagName("TomadorServico");
                // HasChildNodes is false only for an element with no content at all, as happens
                // when a tomador object was created but every member was null and so omitted by
                // the serializer. A tomador with any child element or text is kept.
                if ((tomador.Count > 0) && (!tomador[0].HasChildNodes))
                {
                    XmlNodeList tomadoresservicoselementosprincipal = envioXML.GetElementsByTagName("InfDeclaracaoPrestacaoServico");
                    XmlNode temptomador = tomador[0];
                    tomadoresservicoselementosprincipal[0].RemoveChild(temptomador);
                    // Keeps envioTexto in step with the DOM after the removal, although the text
                    // is rebuilt from the DOM again further down.
                    envioTexto = envioXML.OuterXml;
                    nfsecomum.Log.WriteLine("Tag <TomadorServico/> removida");

                }
            }

            envioTexto = envioTexto.Replace("<?xml version=\"1.0\"?>", "");

            // The prefix is bound to the namespace the serializer gave the elements. DOM nodes
            // keep the namespace they were created with even after the root's xmlns attribute is
            // replaced below, so these XPath lookups still find them.
            XmlNamespaceManager ns = new XmlNamespaceManager(envioXML.NameTable);
            ns.AddNamespace("ns", "http://www.abrasf.org.br/nfse.xsd");



            //Adiciona eschema de enviar lote
            XmlNode raiz = envioXML.DocumentElement;
            // Drops every attribute on the root, including the serializer's default, xsi and xsd
            // declarations, so that the send-lot namespace appended next is the root's only
            // attribute.
            raiz.Attributes.RemoveAll();
            XmlAttribute attrEnviarLote = envioXML.CreateAttribute("xmlns");
            attrEnviarLote.Value = "http://www.giss.com.br/enviar-lote-rps-envio-v2_04.xsd";
            raiz.Attributes.Append(attrEnviarLote);


            // SelectSingleNode returns only the first match. Each of these four elements therefore
            // receives the types namespace once, and a missing element is skipped without error.
            XmlNode noNumeroLote = envioXML.SelectSingleNode("//ns:NumeroLote", ns);
            if (noNumeroLote != null)
            {
                XmlElement elNumeroLote = (XmlElement)noNumeroLote;
                // SetAttribute with the name xmlns puts a default-namespace declaration into the
                // text. Unprefixed descendants inherit it once the text is parsed again for
                // signing.
                elNumeroLote.SetAttribute("xmlns", "http://www.giss.com.br/tipos-v2_04.xsd");
            }
            XmlNode noQuantidadeRps = envioXML.SelectSingleNode("//ns:QuantidadeRps", ns);
            if (noQuantidadeRps != null)
            {
                XmlElement elQuantidadeRps = (XmlElement)noQuantidadeRps;
                elQuantidadeRps.SetAttribute("xmlns", "http://www.giss.com.br/tipos-v2_04.xsd");
            }
            // Only one Prestador is tagged here. Any other Prestador, such as those inside the
            // RPS, relies on the declaration of an ancestor such as ListaRps.
            XmlNode noPrestador = envioXML.SelectSingleNode("//ns:Prestador", ns);
            if (noPrestador != null)
            {
                XmlElement elPrestador = (XmlElement)noPrestador;
                elPrestador.SetAttribute("xmlns", "http://www.giss.com.br/tipos-v2_04.xsd");
            }
            // One declaration on ListaRps is inherited by every RPS element under it in the
            // reparsed text, however many RPS the lot holds.
            XmlNode noListaRps = envioXML.SelectSingleNode("//ns:ListaRps", ns);
            if (noListaRps != null)
            {
                XmlElement elListaRps = (XmlElement)noListaRps;
                elListaRps.SetAttribute("xmlns", "http://www.giss.com.br/tipos-v2_04.xsd");
            }


            // Serializes the edited DOM again. Only this exact declaration text is removed; a
            // declaration with an encoding attribute would stay in front of the data.
            envioTexto = envioXML.OuterXml;
            envioTexto = envioTexto.Replace("<?xml version=\"1.0\"?>", "");

            nfsecomum.Log.WriteLine ("ENVIO Alterado\r\n" + envioTexto);

            // Parsed again from text, so the nodes take the namespaces written in the text rather
            // than those the serializer assigned. The signer works on this copy, and envioXML is
            // not used after this point.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(envioTexto);

            {
                // Without a certificate the lot goes out unsigned, and no error is raised here.
                if (certificado != null)
                {
                    nfsecomum.Log.WriteLine( "certificado versao:"+ certificado.Version);
                    nfsecomum.Log.WriteLine("certificado expira:" +certificado.GetExpirationDateString());
                    // The RPS declarations are signed before LoteRps. Signing LoteRps first would
                    // change content inside it after its signature was computed. "Id" is passed as
                    // the identifying attribute, which conversion fills on both elements.
                    nfsecomum.AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xmlDoc);
                    nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlDoc);
                }
            }

            // From here on only the signed text is used. Re-serializing the signed document is
            // what carries the signature elements into the envelope.
            envioTexto = xmlDoc.OuterXml;
            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + envioTexto);

            // These ServicePointManager settings are process-wide. Every later HttpWebRequest in
            // the process uses them: the body is sent without waiting for a 100-continue answer,
            // and TLS 1.2 is the only protocol offered.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // The header and the signed document each sit inside CDATA, so the service receives
            // them as text in nfseCabecMsg and nfseDadosMsg. The signed text must not contain ]]>,
            // which would close the section early.
            string soap = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\"><soapenv:Header/><soapenv:Body><nfse:RecepcionarLoteRpsRequest><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" + envioTexto + "]]></nfseDadosMsg></nfse:RecepcionarLoteRpsRequest></soapenv:Body></soapenv:Envelope>";
           
            
            nfsecomum.Log.WriteLine("ENVELOPE SOAP\r\n" + soap);





            // Transmite posts the envelope with a SOAPAction ending in RecepcionarLoteRps and
            // returns the raw body. The payload arrives XML-escaped inside outputXML, so the
            // replacements that follow undo the &gt;/&lt; escaping and drop the ns2 and ns3
            // prefixes before parsing.
            string respostaOriginal = Transmite(url, certificado, "RecepcionarLoteRps", soap);

            // TRATAR RETORNO 
            respostaOriginal = respostaOriginal.Replace("&gt;&lt;/", "></").Replace("ns3:", "").Replace("ns2:", "");




            // An opening tag is restored only when its &lt; directly follows an &gt;. A &lt; after
            // text or whitespace stays escaped, so this relies on the reply having no whitespace
            // between tags.
            respostaOriginal = respostaOriginal.Replace("&gt;&lt;", "><");
            // Once the &gt;&lt; pairs are handled, a remaining &lt;/ is a closing tag that follows
            // text. For example, 123&lt;/Protocolo&gt; becomes 123</Protocolo&gt; here and
            // 123</Protocolo> after the next line.
            respostaOriginal = respostaOriginal.Replace("&lt;/", "</");
            respostaOriginal = respostaOriginal.Replace("&gt;", ">");

            // Removes the envelope head and the escaped declaration as one literal string. It
            // matches only if the reply carries exactly these characters; any difference leaves
            // the text in place for LoadXml below.
            respostaOriginal = respostaOriginal.Replace("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><ns2:RecepcionarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><outputXML>&lt;?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "");
            respostaOriginal = respostaOriginal.Replace("</outputXML></ns2:RecepcionarLoteRpsResponse></soap:Body></soap:Envelope>", "");
            // Exact-match replacement of the reply root's start tag with a bare one carrying no
            // namespace declarations. The lookups below match by local name in any namespace
            // either way.
            respostaOriginal = respostaOriginal.Replace("<EnviarLoteRpsResposta xmlns:ns2=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:ns3=\"http://www.giss.com.br/enviar-lote-rps-resposta-v2_04.xsd\">", "<EnviarLoteRpsResposta>");

            // Same cut for a reply that uses the S: envelope prefix and an ISO-8859-1 declaration
            // on its payload.
            respostaOriginal = respostaOriginal.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><RecepcionarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><RecepcionarLoteRpsResponse><outputXML>&lt;?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>", "");

            // The logged text is exactly what LoadXml receives, which is the place to look when
            // parsing fails.
            nfsecomum.Log.WriteLine("RESPOSTA RETIRANDO CARACTERES\r\n" + respostaOriginal);
            XmlDocument respXML = new XmlDocument();
            // A reply that is still not well-formed throws XmlException here. The method then ends
            // without tracking files and without setting resposta.
            respXML.LoadXml(respostaOriginal);
            // Matches Protocolo by local name in any namespace. Finding one is taken as acceptance
            // of the lot, and only then are the tracking files written.
            XmlNodeList protocol = respXML.GetElementsByTagName("Protocolo", "*");
            if (protocol != null)
            {
                if (protocol.Count > 0)
                {
                    // The lotes folder is relative to the process's current directory, and the
                    // paths below join it with a backslash.
                    if (!System.IO.Directory.Exists("lotes")) { System.IO.Directory.CreateDirectory("lotes"); }

                    // The first file is named CpfCnpj.Protocolo, so CNPJ X and protocol 987 give
                    // X.987. Both files hold the same two lines, the number and the series of the
                    // first RPS only, whatever the lot size. StreamWriter overwrites an existing
                    // file of the same name.
                    String arquivo = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + protocol[0].InnerText;
                    StreamWriter sw = new StreamWriter("lotes\\" + arquivo);
                    // long.Parse drops leading zeros, so RPS number 00042 is written as 42. A
                    // non-numeric number throws FormatException after the service has already
                    // accepted the lot.
                    sw.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    sw.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    sw.Close();
                    if (!System.IO.Directory.Exists("lotes")) { System.IO.Directory.CreateDirectory("lotes"); }

                    // The second file is named CpfCnpj plus the RPS number without leading zeros,
                    // for example X.42. ConverteConsultarNfseResposta opens
                    // lotes\CpfCnpj.NumeroNfseInicial, so that lookup finds this file when the
                    // initial number equals this RPS number.
                    String arquivotemp = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
                    StreamWriter swtemp = new StreamWriter("lotes\\" + arquivotemp);
                    swtemp.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    swtemp.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    swtemp.Close();

                    nfsecomum.Log.WriteLine("Arquivo Gravado com Sucesso");
                }
            }

            // Runs whether or not a protocol was found, so error replies are also turned into the
            // host's reply format.
            resposta = this.ConverteEnviarLoteRpsResposta(respostaOriginal);

        }

        /// <summary>
        /// Empty body: it returns at once with no request sent, and resposta keeps the value the
        /// caller passed in.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        { }

        /// <summary>
        /// Queries a lot by protocol. Unlike the send path, it binds a tipos prefix at the root and
        /// renames selected elements to use it. It signs the Protocolo element and may wait a
        /// configured number of seconds before posting. The unescaped reply goes to
        /// ConverteConsultarLoteRpsResposta.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_giss204 BeltaroConsultarLoteRps " + VERSAO);

            // Seconds to wait before posting, looked up per provider by the prestador's CpfCnpj.
            // An empty value means no wait.
            string ConsultarLoteRpsTimeOut = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "timeout");

            // Only the prestador identification and the protocol are carried into the request
            // object.
            nfse_giss_204.ConsultarLoteRpsEnvio envioGiss = this.ConverteConsultarLoteRpsEnvio(envio);

            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_giss_204.ConsultarLoteRpsEnvio));
            serializer.Serialize(stream, envioGiss);
            stream.Seek(0, SeekOrigin.Begin);

            int tamanho = (int)stream.Length;
            Byte[] binFile = new Byte[stream.Length];
            stream.Read(binFile, 0, tamanho);
            string envioTexto = Encoding.UTF8.GetString(binFile);
            // The logged text still has the serializer's declarations and namespaces; the rewrites
            // below change both.
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + envioTexto);

            XmlDocument envioXML = new XmlDocument();
            // Parsed so the root's attributes can be replaced in the DOM. The element renames
            // happen later on the text.
            envioXML.LoadXml(envioTexto);
            envioTexto = envioTexto.Replace("<?xml version=\"1.0\"?>", "");


            XmlNamespaceManager ns = new XmlNamespaceManager(envioXML.NameTable);
            ns.AddNamespace("ns", "http://www.abrasf.org.br/nfse.xsd");
            ns.AddNamespace("tipos", "http://www.giss.com.br/tipos-v2_04.xsd");

            XmlNode raiz = envioXML.DocumentElement;
            // Clears the serializer's declarations. The three appended below become the root's
            // only attributes: the query namespace as default, plus tipos and dsig as prefix
            // bindings for the renamed elements and the signature.
            raiz.Attributes.RemoveAll();

            XmlAttribute attrEnviarLote = envioXML.CreateAttribute("xmlns");
            // CreateAttribute splits the qualified name, giving an attribute with prefix xmlns and
            // local name tipos, which a parser reads as a prefix declaration.
            XmlAttribute attrEnviarLote2 = envioXML.CreateAttribute("xmlns:tipos");
            XmlAttribute attrEnviarLote3 = envioXML.CreateAttribute("xmlns:dsig");

            attrEnviarLote.Value = "http://www.giss.com.br/consultar-lote-rps-envio-v2_04.xsd";
            attrEnviarLote2.Value = "http://www.giss.com.br/tipos-v2_04.xsd";
            attrEnviarLote3.Value = "http://www.w3.org/2000/09/xmldsig#";

            

            raiz.Attributes.Append(attrEnviarLote);
            raiz.Attributes.Append(attrEnviarLote2);
            raiz.Attributes.Append(attrEnviarLote3);




            // Prefixes are added by text replacement because renaming an element in the DOM would
            // require building new nodes. Each pattern matches only a bare start or end tag, so
            // <Cnpj>1</Cnpj> becomes <tipos:Cnpj>1</tipos:Cnpj>, while a tag carrying attributes
            // would keep its old name.
            envioTexto = envioXML.OuterXml;
            envioTexto = envioTexto.Replace("<Cnpj>", "<tipos:Cnpj>").Replace("</Cnpj>", "</tipos:Cnpj>");
            envioTexto = envioTexto.Replace("<InscricaoMunicipal>", "<tipos:InscricaoMunicipal>").Replace("</InscricaoMunicipal>", "</tipos:InscricaoMunicipal>");
            // Prestador and Protocolo are not renamed and stay in the root's default namespace,
            // while the identification fields inside Prestador move to tipos.
            envioTexto = envioTexto.Replace("<CpfCnpj>", "<tipos:CpfCnpj>").Replace("</CpfCnpj>", "</tipos:CpfCnpj>");

            // This log shows the request as it will be parsed for signing, with the new root
            // declarations and prefixes in place.
            nfsecomum.Log.WriteLine("ENVIO alterado \r\n" + envioTexto);

            XmlDocument xmlDoc2 = new XmlDocument();
            // Parsing the edited text checks that every tipos: tag resolves to the root's binding;
            // an unresolved prefix throws XmlException here.
            xmlDoc2.LoadXml(envioTexto);
            if (certificado != null)
            {
                // Protocolo carries no Id attribute in this request, so null is passed where the
                // send path passes "Id".
                nfsecomum.AssinadorXml.AssinaXML(certificado, "Protocolo", null, null, ref xmlDoc2);
            }
            envioTexto = xmlDoc2.OuterXml;
            nfsecomum.Log.WriteLine("ENVIO Assinado\r\n" + envioTexto);

            String soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\"><soapenv:Header/><soapenv:Body><nfse:ConsultarLoteRpsRequest><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" + envioTexto + "]]></nfseDadosMsg></nfse:ConsultarLoteRpsRequest></soapenv:Body></soapenv:Envelope>";

            // The envelope is logged before any wait, so the log shows what was ready even if the
            // call later fails.
            nfsecomum.Log.WriteLine("ENVELOPE SOAP\r\n" + soap);

            // The same process-wide settings as on the send path, repeated so this operation does
            // not depend on a send having run first.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            
            if (!string.IsNullOrEmpty(ConsultarLoteRpsTimeOut))
            {

                // Only a whole number of at least 1 causes a wait. "3" blocks this thread for 3000
                // ms, while "0", "-2", "1.5" or "abc" post at once. Values above 2147483 overflow
                // the multiplication into a wrong delay, and a negative one makes Thread.Sleep
                // throw ArgumentOutOfRangeException.
                if (int.TryParse(ConsultarLoteRpsTimeOut, out int parsedtimeconsultalote))
                {
                    if (parsedtimeconsultalote >= 1)
                    {
                        nfsecomum.Log.WriteLine("Inicio timeout: " + DateTime.Now);
                        System.Threading.Thread.Sleep(parsedtimeconsultalote * 1000);
                        nfsecomum.Log.WriteLine("Fim    timeout: " + DateTime.Now);
                    }
                }
            }

            // Posted with a SOAPAction ending in ConsultarLoteRps. Transmite's exceptions are not
            // caught here.
            string respostaOriginal = Transmite(url, certificado, "ConsultarLoteRps", soap);
            nfsecomum.Log.WriteLine("Resposta Original: " + respostaOriginal);

            // Only the ns2 prefix is removed on this path. Any ns3 prefix stays in the text that
            // is parsed.
            respostaOriginal = respostaOriginal.Replace("&gt;&lt;/", "></").Replace("ns2:", "");
            respostaOriginal = respostaOriginal.Replace("&gt;&lt;", "><");
            // Same unescaping order as the send path: a &lt; that neither follows &gt; nor starts
            // a closing tag stays escaped.
            respostaOriginal = respostaOriginal.Replace("&lt;/", "</");
            respostaOriginal = respostaOriginal.Replace("&gt;", ">");
            respostaOriginal = respostaOriginal.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>&lt;?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "");
            // Removes the matching envelope tail so that, together with the head removal, only the
            // payload document remains.
            respostaOriginal = respostaOriginal.Replace("</outputXML></ConsultarLoteRpsResponse></ConsultarLoteRpsResponse></S:Body></S:Envelope>", "");
            respostaOriginal = respostaOriginal.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>&lt;?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>", "");
            // The logged text is what ConverteConsultarLoteRpsResposta parses.
            nfsecomum.Log.WriteLine("RESPOSTA RETIRANDO CARACTERES\r\n" + respostaOriginal);

            // The conversion builds its reply only from the response text, apart from the request
            // passed along with it.
            resposta = this.ConverteConsultarLoteRpsResposta(respostaOriginal, envio);
        }

        /// <summary>
        /// Queries the NFS-e issued for one RPS. The request is reshaped by text alone. Every tag
        /// gets the tipos prefix, then the root, IdentificacaoRps and Prestador are turned back to
        /// unprefixed names that fall in the default namespace declared by the new root. The reply
        /// goes through the same unescaping as the lot query before
        /// ConverteConsultarNfseRpsResposta.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_giss204 BeltaroConsultarNfseRps " + VERSAO);

            // Copies the prestador and the RPS number, series and type, with no Id attribute
            // anywhere.
            nfse_giss_204.ConsultarNfseRpsEnvio envioGiss = this.ConverteConsultarNfseRpsEnvio(envio);

            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_giss_204.ConsultarNfseRpsEnvio));
            serializer.Serialize(stream, envioGiss);
            stream.Seek(0, SeekOrigin.Begin);

            int tamanho = (int)stream.Length;
            Byte[] binFile = new Byte[stream.Length];
            stream.Read(binFile, 0, tamanho);
            // The serialized text is edited directly from here on, with no intermediate DOM.
            string envioTexto = Encoding.UTF8.GetString(binFile);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + envioTexto);

            // The declaration must be removed first, because the next replacement would otherwise
            // turn <?xml into <tipos:?xml.
            envioTexto = envioTexto.Replace("<?xml version=\"1.0\"?>", "");
            // Every < in the text is affected. <Numero>5</Numero> becomes
            // <tipos:Numero>5<tipos:/Numero> here, and the next line repairs the closing tag to
            // </tipos:Numero>.
            envioTexto = envioTexto.Replace("<", "<tipos:");
            envioTexto = envioTexto.Replace("<tipos:/", "</tipos:");
            // The root start tag is replaced as one whole string. Both orders of the xsd and xsi
            // declarations are listed, since only an exact match swaps in the new root with its
            // default, tipos, dsig and xsi bindings. If neither matches, the root stays
            // tipos:ConsultarNfseRpsEnvio with no tipos binding, and LoadXml below throws.
            envioTexto = envioTexto.Replace("<tipos:ConsultarNfseRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseRpsEnvio xmlns=\"http://www.giss.com.br/consultar-nfse-rps-envio-v2_04.xsd\" xmlns:tipos=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:dsig=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            envioTexto = envioTexto.Replace("<tipos:ConsultarNfseRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseRpsEnvio xmlns=\"http://www.giss.com.br/consultar-nfse-rps-envio-v2_04.xsd\" xmlns:tipos=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:dsig=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            // IdentificacaoRps and Prestador lose the prefix so they fall in the root's default
            // namespace, while their child elements keep tipos:.
            envioTexto = envioTexto.Replace("<tipos:IdentificacaoRps>","<IdentificacaoRps>");
            envioTexto = envioTexto.Replace("</tipos:IdentificacaoRps>", "</IdentificacaoRps>");
            envioTexto = envioTexto.Replace("<tipos:Prestador>", "<Prestador>");
            envioTexto = envioTexto.Replace("</tipos:Prestador>", "</Prestador>");
            // Without this the closing root tag would still read tipos:ConsultarNfseRpsEnvio and
            // would not match the unprefixed start tag, so parsing would fail.
            envioTexto = envioTexto.Replace("</tipos:ConsultarNfseRpsEnvio>", "</ConsultarNfseRpsEnvio>");


            nfsecomum.Log.WriteLine("ENVIO alterado\r\n" + envioTexto);

            XmlDocument xmlDoc2 = new XmlDocument();
            // Parsing here confirms that the start and end tags pair up and every prefix resolves
            // before signing.
            xmlDoc2.LoadXml(envioTexto);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            if (certificado != null)
            {
                // Signs IdentificacaoRps with no identifying attribute name, as the lot query does
                // for Protocolo.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "IdentificacaoRps", null, null, ref xmlDoc2);
            }
            envioTexto = xmlDoc2.OuterXml;
            nfsecomum.Log.WriteLine("Envio assinado \n" + envioTexto);

            // ConsultarNfsePorRps names the request element here and, through Transmite's
            // operation argument, the SOAPAction.
            String soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\"><soapenv:Header/><soapenv:Body><nfse:ConsultarNfsePorRpsRequest><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" + envioTexto + "]]></nfseDadosMsg></nfse:ConsultarNfsePorRpsRequest></soapenv:Body></soapenv:Envelope>";
            nfsecomum.Log.WriteLine("ENVELOPE SOAP\r\n" + soap);


            string respostaOriginal = Transmite(url, certificado, "ConsultarNfsePorRps", soap);
            // The raw reply is logged before any replacement, so the escaped form the service sent
            // is kept in the log.
            nfsecomum.Log.WriteLine("Resposta Original: \r\n" + respostaOriginal);

            // Same unescaping steps as the lot query, with only the ns2 prefix removed.
            respostaOriginal = respostaOriginal.Replace("&gt;&lt;/", "></").Replace("ns2:", "");
            respostaOriginal = respostaOriginal.Replace("&gt;&lt;", "><");
            respostaOriginal = respostaOriginal.Replace("&lt;/", "</");
            respostaOriginal = respostaOriginal.Replace("&gt;", ">");
            respostaOriginal = respostaOriginal.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>&lt;?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "");
            respostaOriginal = respostaOriginal.Replace("</outputXML></ConsultarLoteRpsResponse></ConsultarLoteRpsResponse></S:Body></S:Envelope>", "");
            respostaOriginal = respostaOriginal.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>&lt;?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>", "");

            nfsecomum.Log.WriteLine("Resposta formatada \r\n" + respostaOriginal);
            resposta = this.ConverteConsultarNfseRpsResposta(respostaOriginal, envio);


        }

        /// <summary>
        /// Answers with the host's not-implemented reply for ConsultarNfseFaixa, built by
        /// nfsecomum.Rotinas. No request reaches the service.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_giss204 BeltaroConsultarNfse " + VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa");
        }

        /// <summary>
        /// Cancels one NFS-e. Conversion may shorten the note number, and the root gets the cancel,
        /// tipos and dsig bindings. The children move to tipos: by text, and InfPedidoCancelamento
        /// is signed with AssinadorGiss. The reply is judged by ConverteCancelarNfseResposta, which
        /// on success echoes the request rather than the reply.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_giss204 BeltaroCancelarNfse " + VERSAO);

            // The number shortening for long note numbers happens inside this conversion, before
            // serialization.
            nfse_giss_204.CancelarNfseEnvio envioGiss = this.ConverteCancelarNfseEnvio(envio);

            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_giss_204.CancelarNfseEnvio));
            serializer.Serialize(stream, envioGiss);
            stream.Seek(0, SeekOrigin.Begin);

            int tamanho = (int)stream.Length;
            Byte[] binFile = new Byte[stream.Length];
            stream.Read(binFile, 0, tamanho);
            string envioTexto = Encoding.UTF8.GetString(binFile);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + envioTexto);

            XmlDocument envioXML = new XmlDocument();
            // The DOM is needed only to replace the root's attributes; the element renames below
            // work on the text.
            envioXML.LoadXml(envioTexto);

         
            envioTexto = envioTexto.Replace("<?xml version=\"1.0\"?>", "");

            
            XmlNamespaceManager ns = new XmlNamespaceManager(envioXML.NameTable);
            ns.AddNamespace("ns", "http://www.abrasf.org.br/nfse.xsd");
            ns.AddNamespace("tipos", "http://www.giss.com.br/tipos-v2_04.xsd");

            XmlNode raiz = envioXML.DocumentElement;
            // As in the lot query, every serializer declaration is dropped so that the three
            // appended below are the root's only attributes.
            raiz.Attributes.RemoveAll();

            XmlAttribute attrEnviarLote = envioXML.CreateAttribute("xmlns");
            XmlAttribute attrEnviarLote2 = envioXML.CreateAttribute("xmlns:tipos");
            XmlAttribute attrEnviarLote3 = envioXML.CreateAttribute("xmlns:dsig");

            attrEnviarLote.Value = "http://www.giss.com.br/cancelar-nfse-envio-v2_04.xsd";
            attrEnviarLote2.Value = "http://www.giss.com.br/tipos-v2_04.xsd";
            attrEnviarLote3.Value = "http://www.w3.org/2000/09/xmldsig#";

            raiz.Attributes.Append(attrEnviarLote);
            raiz.Attributes.Append(attrEnviarLote2);
            raiz.Attributes.Append(attrEnviarLote3);

            envioTexto = envioXML.OuterXml;
            // The start-tag pattern leaves out > so that the element's Id attribute survives:
            // <InfPedidoCancelamento Id="c1"> becomes <tipos:InfPedidoCancelamento Id="c1">.
            // Pedido is not renamed and stays in the root's default namespace.
            envioTexto = envioTexto.Replace("<InfPedidoCancelamento", "<tipos:InfPedidoCancelamento").Replace("</InfPedidoCancelamento>", "</tipos:InfPedidoCancelamento>");
            envioTexto = envioTexto.Replace("<IdentificacaoNfse>", "<tipos:IdentificacaoNfse> ").Replace("</IdentificacaoNfse>", "</tipos:IdentificacaoNfse>");
            // The Numero pattern is plain text, so it renames every bare Numero start and end tag
            // in the request, wherever it sits.
            envioTexto = envioTexto.Replace("<Numero>", "<tipos:Numero>").Replace("</Numero>", "</tipos:Numero>");
            envioTexto = envioTexto.Replace("<CpfCnpj>", "<tipos:CpfCnpj>").Replace("</CpfCnpj>", "</tipos:CpfCnpj>");
            // Like the other renames, this matches only the exact bare tag, so a Cpf element
            // inside CpfCnpj is left in the default namespace.
            envioTexto = envioTexto.Replace("<Cnpj>", "<tipos:Cnpj>").Replace("</Cnpj>", "</tipos:Cnpj>");
            envioTexto = envioTexto.Replace("<CodigoMunicipio>", "<tipos:CodigoMunicipio>").Replace("</CodigoMunicipio>","</tipos:CodigoMunicipio>");
            envioTexto = envioTexto.Replace("<InscricaoMunicipal>", "<tipos:InscricaoMunicipal>").Replace("</InscricaoMunicipal>", "</tipos:InscricaoMunicipal>");
            envioTexto = envioTexto.Replace("<CodigoCancelamento>", "<tipos:CodigoCancelamento>").Replace("</CodigoCancelamento>", "</tipos:CodigoCancelamento>");




            nfsecomum.Log.WriteLine("ENVIO Alterado\r\n" + envioTexto);

            XmlDocument xmlDoc = new XmlDocument();
            // Parsing here confirms that every tipos: tag resolves to the root binding before
            // signing.
            xmlDoc.LoadXml(envioTexto);

            

            if (certificado != null)
            {
                // Only the cancel path uses AssinadorGiss.AssinaXMLComNamespace. The element it is
                // given by name now carries the tipos prefix in the text.
                AssinadorGiss.AssinadorGiss.AssinaXMLComNamespace(certificado, "InfPedidoCancelamento", "Id", null, ref xmlDoc);
                
                // Without a certificate, envioTexto stays the text built above, which still begins
                // with the serializer's declaration. Only the signed text has it removed.
                envioTexto = xmlDoc.OuterXml;
                // Removendo as tags também no assinado
                envioTexto = envioTexto.Replace("<?xml version=\"1.0\"?>", "");
            }

            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + envioTexto);

            //Soap 1.1
           String soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\"><soapenv:Header/><soapenv:Body><nfse:CancelarNfseRequest><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" + envioTexto + "]]></nfseDadosMsg></nfse:CancelarNfseRequest></soapenv:Body></soapenv:Envelope>";


            nfsecomum.Log.WriteLine("ENVELOPE SOAP\r\n" + soap);
            // The process-wide settings are applied just before posting. Transmite then uses the
            // CancelarNfse operation name for the SOAPAction.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string respostaOriginal = Transmite(url, certificado, "CancelarNfse", soap);
            nfsecomum.Log.WriteLine("Resposta Original: " + respostaOriginal);

            // Same unescaping steps as the queries, with only the ns2 prefix removed before
            // parsing.
            respostaOriginal = respostaOriginal.Replace("&gt;&lt;/", "></").Replace("ns2:", "");
            respostaOriginal = respostaOriginal.Replace("&gt;&lt;", "><");
            respostaOriginal = respostaOriginal.Replace("&lt;/", "</");
            respostaOriginal = respostaOriginal.Replace("&gt;", ">");
            respostaOriginal = respostaOriginal.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>&lt;?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "");
            respostaOriginal = respostaOriginal.Replace("</outputXML></ConsultarLoteRpsResponse></ConsultarLoteRpsResponse></S:Body></S:Envelope>", "");
            nfsecomum.Log.WriteLine("RESPOSTA RETIRANDO CARACTERES\r\n" + respostaOriginal);

            // envio is needed here because a successful cancel reply is rebuilt from the request.
            resposta = this.ConverteCancelarNfseResposta(respostaOriginal, envio);
        }

        #endregion

        #region funcoes GERA XML

        /// <summary>
        /// Maps the host's lot onto the nfse_giss_204 classes field by field. Five per-provider
        /// flags, read once per call by the lot's CpfCnpj, change what gets serialized, and each is
        /// on only for a case-insensitive "sim". XmlSerializer leaves out any value whose
        /// ...Specified member is false, which is how several flags drop elements.
        /// </summary>
        public nfse_giss_204.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {

            string divideAliquotaPor100 = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "divideAliquotaPor100");
            string naoEnviarValorIss = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarValorIss");
            string naoEnviarDescontoIncondicionado = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarDescontoIncondicionado");
            string naoEnviarDescontoCondicionado = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarDescontoCondicionado");
            string naoEnviarOutrasRetencoes = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarOutrasRetencoes");

            nfse_giss_204.EnviarLoteRpsEnvio dest = new nfse_giss_204.EnviarLoteRpsEnvio();
            dest.LoteRps = new nfse_giss_204.tcLoteRps();
            // A source Id of 15 becomes Lote_15. LoteRps is later signed with "Id" as its
            // identifying attribute, so this value is what that signature is tied to.
            dest.LoteRps.Id = "Lote_" + orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = VERSAO_ABRASF;
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.Prestador = new nfse_giss_204.tcIdentificacaoPessoaEmpresa();
            dest.LoteRps.Prestador.CpfCnpj = new nfse_giss_204.tcCpfCnpj();
            // Any choice other than Cnpj in the source becomes Cpf.
            dest.LoteRps.Prestador.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_giss_204.ItemChoiceType.Cnpj : nfse_giss_204.ItemChoiceType.Cpf;
            dest.LoteRps.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // The array is sized from QuantidadeRps, not from the source list. The loop reads the
            // source ListaRps at each index below that count, so the source must hold at least
            // that many entries or IndexOutOfRangeException follows. Extra entries are not sent,
            // and a count of zero gives an empty ListaRps.
            dest.LoteRps.ListaRps = new nfse_giss_204.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; ++i)
            {
                dest.LoteRps.ListaRps[i] = new nfse_giss_204.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_giss_204.tcInfDeclaracaoPrestacaoServico();
                nfse_giss_204.tcInfDeclaracaoPrestacaoServico info = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origInfo = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                info.Rps = new nfse_giss_204.tcInfRps();
                nfse_giss_204.tcInfRps destRps = info.Rps;
                nfsetipos.tcInfRps origRps = origInfo.Rps;
                // The declaration's Id is copied from the source RPS's Id.
                // InfDeclaracaoPrestacaoServico is signed by its "Id" attribute, so each RPS must
                // carry a distinct value for the signatures to refer to different elements.
                info.Id = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.Id;
                info.Competencia = origInfo.Competencia;

                info.Servico = new nfse_giss_204.tcDadosServico();
                nfse_giss_204.tcDadosServico destServico = info.Servico;
                nfsetipos.tcDadosServico origServico = origInfo.Servico;

                destRps.IdentificacaoRps = new nfse_giss_204.tcIdentificacaoRps();
                destRps.IdentificacaoRps.Numero = origRps.IdentificacaoRps.Numero;
                destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
                destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo;
                destRps.DataEmissao = origRps.DataEmissao;
                destRps.Status = origRps.Status;
                // Cleared first, so a source without a substituted RPS leaves the element out of
                // the output.
                destRps.RpsSubstituido = null;
                if (origRps.RpsSubstituido != null)
                {
                    destRps.RpsSubstituido = new nfse_giss_204.tcIdentificacaoRps();
                    destRps.RpsSubstituido.Numero = origRps.RpsSubstituido.Numero;
                    destRps.RpsSubstituido.Serie = origRps.RpsSubstituido.Serie;
                    destRps.RpsSubstituido.Tipo = origRps.RpsSubstituido.Tipo;
                }
                // RegimeEspecialTributacao is copied together with its Specified flag, so it is
                // omitted whenever the host did not mark it as present.
                info.RegimeEspecialTributacaoSpecified = origInfo.RegimeEspecialTributacaoSpecified;
                info.RegimeEspecialTributacao = origInfo.RegimeEspecialTributacao;
                info.OptanteSimplesNacional = origInfo.OptanteSimplesNacional;
                info.IncentivoFiscal = origInfo.IncentivoFiscal;

                destServico.Valores = new nfse_giss_204.tcValoresDeclaracaoServico();
                nfse_giss_204.tcValoresDeclaracaoServico destValores = destServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origValores = origServico.Valores;
                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoes = origValores.ValorDeducoes;
                // Each value travels with its Specified flag, so fields the host marked as absent
                // stay absent in the output, whatever number they hold.
                destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                destValores.ValorPis = origValores.ValorPis;
                destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                destValores.ValorCofins = origValores.ValorCofins;
                destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                destValores.ValorInss = origValores.ValorInss;
                destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                destValores.ValorIr = origValores.ValorIr;
                destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                destValores.ValorCsll = origValores.ValorCsll;
                destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                // With the flag on, OutrasRetencoes keeps its value but is not written, whatever
                // the amount.
                if (naoEnviarOutrasRetencoes.Equals("sim", StringComparison.OrdinalIgnoreCase))
                {
                    destValores.OutrasRetencoesSpecified = false;
                }
                destValores.ValorIss = origValores.ValorIss;
                destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                // With the flag on, ValorIss is both left out and zeroed, so the object holds no
                // trace of the host's tax amount.
                if (naoEnviarValorIss.Equals("sim", StringComparison.OrdinalIgnoreCase))
                {
                    destValores.ValorIssSpecified = false;
                    destValores.ValorIss = 0;
                }
                destValores.Aliquota = origValores.Aliquota;
                destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                // Applied to the copied rate whether or not AliquotaSpecified is set: 5 becomes
                // 0.05 and 2.5 becomes 0.025. The source object is not changed.
                if (divideAliquotaPor100.Equals("sim", StringComparison.OrdinalIgnoreCase))
                {
                    destValores.Aliquota = DivideAliquotaPor100(destValores.Aliquota);
                }
                // Both discounts are copied with their flags first; the checks below can only
                // switch a flag off, never on.
                destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;

                // A discount is left out only when the flag is on and its value is zero, whatever
                // the culture and the number of decimal places (0m and 0.00m alike).
                if ((naoEnviarDescontoCondicionado.Equals("sim", StringComparison.OrdinalIgnoreCase))
                    && (String.IsNullOrEmpty(destValores.DescontoCondicionado.ToString())
                    || (destValores.DescontoCondicionado == 0)))
                {
                    destValores.DescontoCondicionadoSpecified = false;
                }
                if ((naoEnviarDescontoIncondicionado.Equals("sim", StringComparison.OrdinalIgnoreCase))
                    && (String.IsNullOrEmpty(destValores.DescontoIncondicionado.ToString())
                    || (destValores.DescontoIncondicionado == 0)))
                {
                    destValores.DescontoIncondicionadoSpecified = false;
                }

                destServico.IssRetido = origServico.IssRetido;
                destServico.ResponsavelRetencao = origServico.ResponsavelRetencao;
                // An unlisted item code falls back to Item0101 in RetornItemLista, so it is sent
                // as 01.01 rather than rejected.
                destServico.ItemListaServico = this.RetornItemLista(origServico.ItemListaServico);
                destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                destServico.CodigoCnae = origServico.CodigoCnae;
                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;
                // Fixed default country code for every RPS. Only the ExigibilidadeISS 4 branch
                // inside the tomador block below can replace it.
                destServico.CodigoPais = "0076";


                destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
                destServico.MunicipioIncidenciaSpecified = false;
                // For ExigibilidadeISS 1, 6 or 7, the incidence municipality is set to the
                // service's own municipality. For any other value MunicipioIncidencia is left out.
                if ((origServico.ExigibilidadeISS == 1)
                    || (origServico.ExigibilidadeISS == 6)
                    || (origServico.ExigibilidadeISS == 7))
                {
                    destServico.MunicipioIncidenciaSpecified = true;
                    destServico.MunicipioIncidencia = origServico.CodigoMunicipio;
                }
                destServico.NumeroProcesso = origServico.NumeroProcesso;

                // The per-RPS Prestador comes from the RPS's own data, not from the lot-level
                // CpfCnpj used above.
                info.Prestador = new nfse_giss_204.tcIdentificacaoPessoaEmpresa();
                info.Prestador.CpfCnpj = new nfse_giss_204.tcCpfCnpj();
                info.Prestador.CpfCnpj.ItemElementName = (origInfo.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_giss_204.ItemChoiceType.Cnpj : nfse_giss_204.ItemChoiceType.Cpf;
                info.Prestador.CpfCnpj.Item = origInfo.Prestador.CpfCnpj.Item;
                info.Prestador.InscricaoMunicipal = origInfo.Prestador.InscricaoMunicipal;

                // Without a source Tomador, TomadorServico stays null and is not serialized, and
                // the country-code lookup further down is skipped as well. An RPS with
                // ExigibilidadeISS 4 but no tomador therefore keeps the fixed code. A Tomador
                // whose parts are all null yields an empty TomadorServico, which
                // BeltaroEnviarLoteRps may strip.
                if (origInfo.Tomador != null)
                {
                    info.TomadorServico = new nfse_giss_204.tcDadosTomador();
                    nfse_giss_204.tcDadosTomador destTomador = info.TomadorServico;
                    nfsetipos.tcDadosTomador origTomador = origInfo.Tomador;

                    // IdentificacaoTomador is created whenever the source has one, even if its
                    // CpfCnpj is null, and InscricaoMunicipal is copied in either case.
                    if (origTomador.IdentificacaoTomador != null)
                    {
                        destTomador.IdentificacaoTomador = new nfse_giss_204.tcIdentificacaoPessoaEmpresa();

                        if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destTomador.IdentificacaoTomador.CpfCnpj = new nfse_giss_204.tcCpfCnpj();
                            destTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_giss_204.ItemChoiceType.Cnpj : nfse_giss_204.ItemChoiceType.Cpf;
                            destTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }

                    // RazaoSocial is copied as given. A null value is simply not written by the
                    // serializer.
                    destTomador.RazaoSocial = origTomador.RazaoSocial;
                    // Reads ComplementoServicos at the same index as the RPS, so that array must
                    // have an entry for each RPS that reaches this branch. A null country code
                    // keeps the fixed value, and a Bacen code is turned into the country table's.
                    if (origServico.ExigibilidadeISS == 4)
                    {
                        // A code that the table does not contain is sent exactly as the host gave
                        // it.
                        if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                            destServico.CodigoPais = Paises.PesquisaPaises(orig.ComplementoServicos[i].Servico.CodigoPais);
                    }

                    if (origTomador.Endereco != null)
                    {
                        // The address goes into the choice member Item as a tcEndereco.
                        // destEndereco is a cast of that same object, so the writes below fill
                        // Item.
                        destTomador.Item = new nfse_giss_204.tcEndereco();
                        nfse_giss_204.tcEndereco destEndereco = (nfse_giss_204.tcEndereco)destTomador.Item;

                        destEndereco.Endereco = origTomador.Endereco.Endereco;
                        destEndereco.Numero = origTomador.Endereco.Numero;
                        destEndereco.Complemento = origTomador.Endereco.Complemento;
                        destEndereco.Bairro = origTomador.Endereco.Bairro;
                        destEndereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                        // SelecionaUF upper-cases before matching, so "sp" gives SP. Anything it
                        // does not recognize gives DF, and a null Uf throws.
                        destEndereco.Uf = this.SelecionaUF(origTomador.Endereco.Uf);
                        destEndereco.Cep = origTomador.Endereco.Cep;
                    }

                    // Nothing in this conversion sets Intermediario, so no intermediary is ever
                    // sent.
                    info.Intermediario = null;
                }
            }

            return dest;

        }

        /// <summary>
        /// Normalizes the send reply into EnviarLoteRpsResposta in the host's namespace, in one of
        /// three shapes. It writes a single message from CodigoErro/MensagemErro, a list built from
        /// MensagemRetorno elements, or the success triple NumeroLote, DataRecebimento and
        /// Protocolo. Any exception, including a reply that does not parse, is logged and replaced
        /// by a fixed E99 message.
        /// </summary>
        private string ConverteEnviarLoteRpsResposta(string orig)
        {
            #region trativa antiga

            string retorno = "";
            XmlDocument temp1 = new XmlDocument();
            XmlNodeList dtRcbt = null;
            XmlNodeList msgRetorno = null;


            // If none of the branches below assigns retorno, the reply text is returned unchanged.
            retorno = orig;
            try
            {

                temp1.LoadXml(retorno);
                dtRcbt = temp1.GetElementsByTagName("DataRecebimento", "*");
                msgRetorno = temp1.GetElementsByTagName("MensagemRetorno", "*");

                // All three lookups match by local name in any namespace and return empty lists,
                // not null, when nothing is found.
                XmlNodeList codErro = temp1.GetElementsByTagName("CodigoErro", "*");
                XmlNodeList msgErro = temp1.GetElementsByTagName("MensagemErro", "*");
                XmlNodeList correcao = temp1.GetElementsByTagName("Correcao", "*");

                if (codErro != null && codErro.Count > 0)
                {
                    // Only the first CodigoErro is reported, paired with the first MensagemErro.
                    // If there is a CodigoErro but no MensagemErro, msgErro[0] is null and the E99
                    // reply results.
                    retorno = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codErro[0].InnerText + "</Codigo><Mensagem>" + msgErro[0].InnerText + "</Mensagem>";
                    if (correcao != null)
                    {
                        if (correcao.Count > 0)
                        {
                            // Correcao is added only when present and non-empty, so an empty
                            // Correcao element adds nothing.
                            if (correcao[0].InnerText != "")
                            {
                                retorno = retorno + "<Correcao>" + correcao[0].InnerText + "</Correcao>";
                            }
                        }
                    }

                    retorno = retorno + "</MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";

                }
                else
                {
                    if (msgRetorno != null)
                    {
                        if (msgRetorno.Count > 0)
                        {
                            string strTemp = "";
                            // Children are read by position, not by name: child 0 is taken as
                            // Codigo, 1 as Mensagem and 2 as Correcao. A MensagemRetorno with
                            // fewer than three child nodes makes Item(2) null and ends in the E99
                            // reply.
                            foreach (XmlNode node in msgRetorno)
                            {
                                strTemp = strTemp + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem>";
                                if (node.ChildNodes.Item(2).InnerText != null)
                                {
                                    if (node.ChildNodes.Item(2).InnerText != "")
                                    {
                                        strTemp = strTemp + "<Correcao>" + node.ChildNodes.Item(2).InnerText + "</Correcao>";

                                    }
                                }
                                strTemp = strTemp + "</MensagemRetorno>";
                            }
                            retorno = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + strTemp + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                        }
                        else
                        {
                            // Reached only when neither error shape is present. NumeroLote,
                            // Protocolo and DataRecebimento must all exist, since a missing one
                            // makes [0] null and the reply becomes E99.
                            string nlote = temp1.GetElementsByTagName("NumeroLote", "*")[0].InnerText;
                            string prctl = temp1.GetElementsByTagName("Protocolo", "*")[0].InnerText;
                            retorno = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + nlote + "</NumeroLote><DataRecebimento>" + dtRcbt[0].InnerText + "</DataRecebimento><Protocolo>" + prctl + "</Protocolo></EnviarLoteRpsResposta>";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("ERRO converteEnviarLoteRpsRespostaOrig(): " + e.ToString());
                // Fixed fallback for every failure above. The detail is kept only in the log.
                retorno = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_giss204</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";

            }

            return retorno;

            #endregion
        }


        

        /// <summary>
        /// Copies only the prestador identification and the protocol. The choice mapping turns
        /// anything but Cnpj into Cpf.
        /// </summary>
        public nfse_giss_204.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_giss_204.ConsultarLoteRpsEnvio dest = new nfse_giss_204.ConsultarLoteRpsEnvio();

            dest.Prestador = new nfse_giss_204.tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new nfse_giss_204.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_giss_204.ItemChoiceType.Cnpj : nfse_giss_204.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;

            return dest;
        }

        /// <summary>
        /// Copies the prestador and the RPS number, series and type unchanged, with no Id
        /// attribute.
        /// </summary>
        public nfse_giss_204.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_giss_204.ConsultarNfseRpsEnvio dest = new nfse_giss_204.ConsultarNfseRpsEnvio();

            dest.Prestador = new nfse_giss_204.tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new nfse_giss_204.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_giss_204.ItemChoiceType.Cnpj : nfse_giss_204.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_giss_204.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return dest;

        }

        /// <summary>
        /// Builds a range query from the same prestador mapping, the initial and final NFS-e
        /// numbers and the page, all copied unchanged.
        /// </summary>
        public nfse_giss_204.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            nfse_giss_204.ConsultarNfseFaixaEnvio dest = new nfse_giss_204.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_giss_204.tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new nfse_giss_204.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_giss_204.ItemChoiceType.Cnpj : nfse_giss_204.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;

            dest.Faixa = new nfse_giss_204.ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            return dest;
        }

        public nfse_giss_204.CancelarNfseEnvio ConverteCancelarNfseEnvio (nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            nfse_giss_204.CancelarNfseEnvio dest = new nfse_giss_204.CancelarNfseEnvio();
            dest.Pedido = new nfse_giss_204.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_giss_204.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_giss_204.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_giss_204.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_giss_204.ItemChoiceType.Cnpj : nfse_giss_204.ItemChoiceType.Cpf;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            
            // A number longer than 11 characters after trimming loses its first four characters
            // and any leading zeros: 999900000123 gives 00000123 and then 123. Shorter numbers
            // pass through unchanged. Substring works on the untrimmed string, and a remainder
            // with non-digits or beyond the long range throws.
            string numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            
            if (numero.Trim().Length > 11)
            {
                 numero = long.Parse(numero.Substring(4)).ToString();
            }
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
      
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            // CodigoCancelamento is passed through from the request. The confirmation built by
            // MontaRetCancelamento ignores it and writes its own value.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;

            return dest;
        }


        #endregion
        #region Funcoes Plugin CONVERTE RETORNOS
        /// <summary>
        /// Treats any Numero element in the reply as a successful cancellation and returns a
        /// confirmation rebuilt from the request by MontaRetCancelamento; otherwise it builds a
        /// message list. The success form starts with an XML declaration and the error forms do
        /// not. Parse failures and missing elements end in the fixed E99 reply.
        /// </summary>
        public string ConverteCancelarNfseResposta(string orig, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            string temp;
            try
            {
                XmlDocument xmlResp = new XmlDocument();
                XmlNodeList cNumero = null;

                xmlResp.LoadXml(orig);
                // Matches Numero by local name anywhere in the reply, so any Numero, even one
                // inside an error structure, counts as success.
                cNumero = xmlResp.GetElementsByTagName("Numero", "*");

                if ((cNumero != null) && (cNumero.Count > 0))
                {
                    temp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaRetCancelamento(orig, envio) + "</CancelarNfseResposta>";
                }
                else
                {
                    XmlNodeList cListaMensagemRetorno = xmlResp.GetElementsByTagName("ListaMensagemRetorno", "*");
                    // Only the first Codigo in the document is used, for every message. With no
                    // Codigo at all, codigoret[0] is null and the catch supplies E99, so the
                    // empty-string check below can only fire for an empty Codigo element.
                    XmlNodeList codigoret = xmlResp.GetElementsByTagName("Codigo", "*");
                    string codigo = codigoret[0].InnerText;
                    string msgRetAux = "";
                    // One MensagemRetorno is written per ListaMensagemRetorno, not per message
                    // inside it. Its Mensagem is the InnerText of the list's first child, which
                    // for a nested element is the joined text of all its descendants, code and
                    // message run together.
                    foreach (XmlNode node in cListaMensagemRetorno)
                    {
                        if ((codigo == null) || (codigo.Equals("")))
                        {
                            codigo = "E99";
                        }

                        msgRetAux = msgRetAux + "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" +
                                    node.ChildNodes.Item(0).InnerText + "</Mensagem></MensagemRetorno>";
                    }

                    // With no ListaMensagemRetorno but a Codigo present, the list comes out empty.
                    temp = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetAux + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                temp = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_giss204</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";

            }

            return temp;
        }

        /// <summary>
        /// Builds the confirmation from the request and the local clock only, not from the service
        /// reply. It uses the note number as the host sent it, before any shortening in
        /// ConverteCancelarNfseEnvio. The document goes inside a Cnpj element whatever its kind,
        /// and CodigoCancelamento is fixed at 2 with versao 2.01.
        /// </summary>
        public string MontaRetCancelamento(string respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            string numNota = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            string cnpjPrestador = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // Local time in the form yyyy-MM-ddTHH:mm:ss with no offset. T is not a format
            // specifier, so it is copied literally.
            string hora = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string retorno;
            // Values are joined in without escaping, so a request field holding < or & would make
            // the reply malformed XML.
            retorno = "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + numNota +
                "</Numero><CpfCnpj><Cnpj>" + cnpjPrestador + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal +
                "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() +
                "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" +
                        hora + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";

            return retorno;

        }
        /// <summary>
        /// Copies code, message and correction for each entry. A null or empty source list returns
        /// without touching dest, so dest.MensagemRetorno keeps whatever it held.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_giss_204.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if ((orig.MensagemRetorno == null) || (orig.MensagemRetorno.Length == 0)) return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; ++i)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }
        /// <summary>
        /// Same copy for lot messages, including each entry's RPS identification. An entry whose
        /// IdentificacaoRps is null throws NullReferenceException.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_giss_204.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if ((orig.MensagemRetorno == null) || (orig.MensagemRetorno.Length == 0)) return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; ++i)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }
        private void ConverteNfse(nfse_giss_204.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
           

        }

        /// <summary>
        /// Returns Situacao 4 with one CompNfse when the reply holds both a Numero and a CompNfse.
        /// Otherwise it returns a message reply whose Situacao comes from the reply. Values come
        /// from the first element of each name in document order, so the NFS-e Numero must come
        /// before any RPS Numero in the reply. Exceptions give a Situacao 1 reply with E99.
        /// </summary>
        public string ConverteConsultarLoteRpsResposta(string respPref, nfsetipos.BeltaroConsultarLoteRpsEnvio envio)
        {
            string retorno = "";
            try
            {
                XmlDocument xmlResp = new XmlDocument();
                xmlResp.LoadXml(respPref);
                XmlNodeList cListaMensagemRetorno = null;
                XmlNodeList cDataEmissao = xmlResp.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList cNumero = xmlResp.GetElementsByTagName("Numero", "*");
                XmlNodeList cCompNfse = xmlResp.GetElementsByTagName("CompNfse", "*");
                XmlNodeList cIdentificacaoRps = xmlResp.GetElementsByTagName("IdentificacaoRps", "*");
                XmlNodeList cCodigoVerificacao = xmlResp.GetElementsByTagName("CodigoVerificacao", "*");

                string msgRetAux = "";
                string tmpSituacao = "";
                if ((cNumero != null) && (cNumero.Count > 0) && (cCompNfse.Count > 0))
                {
                    // Numero, CodigoVerificacao and DataEmissao are first occurrences. The RPS
                    // number and series are the first two children of the first IdentificacaoRps,
                    // taken by position. Tipo and Status are fixed at 1, and Competencia repeats
                    // DataEmissao. A missing CodigoVerificacao makes [0] null, which gives the E99
                    // reply.
                    retorno = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao>" +
                              "<ListaNfse><CompNfse><Nfse><InfNfse>" +
                              "<Numero>" + cNumero[0].InnerText + "</Numero>" +
                              "<CodigoVerificacao>" + cCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                              "<DataEmissao>" + cDataEmissao[0].InnerText + "</DataEmissao>" +
                              "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                              "<Numero>" + cIdentificacaoRps[0].ChildNodes[0].InnerText + "</Numero><Serie>" + cIdentificacaoRps[0].ChildNodes[1].InnerText + "</Serie><Tipo>1</Tipo>" +
                              "</IdentificacaoRps><DataEmissao>" + cDataEmissao[0].InnerText + "</DataEmissao>" +
                              "<Status>1</Status></Rps><Competencia>" + cDataEmissao[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";

                }
                else
                {
                    cListaMensagemRetorno = xmlResp.GetElementsByTagName("MensagemRetorno", "*");
                    // With MensagemRetorno present, one E97 message carries the first Mensagem's
                    // text and the reply's Situacao, so a reply with messages but no Situacao
                    // yields Situacao 1. With neither an NFS-e nor messages, Situacao is written
                    // empty and the list has no entries.
                    if (cListaMensagemRetorno.Count > 0)
                    {
                        nfsecomum.Log.WriteLine("Erro consultar lotes");
                        XmlNodeList msg = xmlResp.GetElementsByTagName("Mensagem", "*");
                        XmlNodeList cTmpSituacao = xmlResp.GetElementsByTagName("Situacao", "*");
                        tmpSituacao = cTmpSituacao.Count > 0 ? cTmpSituacao[0].InnerText : "1";
                        msgRetAux = "<MensagemRetorno><Codigo>E97</Codigo><Mensagem>" + msg[0].InnerText + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>";
                    }
                    retorno = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + tmpSituacao + "</Situacao>" +
                        "<ListaMensagemRetorno>" + msgRetAux + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";

                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch " + e.Message);
                retorno = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_giss204</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";

            }
            return retorno;
        }
        /// <summary>
        /// Succeeds when any Numero exists and is built like the lot query, but without Situacao or
        /// ListaNfse. Otherwise each Codigo is paired with the Mensagem at the same index, or E999
        /// is reported when the reply has no ListaMensagemRetorno. The E99 fallback appends the
        /// exception message directly after the plugin text.
        /// </summary>
        public String ConverteConsultarNfseRpsResposta(string respPref, nfsetipos.BeltaroConsultarNfseRpsEnvio envio)
        {
            string retorno = "";
            try
            {
                XmlDocument xmlResp = new XmlDocument();
                xmlResp.LoadXml(respPref);
                XmlNodeList cListaMensagemRetorno = xmlResp.GetElementsByTagName("ListaMensagemRetorno", "*");
                XmlNodeList cDataEmissao = xmlResp.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList cNumero = xmlResp.GetElementsByTagName("Numero", "*");
                XmlNodeList cCodigoVerificacao = xmlResp.GetElementsByTagName("CodigoVerificacao", "*");
                XmlNodeList cIdentificacaoRps = xmlResp.GetElementsByTagName("IdentificacaoRps", "*");

                string msgRetAux = "";

                // Only Numero is tested. A reply with Numero but no CodigoVerificacao, DataEmissao
                // or IdentificacaoRps hits a null [0] and ends in E99.
                if ((cNumero != null) && (cNumero.Count > 0))
                {
                    retorno = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse>" +
                              "<Numero>" + cNumero[0].InnerText + "</Numero>" +
                              "<CodigoVerificacao>" + cCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                              "<DataEmissao>" + cDataEmissao[0].InnerText + "</DataEmissao>" +
                              "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                              "<Numero>" + cIdentificacaoRps[0].ChildNodes[0].InnerText + "</Numero><Serie>" + cIdentificacaoRps[0].ChildNodes[1].InnerText + "</Serie><Tipo>1</Tipo>" +
                              "</IdentificacaoRps><DataEmissao>" + cDataEmissao[0].InnerText + "</DataEmissao>" +
                              "<Status>1</Status></Rps><Competencia>" + cDataEmissao[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";

                }
                else
                {
                    if (cListaMensagemRetorno.Count == 0)
                    {
                        msgRetAux = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura vazia</Mensagem><Correcao>A resposta da prefeitura está vazia. Tente efetuar a consulta novamente.</Correcao></MensagemRetorno>";

                    }
                    else
                    {
                        XmlNodeList cCodigo = xmlResp.GetElementsByTagName("Codigo", "*");
                        XmlNodeList cMensagem = xmlResp.GetElementsByTagName("Mensagem", "*");

                        // Pairing is by index across the whole document. If there are fewer
                        // Mensagem than Codigo elements, cMensagem[i] is null and the catch takes
                        // over. No Correcao is carried over.
                        for (int i = 0; i < cCodigo.Count; ++i)
                        {

                            msgRetAux = msgRetAux + "<MensagemRetorno><Codigo>" + cCodigo[i].InnerText +
                                   "</Codigo><Mensagem>" + cMensagem[i].InnerText + "</Mensagem></MensagemRetorno>";
                        }
                    }
                    retorno = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                       "<ListaMensagemRetorno>" + msgRetAux + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";

                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch " + e.Message);
                retorno = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_giss204" + e.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
            return retorno;

        }
        /// <summary>
        /// Depends on the tracking file written after a successful send. It opens
        /// lotes\CpfCnpj.NumeroNfseInicial before looking at the reply, so a missing file ends in
        /// the E99 reply even when the service returned a note. The file's first line becomes the
        /// RPS number and the second the series.
        /// </summary>
        public string ConverteConsultarNfseResposta(string respPref, nfsetipos.BeltaroConsultarNfseEnvio envio)
        {

            string retorno = "";
            try
            {
                String lote = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
                // Same relative folder and backslash as when the file was written, so the current
                // directory must match that of the sending process.
                StreamReader sr = new StreamReader("lotes\\" + lote);
                string num = sr.ReadLine();
                string ser = sr.ReadLine();
                sr.Close();

                XmlDocument xmlResp = new XmlDocument();
                XmlNodeList msgCod = null;
                XmlNodeList cDataEmissao = null;
                XmlNodeList cNumero = null;
                XmlNodeList cCodigoVerificacao = null;
                xmlResp.LoadXml(respPref);
                cDataEmissao = xmlResp.GetElementsByTagName("DataEmissao", "*");
                cNumero = xmlResp.GetElementsByTagName("Numero", "*");
                cCodigoVerificacao = xmlResp.GetElementsByTagName("CodigoVerificacao", "*");
                string mensagem = "";
                // The success reply uses the first Numero, CodigoVerificacao and DataEmissao in
                // document order. A missing CodigoVerificacao makes [0] null and gives E99.
                if (cNumero != null && cNumero.Count > 0)
                {
                    // The RPS number and series come from the tracking file. Tipo and Status are
                    // 1, and Competencia repeats DataEmissao.
                    retorno = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse>" +
                              "<Numero>" + cNumero[0].InnerText + "</Numero>" +
                              "<CodigoVerificacao>" + cCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                              "<DataEmissao>" + cDataEmissao[0].InnerText + "</DataEmissao>" +
                              "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                              "<Numero>" + num + "</Numero><Serie>" + ser + "</Serie><Tipo>1</Tipo>" +
                              "</IdentificacaoRps><DataEmissao>" + cDataEmissao[0].InnerText + "</DataEmissao>" +
                              "<Status>1</Status></Rps><Competencia>" + cDataEmissao[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";

                }
                else
                {

                    if (cNumero == null || cNumero.Count == 0)
                    {
                        // With no MensagemRetorno, an E999 "empty reply" message is written first,
                        // and any Codigo elements found are still appended after it.
                        msgCod = xmlResp.GetElementsByTagName("MensagemRetorno", "*");
                        if (msgCod.Count == 0)
                        {
                            mensagem = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                        }
                        XmlNodeList cCodigo = xmlResp.GetElementsByTagName("Codigo", "*");
                        XmlNodeList cMensagem = xmlResp.GetElementsByTagName("Mensagem", "*");
                        XmlNodeList cCorrecao = xmlResp.GetElementsByTagName("Correcao", "*");

                        Int32 tam = cCodigo.Count;

                        // Codigo, Mensagem and Correcao are paired by index. A message without a
                        // Correcao, or fewer Mensagem than Codigo, makes the indexer return null
                        // and turns the reply into E99.
                        for (int i = 0; i < tam; ++i)
                        {

                            mensagem = mensagem + "<MensagemRetorno><Codigo>" + cCodigo[i].InnerText +
                                "</Codigo><Mensagem>" + cMensagem[i].InnerText + "</Mensagem><Correcao>" + cCorrecao[i].InnerText + "</Correcao></MensagemRetorno>";
                            nfsecomum.Log.WriteLine("RESP " + mensagem);
                        }
                    }
                    else
                    {
                        mensagem = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
                    }

                    retorno = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + mensagem + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";

                }

            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch " + e.Message);
                // The exception message is concatenated directly after the plugin text, without a
                // separator.
                retorno = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_giss204" + e.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
            return retorno;

        }
        #endregion
        /// <summary>
        /// Exact, case-sensitive match on the NN.NN form, so "14.01" gives Item1401. Any other
        /// string, such as "1401", "14.1" or " 14.01", falls through to Item0101 with no error, and
        /// a null argument throws NullReferenceException.
        /// </summary>
        public nfse_giss_204.tsItemListaServico RetornItemLista(string itemlista)
        {
            if (itemlista.Equals("01.01")) return nfse_giss_204.tsItemListaServico.Item0101;
            if (itemlista.Equals("01.02")) return nfse_giss_204.tsItemListaServico.Item0102;
            if (itemlista.Equals("01.03")) return nfse_giss_204.tsItemListaServico.Item0103;
            if (itemlista.Equals("01.04")) return nfse_giss_204.tsItemListaServico.Item0104;
            if (itemlista.Equals("01.05")) return nfse_giss_204.tsItemListaServico.Item0105;
            if (itemlista.Equals("01.06")) return nfse_giss_204.tsItemListaServico.Item0106;
            if (itemlista.Equals("01.07")) return nfse_giss_204.tsItemListaServico.Item0107;
            if (itemlista.Equals("01.08")) return nfse_giss_204.tsItemListaServico.Item0108;
            if (itemlista.Equals("02.01")) return nfse_giss_204.tsItemListaServico.Item0201; 
            if (itemlista.Equals("03.02")) return nfse_giss_204.tsItemListaServico.Item0302;
            if (itemlista.Equals("03.03")) return nfse_giss_204.tsItemListaServico.Item0303;
            if (itemlista.Equals("03.04")) return nfse_giss_204.tsItemListaServico.Item0304;
            if (itemlista.Equals("03.05")) return nfse_giss_204.tsItemListaServico.Item0305;
            if (itemlista.Equals("04.01")) return nfse_giss_204.tsItemListaServico.Item0401;
            if (itemlista.Equals("04.02")) return nfse_giss_204.tsItemListaServico.Item0402;
            if (itemlista.Equals("04.03")) return nfse_giss_204.tsItemListaServico.Item0403;
            if (itemlista.Equals("04.04")) return nfse_giss_204.tsItemListaServico.Item0404;
            if (itemlista.Equals("04.05")) return nfse_giss_204.tsItemListaServico.Item0405;
            if (itemlista.Equals("04.06")) return nfse_giss_204.tsItemListaServico.Item0406;
            if (itemlista.Equals("04.07")) return nfse_giss_204.tsItemListaServico.Item0407;
            if (itemlista.Equals("04.08")) return nfse_giss_204.tsItemListaServico.Item0408;
            if (itemlista.Equals("04.09")) return nfse_giss_204.tsItemListaServico.Item0409;
            if (itemlista.Equals("04.10")) return nfse_giss_204.tsItemListaServico.Item0410;
            if (itemlista.Equals("04.11")) return nfse_giss_204.tsItemListaServico.Item0411;
            if (itemlista.Equals("04.12")) return nfse_giss_204.tsItemListaServico.Item0412;
            if (itemlista.Equals("04.13")) return nfse_giss_204.tsItemListaServico.Item0413;
            if (itemlista.Equals("04.14")) return nfse_giss_204.tsItemListaServico.Item0414;
            if (itemlista.Equals("04.15")) return nfse_giss_204.tsItemListaServico.Item0415;
            if (itemlista.Equals("04.16")) return nfse_giss_204.tsItemListaServico.Item0416;
            if (itemlista.Equals("04.17")) return nfse_giss_204.tsItemListaServico.Item0417;
            if (itemlista.Equals("04.18")) return nfse_giss_204.tsItemListaServico.Item0418;
            if (itemlista.Equals("04.19")) return nfse_giss_204.tsItemListaServico.Item0419;
            if (itemlista.Equals("04.20")) return nfse_giss_204.tsItemListaServico.Item0420;
            if (itemlista.Equals("04.21")) return nfse_giss_204.tsItemListaServico.Item0421;
            if (itemlista.Equals("04.22")) return nfse_giss_204.tsItemListaServico.Item0422;
            if (itemlista.Equals("04.23")) return nfse_giss_204.tsItemListaServico.Item0423;
            if (itemlista.Equals("05.01")) return nfse_giss_204.tsItemListaServico.Item0501;
            if (itemlista.Equals("05.02")) return nfse_giss_204.tsItemListaServico.Item0502;
            if (itemlista.Equals("05.03")) return nfse_giss_204.tsItemListaServico.Item0503;
            if (itemlista.Equals("05.04")) return nfse_giss_204.tsItemListaServico.Item0504;
            if (itemlista.Equals("05.05")) return nfse_giss_204.tsItemListaServico.Item0505;
            if (itemlista.Equals("05.06")) return nfse_giss_204.tsItemListaServico.Item0506;
            if (itemlista.Equals("05.07")) return nfse_giss_204.tsItemListaServico.Item0507;
            if (itemlista.Equals("05.08")) return nfse_giss_204.tsItemListaServico.Item0508;
            if (itemlista.Equals("05.09")) return nfse_giss_204.tsItemListaServico.Item0509;
            if (itemlista.Equals("06.01")) return nfse_giss_204.tsItemListaServico.Item0601;
            if (itemlista.Equals("06.02")) return nfse_giss_204.tsItemListaServico.Item0602;
            if (itemlista.Equals("06.03")) return nfse_giss_204.tsItemListaServico.Item0603;
            if (itemlista.Equals("06.04")) return nfse_giss_204.tsItemListaServico.Item0604;
            if (itemlista.Equals("06.05")) return nfse_giss_204.tsItemListaServico.Item0605;
            if (itemlista.Equals("07.01")) return nfse_giss_204.tsItemListaServico.Item0701;
            if (itemlista.Equals("07.02")) return nfse_giss_204.tsItemListaServico.Item0702;
            if (itemlista.Equals("07.03")) return nfse_giss_204.tsItemListaServico.Item0703;
            if (itemlista.Equals("07.04")) return nfse_giss_204.tsItemListaServico.Item0704;
            if (itemlista.Equals("07.05")) return nfse_giss_204.tsItemListaServico.Item0705;
            if (itemlista.Equals("07.06")) return nfse_giss_204.tsItemListaServico.Item0706;
            if (itemlista.Equals("07.07")) return nfse_giss_204.tsItemListaServico.Item0707;
            if (itemlista.Equals("07.08")) return nfse_giss_204.tsItemListaServico.Item0708;
            if (itemlista.Equals("07.09")) return nfse_giss_204.tsItemListaServico.Item0709;
            if (itemlista.Equals("07.10")) return nfse_giss_204.tsItemListaServico.Item0710;
            if (itemlista.Equals("07.11")) return nfse_giss_204.tsItemListaServico.Item0711;
            if (itemlista.Equals("07.12")) return nfse_giss_204.tsItemListaServico.Item0712;
            if (itemlista.Equals("07.13")) return nfse_giss_204.tsItemListaServico.Item0713;
            if (itemlista.Equals("07.16")) return nfse_giss_204.tsItemListaServico.Item0716;
            if (itemlista.Equals("07.17")) return nfse_giss_204.tsItemListaServico.Item0717;
            if (itemlista.Equals("07.18")) return nfse_giss_204.tsItemListaServico.Item0718;
            if (itemlista.Equals("07.19")) return nfse_giss_204.tsItemListaServico.Item0719;
            if (itemlista.Equals("07.20")) return nfse_giss_204.tsItemListaServico.Item0720;
            if (itemlista.Equals("07.21")) return nfse_giss_204.tsItemListaServico.Item0721;
            if (itemlista.Equals("07.22")) return nfse_giss_204.tsItemListaServico.Item0722;
            if (itemlista.Equals("08.01")) return nfse_giss_204.tsItemListaServico.Item0801;
            if (itemlista.Equals("08.02")) return nfse_giss_204.tsItemListaServico.Item0802;
            if (itemlista.Equals("09.01")) return nfse_giss_204.tsItemListaServico.Item0901;
            if (itemlista.Equals("09.02")) return nfse_giss_204.tsItemListaServico.Item0902;
            if (itemlista.Equals("09.03")) return nfse_giss_204.tsItemListaServico.Item0903;
            if (itemlista.Equals("10.01")) return nfse_giss_204.tsItemListaServico.Item1001;
            if (itemlista.Equals("10.02")) return nfse_giss_204.tsItemListaServico.Item1002;
            if (itemlista.Equals("10.03")) return nfse_giss_204.tsItemListaServico.Item1003;
            if (itemlista.Equals("10.04")) return nfse_giss_204.tsItemListaServico.Item1004;
            if (itemlista.Equals("10.05")) return nfse_giss_204.tsItemListaServico.Item1005;
            if (itemlista.Equals("10.06")) return nfse_giss_204.tsItemListaServico.Item1006;
            if (itemlista.Equals("10.07")) return nfse_giss_204.tsItemListaServico.Item1007;
            if (itemlista.Equals("10.08")) return nfse_giss_204.tsItemListaServico.Item1008;
            if (itemlista.Equals("10.09")) return nfse_giss_204.tsItemListaServico.Item1009;
            if (itemlista.Equals("10.10")) return nfse_giss_204.tsItemListaServico.Item1010;
            if (itemlista.Equals("11.01")) return nfse_giss_204.tsItemListaServico.Item1101;
            if (itemlista.Equals("11.02")) return nfse_giss_204.tsItemListaServico.Item1102;
            if (itemlista.Equals("11.03")) return nfse_giss_204.tsItemListaServico.Item1103;
            if (itemlista.Equals("11.04")) return nfse_giss_204.tsItemListaServico.Item1104;
            if (itemlista.Equals("12.01")) return nfse_giss_204.tsItemListaServico.Item1201;
            if (itemlista.Equals("12.02")) return nfse_giss_204.tsItemListaServico.Item1202;
            if (itemlista.Equals("12.03")) return nfse_giss_204.tsItemListaServico.Item1203;
            if (itemlista.Equals("12.04")) return nfse_giss_204.tsItemListaServico.Item1204;
            if (itemlista.Equals("12.05")) return nfse_giss_204.tsItemListaServico.Item1205;
            if (itemlista.Equals("12.06")) return nfse_giss_204.tsItemListaServico.Item1206;
            if (itemlista.Equals("12.07")) return nfse_giss_204.tsItemListaServico.Item1207;
            if (itemlista.Equals("12.08")) return nfse_giss_204.tsItemListaServico.Item1208;
            if (itemlista.Equals("12.09")) return nfse_giss_204.tsItemListaServico.Item1209;
            if (itemlista.Equals("12.10")) return nfse_giss_204.tsItemListaServico.Item1210;
            if (itemlista.Equals("12.11")) return nfse_giss_204.tsItemListaServico.Item1211;
            if (itemlista.Equals("12.12")) return nfse_giss_204.tsItemListaServico.Item1212;
            if (itemlista.Equals("12.13")) return nfse_giss_204.tsItemListaServico.Item1213;
            if (itemlista.Equals("12.14")) return nfse_giss_204.tsItemListaServico.Item1214;
            if (itemlista.Equals("12.15")) return nfse_giss_204.tsItemListaServico.Item1215;
            if (itemlista.Equals("12.16")) return nfse_giss_204.tsItemListaServico.Item1216;
            if (itemlista.Equals("12.17")) return nfse_giss_204.tsItemListaServico.Item1217;
            if (itemlista.Equals("13.02")) return nfse_giss_204.tsItemListaServico.Item1302;
            if (itemlista.Equals("13.03")) return nfse_giss_204.tsItemListaServico.Item1303;
            if (itemlista.Equals("13.04")) return nfse_giss_204.tsItemListaServico.Item1304;
            if (itemlista.Equals("13.05")) return nfse_giss_204.tsItemListaServico.Item1305;
            if (itemlista.Equals("14.01")) return nfse_giss_204.tsItemListaServico.Item1401;
            if (itemlista.Equals("14.02")) return nfse_giss_204.tsItemListaServico.Item1402;
            if (itemlista.Equals("14.03")) return nfse_giss_204.tsItemListaServico.Item1403;
            if (itemlista.Equals("14.04")) return nfse_giss_204.tsItemListaServico.Item1404;
            if (itemlista.Equals("14.05")) return nfse_giss_204.tsItemListaServico.Item1405;
            if (itemlista.Equals("14.06")) return nfse_giss_204.tsItemListaServico.Item1406;
            if (itemlista.Equals("14.07")) return nfse_giss_204.tsItemListaServico.Item1407;
            if (itemlista.Equals("14.08")) return nfse_giss_204.tsItemListaServico.Item1408;
            if (itemlista.Equals("14.09")) return nfse_giss_204.tsItemListaServico.Item1409;
            if (itemlista.Equals("14.10")) return nfse_giss_204.tsItemListaServico.Item1410;
            if (itemlista.Equals("14.11")) return nfse_giss_204.tsItemListaServico.Item1411;
            if (itemlista.Equals("14.12")) return nfse_giss_204.tsItemListaServico.Item1412;
            if (itemlista.Equals("14.13")) return nfse_giss_204.tsItemListaServico.Item1413;
            if (itemlista.Equals("15.01")) return nfse_giss_204.tsItemListaServico.Item1501;
            if (itemlista.Equals("15.02")) return nfse_giss_204.tsItemListaServico.Item1502;
            if (itemlista.Equals("15.03")) return nfse_giss_204.tsItemListaServico.Item1503;
            if (itemlista.Equals("15.04")) return nfse_giss_204.tsItemListaServico.Item1504;
            if (itemlista.Equals("15.05")) return nfse_giss_204.tsItemListaServico.Item1505;
            if (itemlista.Equals("15.06")) return nfse_giss_204.tsItemListaServico.Item1506;
            if (itemlista.Equals("15.07")) return nfse_giss_204.tsItemListaServico.Item1507;
            if (itemlista.Equals("15.08")) return nfse_giss_204.tsItemListaServico.Item1508;
            if (itemlista.Equals("15.09")) return nfse_giss_204.tsItemListaServico.Item1509;
            if (itemlista.Equals("15.10")) return nfse_giss_204.tsItemListaServico.Item1510;
            if (itemlista.Equals("15.11")) return nfse_giss_204.tsItemListaServico.Item1511;
            if (itemlista.Equals("15.12")) return nfse_giss_204.tsItemListaServico.Item1512;
            if (itemlista.Equals("15.13")) return nfse_giss_204.tsItemListaServico.Item1513;
            if (itemlista.Equals("15.14")) return nfse_giss_204.tsItemListaServico.Item1514;
            if (itemlista.Equals("15.15")) return nfse_giss_204.tsItemListaServico.Item1515;
            if (itemlista.Equals("15.16")) return nfse_giss_204.tsItemListaServico.Item1516;
            if (itemlista.Equals("15.17")) return nfse_giss_204.tsItemListaServico.Item1517;
            if (itemlista.Equals("15.18")) return nfse_giss_204.tsItemListaServico.Item1518;
            if (itemlista.Equals("16.01")) return nfse_giss_204.tsItemListaServico.Item1601;
            if (itemlista.Equals("17.01")) return nfse_giss_204.tsItemListaServico.Item1701;
            if (itemlista.Equals("17.02")) return nfse_giss_204.tsItemListaServico.Item1702;
            if (itemlista.Equals("17.03")) return nfse_giss_204.tsItemListaServico.Item1703;
            if (itemlista.Equals("17.04")) return nfse_giss_204.tsItemListaServico.Item1704;
            if (itemlista.Equals("17.05")) return nfse_giss_204.tsItemListaServico.Item1705;
            if (itemlista.Equals("17.06")) return nfse_giss_204.tsItemListaServico.Item1706;
            if (itemlista.Equals("17.08")) return nfse_giss_204.tsItemListaServico.Item1708;
            if (itemlista.Equals("17.09")) return nfse_giss_204.tsItemListaServico.Item1709;
            if (itemlista.Equals("17.10")) return nfse_giss_204.tsItemListaServico.Item1710;
            if (itemlista.Equals("17.11")) return nfse_giss_204.tsItemListaServico.Item1711;
            if (itemlista.Equals("17.12")) return nfse_giss_204.tsItemListaServico.Item1712;
            if (itemlista.Equals("17.13")) return nfse_giss_204.tsItemListaServico.Item1713;
            if (itemlista.Equals("17.14")) return nfse_giss_204.tsItemListaServico.Item1714;
            if (itemlista.Equals("17.15")) return nfse_giss_204.tsItemListaServico.Item1715;
            if (itemlista.Equals("17.16")) return nfse_giss_204.tsItemListaServico.Item1716;
            if (itemlista.Equals("17.17")) return nfse_giss_204.tsItemListaServico.Item1717;
            if (itemlista.Equals("17.18")) return nfse_giss_204.tsItemListaServico.Item1718;
            if (itemlista.Equals("17.19")) return nfse_giss_204.tsItemListaServico.Item1719;
            if (itemlista.Equals("17.20")) return nfse_giss_204.tsItemListaServico.Item1720; 
            if (itemlista.Equals("17.21")) return nfse_giss_204.tsItemListaServico.Item1721; 
            if (itemlista.Equals("17.22")) return nfse_giss_204.tsItemListaServico.Item1722;
            if (itemlista.Equals("17.23")) return nfse_giss_204.tsItemListaServico.Item1723;
            if (itemlista.Equals("17.24")) return nfse_giss_204.tsItemListaServico.Item1724;
            if (itemlista.Equals("18.01")) return nfse_giss_204.tsItemListaServico.Item1801; 
            if (itemlista.Equals("19.01")) return nfse_giss_204.tsItemListaServico.Item1901;
            if (itemlista.Equals("20.01")) return nfse_giss_204.tsItemListaServico.Item2001;
            if (itemlista.Equals("20.02")) return nfse_giss_204.tsItemListaServico.Item2002;
            if (itemlista.Equals("20.03")) return nfse_giss_204.tsItemListaServico.Item2003;
            if (itemlista.Equals("21.01")) return nfse_giss_204.tsItemListaServico.Item2101; 
            if (itemlista.Equals("22.01")) return nfse_giss_204.tsItemListaServico.Item2201; 
            if (itemlista.Equals("23.01")) return nfse_giss_204.tsItemListaServico.Item2301;
            if (itemlista.Equals("24.01")) return nfse_giss_204.tsItemListaServico.Item2401;
            if (itemlista.Equals("25.01")) return nfse_giss_204.tsItemListaServico.Item2501;
            if (itemlista.Equals("25.02")) return nfse_giss_204.tsItemListaServico.Item2502;
            if (itemlista.Equals("25.03")) return nfse_giss_204.tsItemListaServico.Item2503;
            if (itemlista.Equals("25.04")) return nfse_giss_204.tsItemListaServico.Item2504;
            if (itemlista.Equals("26.01")) return nfse_giss_204.tsItemListaServico.Item2601;
            if (itemlista.Equals("27.01")) return nfse_giss_204.tsItemListaServico.Item2701; 
            if (itemlista.Equals("28.01")) return nfse_giss_204.tsItemListaServico.Item2801;
            if (itemlista.Equals("29.01")) return nfse_giss_204.tsItemListaServico.Item2901; 
            if (itemlista.Equals("30.01")) return nfse_giss_204.tsItemListaServico.Item3001;
            if (itemlista.Equals("31.01")) return nfse_giss_204.tsItemListaServico.Item3101;
            if (itemlista.Equals("32.01")) return nfse_giss_204.tsItemListaServico.Item3201;
            if (itemlista.Equals("33.01")) return nfse_giss_204.tsItemListaServico.Item3301;
            if (itemlista.Equals("34.01")) return nfse_giss_204.tsItemListaServico.Item3401; 
            if (itemlista.Equals("35.01")) return nfse_giss_204.tsItemListaServico.Item3501; 
            if (itemlista.Equals("36.01")) return nfse_giss_204.tsItemListaServico.Item3601;
            if (itemlista.Equals("37.01")) return nfse_giss_204.tsItemListaServico.Item3701;
            if (itemlista.Equals("38.01")) return nfse_giss_204.tsItemListaServico.Item3801;
            if (itemlista.Equals("39.01")) return nfse_giss_204.tsItemListaServico.Item3901; 
            if (itemlista.Equals("40.01")) return nfse_giss_204.tsItemListaServico.Item4001;
            // The default cannot be told apart from a real 01.01 by the caller.
            return nfse_giss_204.tsItemListaServico.Item0101;
        }

        /// <summary>
        /// Compares the upper-cased input with each two-letter state, so "rj" gives RJ. There is no
        /// trimming, so " RJ" or "RJ " misses every case and returns DF, as does any unknown value.
        /// A null argument throws.
        /// </summary>
        public nfse_giss_204.tsUf SelecionaUF(string estado)
        {
            if (estado.ToUpper().Equals("AC")) return nfse_giss_204.tsUf.AC;
            if (estado.ToUpper().Equals("AL")) return nfse_giss_204.tsUf.AL;
            if (estado.ToUpper().Equals("AM")) return nfse_giss_204.tsUf.AM;
            if (estado.ToUpper().Equals("AP")) return nfse_giss_204.tsUf.AP;
            if (estado.ToUpper().Equals("BA")) return nfse_giss_204.tsUf.BA;
            if (estado.ToUpper().Equals("CE")) return nfse_giss_204.tsUf.CE;
            if (estado.ToUpper().Equals("DF")) return nfse_giss_204.tsUf.DF;
            if (estado.ToUpper().Equals("ES")) return nfse_giss_204.tsUf.ES;
            if (estado.ToUpper().Equals("GO")) return nfse_giss_204.tsUf.GO;
            if (estado.ToUpper().Equals("MA")) return nfse_giss_204.tsUf.MA;
            if (estado.ToUpper().Equals("MG")) return nfse_giss_204.tsUf.MG;
            if (estado.ToUpper().Equals("MS")) return nfse_giss_204.tsUf.MS;
            if (estado.ToUpper().Equals("MT")) return nfse_giss_204.tsUf.MT;
            if (estado.ToUpper().Equals("PA")) return nfse_giss_204.tsUf.PA;
            if (estado.ToUpper().Equals("PB")) return nfse_giss_204.tsUf.PB;
            if (estado.ToUpper().Equals("PE")) return nfse_giss_204.tsUf.PE;
            if (estado.ToUpper().Equals("PI")) return nfse_giss_204.tsUf.PI;
            if (estado.ToUpper().Equals("PR")) return nfse_giss_204.tsUf.PR;
            if (estado.ToUpper().Equals("RJ")) return nfse_giss_204.tsUf.RJ;
            if (estado.ToUpper().Equals("RN")) return nfse_giss_204.tsUf.RN;
            if (estado.ToUpper().Equals("RO")) return nfse_giss_204.tsUf.RO;
            if (estado.ToUpper().Equals("RR")) return nfse_giss_204.tsUf.RR;
            if (estado.ToUpper().Equals("RS")) return nfse_giss_204.tsUf.RS;
            if (estado.ToUpper().Equals("SC")) return nfse_giss_204.tsUf.SC;
            if (estado.ToUpper().Equals("SE")) return nfse_giss_204.tsUf.SE;
            if (estado.ToUpper().Equals("SP")) return nfse_giss_204.tsUf.SP;
            if (estado.ToUpper().Equals("TO")) return nfse_giss_204.tsUf.TO;
            return nfse_giss_204.tsUf.DF;
        }




        /// <summary>
        /// Posts the SOAP text as UTF-8 and returns the whole response body as a string. A status
        /// that HttpWebRequest treats as an error, or a network failure, raises WebException, which
        /// no caller in this class catches.
        /// </summary>
        private string Transmite(string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, string operacao, string soap)
        {
            HttpWebRequest wr = (HttpWebRequest)System.Net.WebRequest.Create(url);

            // The client certificate is attached only for https URLs, when there is one. Plain
            // http, or no certificate, sends none.
            if (url.ToLower().StartsWith("https") && certificado != null)
            {
                wr.ClientCertificates.Add(certificado);
            }
            // Fixed SOAP 1.1 style request: POST with a text/xml content type and UTF-8 charset,
            // matching the bytes written below.
            wr.Method = "POST";
            wr.ContentType = "text/xml;charset=UTF-8";

            // The SOAPAction value is the operation name appended to a fixed base, sent without
            // surrounding quotes.
            string address = "http://nfse.abrasf.org.br/" + operacao;

            wr.Headers.Add("SOAPAction", address);
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            byte[] soapBytes = encoding.GetBytes(soap);
            // ContentLength is the byte count, not the character count: each ç or ã takes two
            // bytes, so using soap.Length would cut the body short.
            wr.ContentLength = soapBytes.Length;
            System.IO.Stream reqStream = wr.GetRequestStream();
            reqStream.Write(soapBytes, 0, soapBytes.Length);
            // Closing the request stream completes the body; GetResponse then waits for the reply.
            reqStream.Close();

            WebResponse resp = wr.GetResponse();


            // StreamReader decodes as UTF-8 unless the body starts with a byte-order mark for
            // another encoding. The charset the response declares is not consulted.
            StreamReader rdr = new StreamReader(resp.GetResponseStream());
            String Txt = rdr.ReadToEnd();
            rdr.Close();
            return Txt;
        }
        /// <summary>
        /// Plain decimal division with no rounding: 5 gives 0.05 and 2.75 gives 0.0275.
        /// </summary>
        public decimal DivideAliquotaPor100(decimal valor)
        {
            return valor / 100;
        }

        /// <summary>
        /// Process-wide country table held in a static list, filled once by CarregaPaises and
        /// searched in order by PesquisaPaises. Each instance is one record pairing a codigoBacen
        /// with a codigoIBGE.
        /// </summary>
        private class Paises
        {
            static System.Collections.ArrayList listaPaises = null;
            public string codigoBacen;
            public string codigoIBGE;

            public static void CarregaPaises()
            {
                // Once loaded, later calls return at once, so changes to the file take effect only
                // after the process restarts.
                if (listaPaises != null) return;
                // The path is relative to the current directory. A missing file throws
                // FileNotFoundException, which propagates to BeltaroEnviarLoteRps.
                StreamReader file = new StreamReader("CodPaisesBacenIBGE.txt");
                listaPaises = new System.Collections.ArrayList();
                string strfile;
                while ((strfile = file.ReadLine()) != null)
                {
                    // Lines are split on ';' and need at least five fields. Field 0 is the Bacen
                    // code and field 4, trimmed and upper-cased, the IBGE code. Fields 1 to 3 are
                    // ignored and shorter lines are skipped, so a line A;b;c;d;e stores A and E.
                    string[] partes = strfile.Split(new char[] { ';' });
                    if (partes.Length < 5) continue;
                    Paises tmp = new Paises();
                    tmp.codigoBacen = partes[0].Trim();
                    tmp.codigoIBGE = partes[4].Trim().ToUpper();
                    listaPaises.Add(tmp);
                }
                file.Close();
            }

            public static string PesquisaPaises(string CodPaisBacen)
            {
                try
                {
                    // The first entry whose Bacen code equals the argument exactly wins. The
                    // argument is not trimmed, so " X" would miss a stored "X".
                    foreach (Paises tmp in listaPaises)
                    {
                        if (tmp.codigoBacen.Equals(CodPaisBacen))
                        {
                            return tmp.codigoIBGE;
                        }
                    }
                    // No match returns the argument itself, so an unknown code is sent unchanged.
                    return CodPaisBacen;
                }
                catch
                {
                    // Reached, for example, when the table was never loaded, because foreach then
                    // meets a null list. The argument is returned as if unmatched.
                    nfsecomum.Log.WriteLine("ERRO na Pesquisa() de Países: código: " + CodPaisBacen);
                    return CodPaisBacen;
                }
            }
        }
    }
}
