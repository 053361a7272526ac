// The host's part, and no more: creates the plug-in as the integrator does, reads a request file
// into its nfsetipos type, calls the operation and prints what comes back in resposta.
// Exemplo.exe <operacao> [request.xml] [url] [certificado.pfx senha]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace Exemplo
{
    public static class Programa
    {
        public static void Main(string[] args)
        {
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_giss_204();
            string url = args.Length > 2 ? args[2] : null;
            string resposta = null, homologacao = null;
            // Without a certificate the plug-in sends the request unsigned.
            X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "Versao": plugin.Versao(ref resposta); break;
                case "RetornaURLs": plugin.RetornaURLs(ref resposta, ref homologacao); resposta += Environment.NewLine + homologacao; break;
                case "EnviarLoteRps": plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                case "ConsultarNfse": plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta); break;
                case "CancelarNfse": plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta); break;
                default: resposta = "Exemplo.exe <Versao|RetornaURLs|EnviarLoteRps|ConsultarLoteRps|ConsultarNfseRps|ConsultarNfse|CancelarNfse> [request.xml] [url] [certificado.pfx senha]"; break;
            }
            Console.WriteLine(resposta);
        }

        static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
