// Stand-in for the NFS-e integrator's own libraries that load and serve the plug-in (nfsecomum,
// Funcoes and AssinadorGiss), which cannot be had here. Only the members that plugin_giss_204
// calls are written, each doing the work its callers expect.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    /// <summary>
    /// What the integrator calls on a plug-in.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    /// <summary>
    /// Appends each line, with date and time, to integrador.log in the working directory.
    /// </summary>
    public static class Log
    {
        public static void WriteLine(string linha)
        {
            File.AppendAllText("integrador.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + linha + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        /// <summary>
        /// The integrator's answer for an operation that the plug-in does not offer.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E900</Codigo><Mensagem>Operação " + operacao +
                " não implementada para este município.</Mensagem><Correcao>Utilize outra operação disponível no município.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Signs every element named tag with an enveloped XML-DSig signature, placed right after
        /// it in its parent. The reference is "#" plus the element's atributoId attribute, or the
        /// whole document when atributoId is null. reservado is not used.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string reservado, ref XmlDocument xml)
        {
            Assina(certificado, xml.GetElementsByTagName(tag), atributoId, xml);
        }

        internal static void Assina(X509Certificate2 certificado, XmlNodeList elementos, string atributoId, XmlDocument xml)
        {
            foreach (XmlElement elemento in elementos.Cast<XmlElement>().ToList())
            {
                SignedXml assinatura = new SignedXml(xml);
                assinatura.SigningKey = certificado.PrivateKey;
                Reference referencia = new Reference(atributoId == null ? "" : "#" + elemento.GetAttribute(atributoId));
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();
                elemento.ParentNode.InsertAfter(xml.ImportNode(assinatura.GetXml(), true), elemento);
            }
        }
    }
}

namespace AssinadorGiss
{
    public static class AssinadorGiss
    {
        /// <summary>
        /// As AssinadorXml.AssinaXML, but finds the element by local name, whatever its prefix.
        /// </summary>
        public static void AssinaXMLComNamespace(X509Certificate2 certificado, string tag, string atributoId, string reservado, ref XmlDocument xml)
        {
            nfsecomum.AssinadorXml.Assina(certificado, xml.GetElementsByTagName(tag, "*"), atributoId, xml);
        }
    }
}

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// The integrator's per-provider settings: complementos.txt in the working directory, one
        /// "CpfCnpj;chave;valor" a line. Returns "" when the file or the line is missing.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cpfCnpj, string chave)
        {
            if (!File.Exists("complementos.txt")) return "";
            foreach (string linha in File.ReadAllLines("complementos.txt"))
            {
                string[] partes = linha.Split(';');
                if (partes.Length >= 3 && partes[0].Trim() == cpfCnpj && partes[1].Trim() == chave) return partes[2].Trim();
            }
            return "";
        }
    }
}
