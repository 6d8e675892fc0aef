// Stand-in for the host's library nfsecomum: the plug-in interface that the host calls and the
// host's log. Only the members that the plug-in and the host use are here.
using System;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);

        void RetornaURLs(ref string producao, ref string homologacao);

        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
                                  string url,
                                  System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                  ref string resposta);

        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
                                          string url,
                                          System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                          int tentativas,
                                          int intervalo,
                                          ref string resposta);

        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio,
                                     string url,
                                     System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                     ref string resposta);

        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio,
                                     string url,
                                     System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                     ref string resposta);

        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio,
                                  string url,
                                  System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                  ref string resposta);

        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio,
                                 string url,
                                 System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                 ref string resposta);
    }

    public static class Log
    {
        // Escreve a linha, com data e hora, na saida de erro
        public static void WriteLine(string linha)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha);
        }
    }
}
