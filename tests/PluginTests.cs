/*
 * Exercises each plug-in job end to end against a local web service. Every test gets a new class
 * instance, so the constructor starts a fresh service on a free loopback port and Dispose stops
 * it, and no state carries over between tests. Requests are deserialized from XML files beside the
 * test assembly and passed to the plug-in with the local URL and a null third argument. The reply
 * comes back through a ref string and is checked with substring or regex asserts. Queries and
 * cancellations send the batch first, because the service only knows notes issued within the same
 * test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using nfsetipos;
using Xunit;

namespace tests
{
    // Each job as the host calls it through IPluginSolucao, against a fresh service stand-in,
    // with the example's input files
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// The plug-in is held only through the host interface, so the tests reach exactly the
        /// members the host calls.
        /// </summary>
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_fiorilli_fernandopolis();
        private readonly isswebws.IssWebWS servico;
        private readonly string url;

        public PluginTests()
        {
            // Binding port 0 lets the operating system choose a free port; the listener is stopped
            // at once so the service can bind that same port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            // Every call receives this URL, so requests go to the local service instead of the
            // addresses RetornaURLs reports.
            url = "http://localhost:" + porta + "/IssWeb-ejb/IssWebWS/IssWebWS";
            // These are the credentials the service checks; ErrosDoServicoVoltamComoMensagem
            // blanks the password to get the E1 reply.
            servico = new isswebws.IssWebWS(porta, "usuario", "senha");
            servico.Inicia();
        }

        public void Dispose()
        {
            servico.Para();
        }

        /// <summary>
        /// Paths resolve against the application base directory, not the current directory, so the
        /// XML files must be copied to the test output. Each call returns a new object, so a test
        /// may alter it freely.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        private string Envia(BeltaroEnviarLoteRpsEnvio envio)
        {
            // The plug-in writes the service reply into this string through the ref parameter; it
            // starts empty rather than null.
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);
            return resposta;
        }

        private string ConsultaLote(BeltaroConsultarLoteRpsEnvio envio)
        {
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
            return resposta;
        }

        private string ConsultaRps()
        {
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml"), url, null, ref resposta);
            return resposta;
        }

        private string Cancela()
        {
            string resposta = "";
            plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("cancelar.xml"), url, null, ref resposta);
            return resposta;
        }

        // Runs a job with the plug-in's log captured, and gives back the log
        private static string ComLog(Action job)
        {
            // The current writer is kept so it can be put back once the job has run.
            TextWriter erro = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                job();
            }
            finally
            {
                // Restoring in finally means a job that throws does not leave later code writing
                // into the discarded StringWriter.
                Console.SetError(erro);
            }
            return log.ToString();
        }

        [Fact]
        public void IdentificaOPlugin()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            // The version, production URL and homologation value are fixed strings returned by the
            // plug-in, with no service call involved.
            Assert.Equal("6", versao);
            Assert.Equal("http://servicos.1fernandopolis.sp.gov.br:8080/IssWeb-ejb/IssWebWS/IssWebWS?wsdl", producao);
            Assert.Equal("URL_HOMOLOGACAO", homologacao);
        }

        [Fact]
        public void EnviaLoteEDevolveProtocolo()
        {
            string resposta = Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            // On a fresh service, the first lot sent is number 1 and receives protocol 1.
            Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
            Assert.Contains("<Protocolo>1</Protocolo>", resposta);
        }

        [Fact]
        public void ConsultaLotePeloProtocolo()
        {
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            string resposta = ConsultaLote(Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml"));
            // After one send, lot 1 is processed (Situacao 4), and RPS 101 receives note number 1.
            Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>1</Numero><CodigoVerificacao>9E3779B1</CodigoVerificacao>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>101</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);
        }

        [Fact]
        public void ConsultaNfsePeloRps()
        {
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            string resposta = ConsultaRps();
            // RPS 102, the second in the same batch, receives note number 2.
            Assert.Contains("<InfNfse><Numero>2</Numero><CodigoVerificacao>3C6EF362</CodigoVerificacao>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>102</Numero>", resposta);

            // Um RPS que o servico nao encontra (E179) volta com a mensagem gravada do lote recusado do prestador
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            BeltaroConsultarNfseRpsEnvio naoEmitido = Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
            // Only the number changes, so series and type still match the file.
            naoEmitido.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "999";
            plugin.BeltaroConsultarNfseRps(naoEmitido, url, null, ref resposta);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS 101/A/1 ja emitido", resposta);
        }

        [Fact]
        public void ConsultaNfsePorFaixa()
        {
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            string resposta = "";
            string log = ComLog(() => plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>("consultarfaixa.xml"), url, null, ref resposta));
            // The range is checked in the captured log, which shows the plug-in sent the limits 1
            // and 2 to the service.
            Assert.Contains("<NumeroNfseInicial>1</NumeroNfseInicial>", log);
            Assert.Contains("<NumeroNfseFinal>2</NumeroNfseFinal>", log);
            Assert.Contains("<ListaNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>1</Numero>", resposta);
        }

        [Fact]
        public void CancelaNfse()
        {
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            string resposta = Cancela();
            // The confirmation echoes note 1 and the provider CNPJ. DataHora is only checked for
            // presence because it carries the moment of cancellation.
            Assert.Contains("<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj>", resposta);
            Assert.Contains("<DataHora>", resposta);
        }

        [Fact]
        public void ErrosDoServicoVoltamComoMensagem()
        {
            // Sem senha o pedido segue e volta a mensagem do servico
            BeltaroConsultarLoteRpsEnvio semSenha = Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            semSenha.Credenciais.Senha = "";
            Assert.Contains("<Codigo>E1</Codigo><Mensagem>Usuario ou senha invalidos</Mensagem>", ConsultaLote(semSenha));

            // O segundo cancelamento da mesma NFS-e
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            // The first cancellation succeeds and its reply is ignored; only the repeat is
            // asserted.
            Cancela();
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E30</Codigo><Mensagem>NFS-e 1 ja cancelada</Mensagem>", Cancela());

            // O lote recusado grava a mensagem, que a consulta de lote que recebe L158 informa
            string recusado = Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            string mensagem = "<Codigo>E10</Codigo><Mensagem>RPS 101/A/1 ja emitido para o prestador 11222333000181</Mensagem><Correcao>Envie o lote sem esse RPS</Correcao>";
            Assert.Contains("<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" + mensagem, recusado);
            BeltaroConsultarLoteRpsEnvio outroProtocolo = Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            // Protocol 99 was never issued, so the service answers Situacao 3 with the stored
            // refusal.
            outroProtocolo.ConsultarLoteRpsEnvio.Protocolo = "99";
            Assert.Contains("<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno>" + mensagem, ConsultaLote(outroProtocolo));
        }

        [Fact]
        public void NumeroDaNfseSegueOParametroDoPrestador()
        {
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            Assert.Contains("<InfNfse><Numero>2</Numero>", ConsultaRps());
            // The file goes in the current directory with one CNPJ per line. When the provider's
            // CNPJ is listed, the note number comes back padded to 15 digits, so 2 becomes
            // 000000000000002.
            File.WriteAllText("NumeroNotaPrefeitura.txt", "99888777000166\n11222333000181\n");
            try
            {
                Assert.Contains("<InfNfse><Numero>000000000000002</Numero>", ConsultaRps());
            }
            finally
            {
                // Deleting in finally means later tests see the unpadded number even if the assert
                // fails.
                File.Delete("NumeroNotaPrefeitura.txt");
            }
        }

        [Fact]
        public void ConversaoDoLote()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            // Switching the choice to Cpf checks that the conversion keeps the CPF element and
            // value.
            envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
            envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "12345678909";
            string log = ComLog(() => Envia(envio));
            // If the marker is missing, IndexOf returns -1 and Substring throws, which fails the
            // test.
            string alterado = log.Substring(log.IndexOf("ENVIO alterado"));
            Assert.Contains("<LoteRps Id=\"lote1\" versao=\"2.01\">", alterado);
            Assert.Matches("<NumeroLote>1</NumeroLote>\\s*<CpfCnpj>\\s*<Cpf>12345678909</Cpf>", alterado);
            // The Id is "rps", then the RPS number zero-padded, then the series: 101 and A give
            // rps00000000000000101A.
            Assert.Contains("<InfDeclaracaoPrestacaoServico Id=\"rps00000000000000101A\">", alterado);
            // RPS 101 nao tem ISS retido, o 102 tem, com ResponsavelRetencao 0 no arquivo
            Assert.Matches("<IssRetido>2</IssRetido>\\s*<ItemListaServico>", alterado);
            // The file's ResponsavelRetencao of 0 is sent as 1.
            Assert.Matches("<IssRetido>1</IssRetido>\\s*<ResponsavelRetencao>1</ResponsavelRetencao>", alterado);
        }
    }
}
