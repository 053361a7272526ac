using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

// The tests share the working directory, complementos.txt and the lotes folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugin_giss_204.Tests
{
    /// <summary>
    /// The GISS stand-in started in-process on a free loopback port, the committed self-signed
    /// certificate (password 1234) and the example requests, read as the host reads them.
    /// </summary>
    public static class Ambiente
    {
        public const string Cnpj = "11222333000181";
        public static readonly string Url = IniciaGiss();
        public static readonly X509Certificate2 Certificado = new X509Certificate2("certificado_teste.pfx", "1234");
        static int ultimoRps = 1000;

        static string IniciaGiss()
        {
            string url = UrlLivre();
            new GissServer.ServidorGiss(url).Inicia();
            return url;
        }

        public static string UrlLivre()
        {
            TcpListener porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            int numero = ((IPEndPoint)porta.LocalEndpoint).Port;
            porta.Stop();
            return "http://127.0.0.1:" + numero + "/";
        }

        public static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        /// <summary>
        /// The example lot with its RPS renumbered, so that the stand-in takes it as new.
        /// </summary>
        public static nfsetipos.BeltaroEnviarLoteRpsEnvio Lote()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
            foreach (nfsetipos.tcDeclaracaoPrestacaoServico rps in envio.EnviarLoteRpsEnvio.LoteRps.ListaRps)
                rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = (++ultimoRps).ToString();
            return envio;
        }

        /// <summary>
        /// The text of the first element with that local name, or null.
        /// </summary>
        public static string Campo(string xml, string nome)
        {
            XmlDocument documento = new XmlDocument();
            documento.LoadXml(xml);
            XmlNode no = documento.GetElementsByTagName(nome, "*")[0];
            return no == null ? null : no.InnerText;
        }
    }

    /// <summary>
    /// Answers every POST with the text in Resposta and keeps the request's nfseDadosMsg, so a
    /// test sees what the plug-in sent and chooses what it gets back.
    /// </summary>
    public class ServidorFixo
    {
        public readonly string Url = Ambiente.UrlLivre();
        public string Resposta;
        public string Recebido;

        public ServidorFixo(string resposta)
        {
            Resposta = resposta;
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(Url);
            ouvinte.Start();
            Thread atendimento = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext contexto = ouvinte.GetContext();
                    XmlDocument soap = new XmlDocument();
                    soap.Load(contexto.Request.InputStream);
                    Recebido = soap.GetElementsByTagName("nfseDadosMsg")[0].InnerText;
                    byte[] corpo = Encoding.UTF8.GetBytes(Resposta);
                    contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                    contexto.Response.Close();
                }
            });
            atendimento.IsBackground = true;
            atendimento.Start();
        }
    }

    /// <summary>
    /// ServidorFixo over https: a TLS listener on a free loopback port with the test certificate,
    /// which the client is told to trust, answering each POST with Resposta.
    /// </summary>
    public class ServidorTls
    {
        public readonly string Url;
        public string Resposta;
        public string Recebido;

        public ServidorTls(string resposta)
        {
            Resposta = resposta;
            ServicePointManager.ServerCertificateValidationCallback = (remetente, certificado, cadeia, erros) => true;
            TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 0);
            ouvinte.Start();
            Url = "https://127.0.0.1:" + ((IPEndPoint)ouvinte.LocalEndpoint).Port + "/";
            Thread atendimento = new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient cliente = ouvinte.AcceptTcpClient())
                    using (SslStream tls = new SslStream(cliente.GetStream()))
                    {
                        tls.AuthenticateAsServer(Ambiente.Certificado, false, SslProtocols.Tls12, false);
                        string cabecalho = "";
                        while (!cabecalho.EndsWith("\r\n\r\n"))
                            cabecalho += (char)tls.ReadByte();
                        byte[] pedido = new byte[int.Parse(Regex.Match(cabecalho, @"Content-Length: *(\d+)", RegexOptions.IgnoreCase).Groups[1].Value)];
                        for (int lidos = 0; lidos < pedido.Length; )
                            lidos += tls.Read(pedido, lidos, pedido.Length - lidos);
                        XmlDocument soap = new XmlDocument();
                        soap.LoadXml(Encoding.UTF8.GetString(pedido));
                        Recebido = soap.GetElementsByTagName("nfseDadosMsg")[0].InnerText;
                        byte[] corpo = Encoding.UTF8.GetBytes(Resposta);
                        byte[] inicio = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + corpo.Length + "\r\nConnection: close\r\n\r\n");
                        tls.Write(inicio, 0, inicio.Length);
                        tls.Write(corpo, 0, corpo.Length);
                    }
                }
            });
            atendimento.IsBackground = true;
            atendimento.Start();
        }
    }
}
