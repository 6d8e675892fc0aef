// The host's part and no more: creates the plug-in as an IPluginSolucao, reads one input XML file
// into the host's type, calls one job and prints the reply (the plug-in's log goes to stderr).
using System;
using System.IO;
using System.Xml.Serialization;

namespace example
{
    public class Program
    {
        /// <summary>
        /// Reads the whole file with XmlSerializer into T. The using closes the file even when
        /// Deserialize throws, and that exception, for example on a root element T does not map,
        /// leaves Main uncaught.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        public static int Main(string[] args)
        {
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_fiorilli_fernandopolis();
            string resposta = "", homologacao = "";
            // args[0] is taken only when there are one or three arguments; any other count falls
            // through to the usage message. With three arguments, args[1] goes in as the url
            // argument and args[2] is the request file.
            switch (args.Length == 1 || args.Length == 3 ? args[0] : "")
            {
                case "versao":
                    plugin.Versao(ref resposta);
                    break;
                case "urls":
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    // Both URLs come back in one reply, the first ref argument then the second, on
                    // separate lines.
                    resposta = resposta + Environment.NewLine + homologacao;
                    break;
                case "enviar":
                    // Each job gets null for the certificate argument.
                    plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[2]), args[1], null, ref resposta);
                    break;
                case "consultarlote":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[2]), args[1], null, ref resposta);
                    break;
                case "consultarrps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[2]), args[1], null, ref resposta);
                    break;
                case "consultarfaixa":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[2]), args[1], null, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[2]), args[1], null, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("uso: example <versao|urls|enviar|consultarlote|consultarrps|consultarfaixa|cancelar> [url] [arquivo.xml]");
                    return 1;
            }
            // Whatever the plug-in left in resposta is printed, or an empty line if it set
            // nothing.
            Console.WriteLine(resposta);
            return 0;
        }
    }
}
