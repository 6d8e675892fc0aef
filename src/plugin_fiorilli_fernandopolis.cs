/*
 * Adapts the program's generic NFS-e operations to one city web service: sending an RPS batch,
 * querying a batch, querying by RPS, querying a number range, and cancelling. Each public Beltaro
 * method follows the same path. It converts the nfsetipos request into the
 * nfse_fiorilli_fernandopolis types, serializes it with XmlSerializer, rewrites the root
 * namespaces by string replacement, and hands the XML to TransmiteHttps, which wraps it with the
 * credentials in a SOAP envelope and posts it. The reply is scanned by element name. A success
 * marker leads to an answer rebuilt as text by MontaCompNfse or MontaRetCancelamento; otherwise
 * montaMensagemRetorno turns the city's messages into MensagemRetorno elements. The batch send and
 * the later calls share a file under lotes\ named after the CNPJ: a failed send writes its first
 * message there, and a call that receives code L158 or E179 reads it back, so such a call needs
 * that earlier failed send.
 */
using System;
using System.IO;
using nfsetipos;
using System.Net.Security;
using System.Xml.Serialization;
using System.Text;

namespace plugins
{
    public partial class plugin_fiorilli_fernandopolis : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Returned by Versao as the plugin version; VERSAO below is only written into the log line
        /// that opens each public operation.
        /// </summary>
        private const string VERSAONOVA = "6";
        private const string VERSAO = "v6 15/07/2021";
        private const string CABECALHO = "<cabecalho versao=\"2.01\"><versaoDados>2.01</versaoDados></cabecalho>";
        private const string NAMESPACE = "http:/www.abrasf.org.br/nfse.xsd";

        /// <summary>
        /// Reports the plugin version through the ref parameter, overwriting whatever value the
        /// caller passed in.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both endpoint strings with fixed values. The production value starts with http
        /// rather than https, so when it is used TransmiteHttps attaches no client certificate and
        /// installs no ValidaCertificado callback. An https URL passed in by the caller switches
        /// both on.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://servicos.1fernandopolis.sp.gov.br:8080/IssWeb-ejb/IssWebWS/IssWebWS?wsdl";
            homologacao = "URL_HOMOLOGACAO";
        }

        /// <summary>
        /// Installed by TransmiteHttps only for https URLs. It logs the server certificate's name,
        /// and a false return makes the HttpWebRequest fail during the TLS handshake, before the
        /// SOAP body is sent.
        /// </summary>
        private static bool ValidaCertificado(
              object sender,
              System.Security.Cryptography.X509Certificates.X509Certificate certificate,
              System.Security.Cryptography.X509Certificates.X509Chain chain,
              System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Aceita somente certificados sem erros de validacao
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Delegates to the synchronous send with tentativas and intervalo both 1, so its resposta
        /// is exactly what BeltaroEnviarLoteRpsSincrono produces.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio,
                                        string url,
                                        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                        ref string resposta)
        { 
            BeltaroEnviarLoteRpsSincrono(envio, url, certificado, 1, 1, ref resposta);

        }//BeltaroEnviarLoteRps()

        /// <summary>
        /// Sends an RPS batch and puts one of two replies into resposta: an EnviarLoteRpsResposta
        /// with NumeroLote, DataRecebimento and Protocolo, or one with a ListaMensagemRetorno.
        /// Conversion, serialization and transmission run before the try block. An exception there,
        /// such as a WebException from TransmiteHttps, therefore reaches the caller instead of
        /// becoming an E90 message; only reply parsing and building are caught.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio,
                                        string url,
                                        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                        int tentativas,
                                        int intervalo,
                                        ref string resposta)
        {
            // The city's synchronous operation answers in one call, so tentativas and intervalo
            // are not used.
            nfsecomum.Log.WriteLine("plugin_fiorilli_fernandopolis BeltaroEnviarLoteRpsSincrono " + VERSAO);
            // The converter reads LoteRps, ListaRps and each RPS's Servico, Prestador and Tomador
            // without null checks, so all of these must be present in the request.
            nfse_fiorilli_fernandopolis.EnviarLoteRpsEnvio envioFormatado = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio);
            // This CPF/CNPJ value names the file under lotes\ that is written on error. It is
            // taken from the batch, not from the Prestador of each RPS.
            string cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;

            // The capacity only preallocates. The stream grows if the serialized XML is longer,
            // and Length below is the size actually written.
            Stream mstrm = new MemoryStream(512000);
            XmlSerializer xser = new XmlSerializer(typeof(nfse_fiorilli_fernandopolis.EnviarLoteRpsEnvio));
            xser.Serialize(mstrm, envioFormatado);
            // Serialize leaves the position at the end, so without this rewind Read would return
            // no bytes.
            mstrm.Seek(0, SeekOrigin.Begin);


            // The whole serialized output is read into one array sized by Length and then decoded
            // as UTF-8 into the string that the replacements below work on.
            Byte[] ret = new Byte[mstrm.Length];
            mstrm.Read(ret, 0, (int)mstrm.Length);

            String xmlEnvio = Encoding.UTF8.GetString(ret);

            // Logs the serializer's output before any rewriting, so the log holds both the raw and
            // the rewritten XML and a replacement that failed to match shows up.
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            // Namespaces: the root is renamed to the synchronous request of the city
            xmlEnvio = xmlEnvio.Replace("<EnviarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<EnviarLoteRpsSincronoEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // Same rename for the other order of the xsi and xsd declarations; whichever order the
            // serializer wrote, only one of the two replacements matches.
            xmlEnvio = xmlEnvio.Replace("<EnviarLoteRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<EnviarLoteRpsSincronoEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // The closing tag is renamed as well, otherwise the rewritten document would not be
            // well formed.
            xmlEnvio = xmlEnvio.Replace("</EnviarLoteRpsEnvio>", "</EnviarLoteRpsSincronoEnvio>");
            // The declaration is dropped because this XML goes inside the SOAP body built by
            // TransmiteHttps, which has its own declaration at the top. A second declaration
            // inside the body would make the envelope malformed.
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "");

            nfsecomum.Log.WriteLine("ENVIO alterado\r\n" + xmlEnvio);

            // The operation name becomes the element that wraps the payload in the SOAP body; its
            // ws prefix is declared on the envelope in TransmiteHttps.
            string result = TransmiteHttps(xmlEnvio,
                                                url,
                                                certificado,
                                                envio.Credenciais.Usuario,
                                                envio.Credenciais.Senha,
                                                "ws:recepcionarLoteRpsSincrono");

            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {
                System.Xml.XmlDocument retNfse = new System.Xml.XmlDocument();
                retNfse.LoadXml(result);
                // The lookup uses the namespace wildcard, so it matches with or without a prefix
                // or default namespace. Any Protocolo element at any depth marks the batch as
                // accepted.
                System.Xml.XmlNodeList protocoloNodeList = retNfse.GetElementsByTagName("Protocolo", "*");

                if (protocoloNodeList != null && protocoloNodeList.Count > 0)
                {
                    // The success reply is rebuilt rather than passed through, using the first
                    // NumeroLote and DataRecebimento elements in the reply. If either is missing,
                    // the indexer yields null, InnerText throws, and the catch below answers with
                    // E90. Only this success form carries an XML declaration.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" +
                                retNfse.GetElementsByTagName("NumeroLote", "*")[0].InnerText +
                                "</NumeroLote><DataRecebimento>" +
                                retNfse.GetElementsByTagName("DataRecebimento", "*")[0].InnerText +
                                "</DataRecebimento><Protocolo>" +
                                protocoloNodeList[0].InnerText +
                                "</Protocolo></EnviarLoteRpsResposta>";
                }
                else
                {
                    // resposta contém mensagem de erro da Prefeitura?
                    result = montaMensagemRetorno(result, cnpj);

                    // A primeira mensagem e gravada em lotes\ para o CNPJ, e montaMensagemRetorno a
                    // le quando uma consulta posterior recebe L158 ou E179
                    System.Xml.XmlDocument mensagens = new System.Xml.XmlDocument();
                    // Whenever montaMensagemRetorno returns, the text holds at least one
                    // MensagemRetorno, using a code 99 default when the reply had none. Wrapping
                    // it in a root therefore gives a document whose FirstChild is not null.
                    mensagens.LoadXml("<ListaMensagemRetorno>" + result + "</ListaMensagemRetorno>");
                    // montaMensagemRetorno builds each MensagemRetorno as Codigo, Mensagem,
                    // Correcao in that order. Children 0, 1 and 2 are therefore the three lines it
                    // reads back from this file.
                    System.Xml.XmlNode primeira = mensagens.DocumentElement.FirstChild;
                    Directory.CreateDirectory("lotes");
                    // The path is relative to the process's current directory and is named by the
                    // CNPJ alone. Each failed send for that CNPJ overwrites the file, so a later
                    // lookup sees only the most recent first message.
                    StreamWriter fout = new StreamWriter("lotes\\" + cnpj);
                    fout.WriteLine(primeira.ChildNodes[0].InnerText);
                    fout.WriteLine(primeira.ChildNodes[1].InnerText);
                    fout.WriteLine(primeira.ChildNodes[2].InnerText);
                    // Closing flushes the three lines to disk. A reader that opens the file before
                    // this would find it empty or short.
                    fout.Close();

                    // The error reply places the city's messages, or the text recovered from the
                    // lotes\ file, under ListaMensagemRetorno in the nfse.xsd default namespace.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                                result +
                                "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            catch (Exception excecao)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch: " + excecao.Message);
                // Any exception while parsing the reply or writing the file ends here. The
                // exception message goes into Correcao with code E90; ConsultarLoteRps also uses
                // E90, while the other operations use E99.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                                "<Codigo>E90</Codigo>" +
                                "<Mensagem>Erro de exceção no plugin_tecnosis</Mensagem>" +
                                "<Correcao>" + excecao.Message + "</Correcao>" +
                                "</MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }

        }//BeltaroEnviarLoteRpsSincrono()

        /// <summary>
        /// Queries a submitted batch by protocol. A reply containing a CompNfse is reported with
        /// Situacao 4 and a single NFS-e built by MontaCompNfse. Otherwise the city's messages are
        /// returned with Situacao 3, and a parsing failure gives Situacao 1 with an E90 message. As
        /// in the send, conversion and transmission sit outside the try block.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio,
                                string url,
                                System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_fiorilli_fernandopolis BeltaroConsultarLoteRps " + VERSAO);
            // The converter copies only the prestador identification and the protocol, so those
            // are the only parts of the request that must be present.
            nfse_fiorilli_fernandopolis.ConsultarLoteRpsEnvio envioFormatado = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);

            Stream mstrm = new MemoryStream(512000);
            XmlSerializer xser = new XmlSerializer(typeof(nfse_fiorilli_fernandopolis.ConsultarLoteRpsEnvio));
            xser.Serialize(mstrm, envioFormatado);
            mstrm.Seek(0, SeekOrigin.Begin);


            Byte[] ret = new Byte[mstrm.Length];
            mstrm.Read(ret, 0, (int)mstrm.Length);

            String xmlEnvio = Encoding.UTF8.GetString(ret);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);


           // Namespaces
            xmlEnvio = xmlEnvio.Replace("<ConsultarLoteRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<ConsultarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // Unlike the send, this serialized root has no default namespace, so the nfse.xsd
            // namespace is added to it. The two replacements cover both orders of the xsi and xsd
            // declarations.
            xmlEnvio = xmlEnvio.Replace("<ConsultarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<ConsultarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // Once the root carries the same default namespace, the children inherit it, so their
            // own identical declarations can be removed without changing what the XML means.
            xmlEnvio = xmlEnvio.Replace("<Prestador xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<Prestador>");
            xmlEnvio = xmlEnvio.Replace("<Protocolo xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<Protocolo>");
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "");

            nfsecomum.Log.WriteLine("ENVIO alterado\r\n" + xmlEnvio);
            
            string result = TransmiteHttps(xmlEnvio,
                                                url,
                                                certificado,
                                                envio.Credenciais.Usuario,
                                                envio.Credenciais.Senha,
                                                "ws:consultarLoteRps");

            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {
                System.Xml.XmlDocument retNfse = new System.Xml.XmlDocument();
                retNfse.LoadXml(result);
                // Any CompNfse element anywhere in the reply, in any namespace, counts as finding
                // at least one NFS-e.
                System.Xml.XmlNodeList tipoNodeList = retNfse.GetElementsByTagName("CompNfse", "*");


                if (tipoNodeList != null && tipoNodeList.Count > 0)
                {
                    // MontaCompNfse emits a single CompNfse built from the first matching elements
                    // of the reply, even when the reply lists several.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" +
                                MontaCompNfse(result, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item) +
                                "</ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    // resposta contém mensagem de erro da Prefeitura?
                    result = montaMensagemRetorno(result, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    // The prestador CNPJ chooses the lotes\ file that montaMensagemRetorno reads
                    // when the city answers L158 or E179.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" +
                                result +
                                "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception excecao)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch: " + excecao.Message);  
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno>" +
                                "<Codigo>E90</Codigo>" +
                                "<Mensagem>Erro de exceção no plugin_tecnosis</Mensagem>" +
                                "<Correcao>" + excecao.Message + "</Correcao>" +
                                "</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

        }//BeltaroConsultarLoteRps()

        /// <summary>
        /// Queries the NFS-e generated for one RPS (number, series, type) of a prestador. A
        /// CompNfse in the reply means success, and the answer holds the single CompNfse from
        /// MontaCompNfse with no ListaNfse wrapper. Otherwise the city's messages are returned, and
        /// a parsing exception becomes E99. Transmission errors are not caught here.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio,
                                        string url,
                                        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                        ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_fiorilli_fernandopolis BeltaroConsultarNfseRps " + VERSAO);
            nfse_fiorilli_fernandopolis.ConsultarNfseRpsEnvio envioFormatado = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            Stream mstrm = new MemoryStream(512000);
            XmlSerializer xser = new XmlSerializer(typeof(nfse_fiorilli_fernandopolis.ConsultarNfseRpsEnvio));
            xser.Serialize(mstrm, envioFormatado);
            mstrm.Seek(0, SeekOrigin.Begin);


            Byte[] ret = new Byte[mstrm.Length];
            mstrm.Read(ret, 0, (int)mstrm.Length);

            String xmlEnvio = Encoding.UTF8.GetString(ret);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);
            
            // Namespaces
            xmlEnvio = xmlEnvio.Replace("<ConsultarNfseRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<ConsultarNfseRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // Three root forms are covered: one that already has the default namespace, and two
            // without it in either xsi/xsd order. All three become the same root carrying only the
            // nfse.xsd default namespace.
            xmlEnvio = xmlEnvio.Replace("<ConsultarNfseRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<ConsultarNfseRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            xmlEnvio = xmlEnvio.Replace("<ConsultarNfseRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<ConsultarNfseRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // These children inherit the root's default namespace, so their own matching
            // declarations are removed.
            xmlEnvio = xmlEnvio.Replace("<IdentificacaoRps xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<IdentificacaoRps>");
            xmlEnvio = xmlEnvio.Replace("<Prestador xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<Prestador>");
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "");

            nfsecomum.Log.WriteLine("ENVIO alterado\r\n" + xmlEnvio);            
            // consultarNfsePorRps names the operation element in the SOAP body.
            string result = TransmiteHttps(xmlEnvio,
                                                url,
                                                certificado,
                                                envio.Credenciais.Usuario,
                                                envio.Credenciais.Senha,
                                                "ws:consultarNfsePorRps");
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {
                System.Xml.XmlDocument retNfse = new System.Xml.XmlDocument();
                retNfse.LoadXml(result);
                // Success is judged only by the presence of a CompNfse element, not by any status
                // value in the reply.
                System.Xml.XmlNodeList tipoNodeList = retNfse.GetElementsByTagName("CompNfse", "*");


                if (tipoNodeList != null && tipoNodeList.Count > 0)
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                MontaCompNfse(result, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) +
                                "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    // resposta contém mensagem de erro da Prefeitura?
                    result = montaMensagemRetorno(result, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                                result +
                                "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception excecao)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch: " + excecao.Message);
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                                "<Codigo>E99</Codigo>" +
                                "<Mensagem>Erro de exceção no plugin_tecnosis</Mensagem>" +
                                "<Correcao>" + excecao.Message + "</Correcao>" +
                                "</MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }

        }//BeltaroConsultarNfseRps()


        /// <summary>
        /// Queries a range of NFS-e numbers for a prestador. A reply with any CompNfse is answered
        /// with a ListaNfse holding the single CompNfse from MontaCompNfse. Otherwise the answer
        /// carries the city's messages, and a parsing exception gives E99.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio,
                                        string url,
                                        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                        ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_fiorilli_fernandopolis BeltaroConsultarNfse " + VERSAO);
            // The range numbers pass through retornaNumeroNfse inside the converter before they
            // are serialized.
            nfse_fiorilli_fernandopolis.ConsultarNfseFaixaEnvio envioFormatado = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

            Stream mstrm = new MemoryStream(512000);
            XmlSerializer xser = new XmlSerializer(typeof(nfse_fiorilli_fernandopolis.ConsultarNfseFaixaEnvio));
            xser.Serialize(mstrm, envioFormatado);
            mstrm.Seek(0, SeekOrigin.Begin);


            Byte[] ret = new Byte[mstrm.Length];
            mstrm.Read(ret, 0, (int)mstrm.Length);

            String xmlEnvio = Encoding.UTF8.GetString(ret);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            // Here the declaration is removed before the root rewrite. The order does not matter,
            // because the replacements touch different parts of the text.
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "");
            // Only the root is rewritten; no child namespace declarations are removed for this
            // request.
            xmlEnvio = xmlEnvio.Replace("<ConsultarNfseFaixaEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<ConsultarNfseFaixaEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            xmlEnvio = xmlEnvio.Replace("<ConsultarNfseFaixaEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<ConsultarNfseFaixaEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");

            nfsecomum.Log.WriteLine("ENVIO alterado\r\n" + xmlEnvio);

            string result = TransmiteHttps(xmlEnvio,
                                                url,
                                                certificado,
                                                envio.Credenciais.Usuario,
                                                envio.Credenciais.Senha,
                                                "ws:consultarNfsePorFaixa");
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {
                System.Xml.XmlDocument retNfse = new System.Xml.XmlDocument();
                retNfse.LoadXml(result);
                System.Xml.XmlNodeList tipoNodeList = retNfse.GetElementsByTagName("CompNfse", "*");


                if (tipoNodeList != null && tipoNodeList.Count > 0)
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" +
                                MontaCompNfse(result, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item ) +
                                "</ListaNfse></ConsultarNfseFaixaResposta>";
                }
                else
                {
                    // resposta contém mensagem de erro da Prefeitura?
                    result = montaMensagemRetorno(result, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                                result +
                                "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch (Exception excecao)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch: " + excecao.Message);
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                                "<Codigo>E99</Codigo>" +
                                "<Mensagem>Erro de exceção no plugin_tecnosis</Mensagem>" +
                                "<Correcao>" + excecao.Message + "</Correcao>" +
                                "</MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }

        }//BeltaroConsultarNfse()

        /// <summary>
        /// Cancels one NFS-e. Success is recognised by a Confirmacao element, and the confirmation
        /// returned is assembled by MontaRetCancelamento. Otherwise the city's messages are
        /// returned, keyed for the lotes\ lookup by the CPF/CNPJ inside IdentificacaoNfse.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio,
                                        string url,
                                        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                        ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_fiorilli_fernandopolis BeltaroCancelarNfse " + VERSAO);
            nfse_fiorilli_fernandopolis.CancelarNfseEnvio envioFormatado = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

            Stream mstrm = new MemoryStream(512000);
            XmlSerializer xser = new XmlSerializer(typeof(nfse_fiorilli_fernandopolis.CancelarNfseEnvio));
            xser.Serialize(mstrm, envioFormatado);
            mstrm.Seek(0, SeekOrigin.Begin);


            Byte[] ret = new Byte[mstrm.Length];
            mstrm.Read(ret, 0, (int)mstrm.Length);

            String xmlEnvio = Encoding.UTF8.GetString(ret);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            // Namespaces
            xmlEnvio = xmlEnvio.Replace("<CancelarNfseEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<CancelarNfseEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // Both replacements expect the serializer to have already written the default
            // namespace on the root; they only drop the xsi and xsd declarations.
            xmlEnvio = xmlEnvio.Replace("<CancelarNfseEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<CancelarNfseEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "");

            nfsecomum.Log.WriteLine("ENVIO alterado\r\n" + xmlEnvio);

            string result = TransmiteHttps(xmlEnvio,
                                                url,
                                                certificado,
                                                envio.Credenciais.Usuario,
                                                envio.Credenciais.Senha,
                                                "ws:cancelarNfse");
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + result);

            try
            {
                System.Xml.XmlDocument retNfse = new System.Xml.XmlDocument();
                retNfse.LoadXml(result);
                // Any Confirmacao element, at any depth and in any namespace, counts as a
                // successful cancellation.
                System.Xml.XmlNodeList tipoNodeList = retNfse.GetElementsByTagName("Confirmacao", "*");


                if (tipoNodeList != null && tipoNodeList.Count > 0)
                {
                    // The confirmation is built from the request fields and the local clock, not
                    // copied from the city's reply.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                MontaRetCancelamento(result, envio) +
                                "</CancelarNfseResposta>";
                }
                else
                {
                    // resposta contém mensagem de erro da Prefeitura?
                    result = montaMensagemRetorno(result, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                                result +
                                "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch (Exception excecao)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch: " + excecao.Message);
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                                "<Codigo>E99</Codigo>" +
                                "<Mensagem>Erro de exceção no plugin_tecnosis</Mensagem>" +
                                "<Correcao>" + excecao.Message + "</Correcao>" +
                                "</MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }

        }//BeltaroCancelarNfse()

        /// <summary>
        /// Copies a generic RPS batch into the city's types. The LoteRps Id gets the prefix lote,
        /// so Id 15 becomes lote15, and versao is fixed at 2.01. ListaRps is sized from
        /// QuantidadeRps, not from the source list. The source must therefore hold at least that
        /// many entries or the indexing throws, and any extra entries are dropped; a count of 0
        /// gives an empty list.
        /// </summary>
        private nfse_fiorilli_fernandopolis.EnviarLoteRpsEnvio
        ConverteEnviarLoteRpsEnvio(EnviarLoteRpsEnvio orig)
        {
            nfse_fiorilli_fernandopolis.EnviarLoteRpsEnvio retorno = new nfse_fiorilli_fernandopolis.EnviarLoteRpsEnvio();

            // namespace = http://www.abrasf.org.br/nfse.xsd

            retorno.LoteRps = new nfse_fiorilli_fernandopolis.tcLoteRps();
            retorno.LoteRps.Id = "lote" + orig.LoteRps.Id;
            retorno.LoteRps.versao = "2.01";
            retorno.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            retorno.LoteRps.CpfCnpj = new nfse_fiorilli_fernandopolis.tcCpfCnpj();
            // Any choice other than Cnpj is mapped to Cpf, and the value is copied unchanged in
            // both cases.
            if (orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
            {
                retorno.LoteRps.CpfCnpj.ItemElementName = nfse_fiorilli_fernandopolis.ItemChoiceType.Cnpj;
                retorno.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            }
            else
            {
                retorno.LoteRps.CpfCnpj.ItemElementName = nfse_fiorilli_fernandopolis.ItemChoiceType.Cpf;
                retorno.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            }
            retorno.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            retorno.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            retorno.LoteRps.ListaRps = new nfse_fiorilli_fernandopolis.tcDeclaracaoPrestacaoServico[retorno.LoteRps.QuantidadeRps];

            for (int i = 0; i < retorno.LoteRps.QuantidadeRps; i++)
            {
                retorno.LoteRps.ListaRps[i] = new nfse_fiorilli_fernandopolis.tcDeclaracaoPrestacaoServico();
                retorno.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_fiorilli_fernandopolis.tcInfDeclaracaoPrestacaoServico();
                // retornoRps and retornoInfRps point into the new target entry, and the orig
                // variables point to the matching source nodes. All later assignments in the loop
                // go through these references.
                nfse_fiorilli_fernandopolis.tcInfDeclaracaoPrestacaoServico retornoRps = retorno.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                retornoRps.Rps = new nfse_fiorilli_fernandopolis.tcInfRps();
                nfse_fiorilli_fernandopolis.tcInfRps retornoInfRps = retornoRps.Rps;
                nfsetipos.tcInfRps origInfRps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                retornoRps.Competencia = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Competencia;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origRpsServico = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                retornoRps.Servico = new nfse_fiorilli_fernandopolis.tcDadosServico();
                nfse_fiorilli_fernandopolis.tcDadosServico retornoRpsServico = retornoRps.Servico;
                nfsetipos.tcDadosServico origRpsServicoServico = origRpsServico.Servico;

                // The RPS Id is the source Rps Id followed by the series, left-padded with zeros
                // to 18 characters. For example, Id 123 with series A1 gives 123A1, which pads to
                // 0000000000000123A1, and the element Id becomes rps0000000000000123A1. A
                // concatenation longer than 18 characters is kept whole.
                string idString = origInfRps.Id + origInfRps.IdentificacaoRps.Serie;

                retornoRps.Id = "rps" + idString.PadLeft(18, '0');
                retornoInfRps.IdentificacaoRps = new nfse_fiorilli_fernandopolis.tcIdentificacaoRps();
                retornoInfRps.IdentificacaoRps.Numero = origInfRps.IdentificacaoRps.Numero;
                retornoInfRps.IdentificacaoRps.Serie = origInfRps.IdentificacaoRps.Serie;
                retornoInfRps.IdentificacaoRps.Tipo = origInfRps.IdentificacaoRps.Tipo;
                retornoInfRps.DataEmissao = origInfRps.DataEmissao;
                retornoInfRps.Status = origInfRps.Status;
                // The regime, Simples Nacional and incentive fields are read from the source
                // declaration, not from its Servico.
                retornoRps.RegimeEspecialTributacaoSpecified = origRpsServico.RegimeEspecialTributacaoSpecified;
                retornoRps.RegimeEspecialTributacao = origRpsServico.RegimeEspecialTributacao;
                retornoRps.OptanteSimplesNacional = origRpsServico.OptanteSimplesNacional;
                retornoRps.IncentivoFiscal = origRpsServico.IncentivoFiscal;

                // RpsSubstituido is created only when the source has one; a null reference is left
                // out of the serialized XML.
                if (origInfRps.RpsSubstituido != null)
                {
                    retornoInfRps.RpsSubstituido = new nfse_fiorilli_fernandopolis.tcIdentificacaoRps();
                    retornoInfRps.RpsSubstituido.Numero = origInfRps.RpsSubstituido.Numero;
                    retornoInfRps.RpsSubstituido.Serie = origInfRps.RpsSubstituido.Serie;
                    retornoInfRps.RpsSubstituido.Tipo = origInfRps.RpsSubstituido.Tipo;
                }

                // Each optional amount is copied together with its Specified flag, and that flag
                // decides whether XmlSerializer writes the element at all.
                retornoRpsServico.Valores = new nfse_fiorilli_fernandopolis.tcValoresDeclaracaoServico();
                nfse_fiorilli_fernandopolis.tcValoresDeclaracaoServico retornoRpsServicoValores = retornoRpsServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origRpsServicoServicoValores = origRpsServicoServico.Valores;
                retornoRpsServicoValores.ValorServicos = origRpsServicoServicoValores.ValorServicos;
                retornoRpsServicoValores.ValorDeducoes = origRpsServicoServicoValores.ValorDeducoes;
                retornoRpsServicoValores.ValorDeducoesSpecified = origRpsServicoServicoValores.ValorDeducoesSpecified;
                retornoRpsServicoValores.ValorPis = origRpsServicoServicoValores.ValorPis;
                retornoRpsServicoValores.ValorPisSpecified = origRpsServicoServicoValores.ValorPisSpecified;
                retornoRpsServicoValores.ValorCofins = origRpsServicoServicoValores.ValorCofins;
                retornoRpsServicoValores.ValorCofinsSpecified = origRpsServicoServicoValores.ValorCofinsSpecified;
                retornoRpsServicoValores.ValorInss = origRpsServicoServicoValores.ValorInss;
                retornoRpsServicoValores.ValorInssSpecified = origRpsServicoServicoValores.ValorInssSpecified;
                retornoRpsServicoValores.ValorIr = origRpsServicoServicoValores.ValorIr;
                retornoRpsServicoValores.ValorIrSpecified = origRpsServicoServicoValores.ValorIrSpecified;
                retornoRpsServicoValores.ValorCsll = origRpsServicoServicoValores.ValorCsll;
                retornoRpsServicoValores.ValorCsllSpecified = origRpsServicoServicoValores.ValorCsllSpecified;
                retornoRpsServicoValores.ValorIss = origRpsServicoServicoValores.ValorIss;
                retornoRpsServicoValores.ValorIssSpecified = origRpsServicoServicoValores.ValorIssSpecified;
                retornoRpsServicoValores.OutrasRetencoes = origRpsServicoServicoValores.OutrasRetencoes;
                retornoRpsServicoValores.OutrasRetencoesSpecified = origRpsServicoServicoValores.OutrasRetencoesSpecified;
                retornoRpsServicoValores.AliquotaSpecified = origRpsServicoServicoValores.AliquotaSpecified;
                retornoRpsServicoValores.Aliquota = origRpsServicoServicoValores.Aliquota;
                retornoRpsServicoValores.DescontoCondicionado = origRpsServicoServicoValores.DescontoCondicionado;
                retornoRpsServicoValores.DescontoCondicionadoSpecified = origRpsServicoServicoValores.DescontoCondicionadoSpecified;
                retornoRpsServicoValores.DescontoIncondicionado = origRpsServicoServicoValores.DescontoIncondicionado;
                retornoRpsServicoValores.DescontoIncondicionadoSpecified = origRpsServicoServicoValores.DescontoIncondicionadoSpecified;

                retornoRpsServico.IssRetido = origRpsServicoServico.IssRetido;
                // When IssRetido is 1, ResponsavelRetencao is always written, and a source value
                // of 0 is changed to 1. For any other IssRetido the element is left out. For
                // example, IssRetido 1 with ResponsavelRetencao 0 sends 1, and IssRetido 2 sends
                // nothing.
                if (retornoRpsServico.IssRetido == 1)
                {
                    retornoRpsServico.ResponsavelRetencaoSpecified = true;
                    retornoRpsServico.ResponsavelRetencao = origRpsServicoServico.ResponsavelRetencao;
                    if (retornoRpsServico.ResponsavelRetencao == 0)
                    {
                        retornoRpsServico.ResponsavelRetencao = 1;
                    }
                }
                else
                {
                    retornoRpsServico.ResponsavelRetencaoSpecified = false;
                }
                retornoRpsServico.ItemListaServico = origRpsServicoServico.ItemListaServico;
                retornoRpsServico.CodigoCnaeSpecified = origRpsServicoServico.CodigoCnaeSpecified;
                retornoRpsServico.CodigoCnae = origRpsServicoServico.CodigoCnae;
                retornoRpsServico.CodigoTributacaoMunicipio = origRpsServicoServico.CodigoTributacaoMunicipio;
                retornoRpsServico.Discriminacao = origRpsServicoServico.Discriminacao;
                retornoRpsServico.CodigoMunicipio = origRpsServicoServico.CodigoMunicipio;
                retornoRpsServico.ExigibilidadeISS = origRpsServicoServico.ExigibilidadeISS;
                // The Prestador and Tomador come from the source Servico and are placed directly
                // on the target declaration. The Prestador's CpfCnpj and the Tomador object must
                // be non-null. The Tomador's identification, address and contact are copied only
                // when present.
                retornoRps.Prestador = new nfse_fiorilli_fernandopolis.tcIdentificacaoPrestador();
                retornoRps.Prestador.CpfCnpj = new nfse_fiorilli_fernandopolis.tcCpfCnpj();
                retornoRps.Prestador.CpfCnpj.ItemElementName = (origRpsServicoServico.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_fiorilli_fernandopolis.ItemChoiceType.Cnpj: nfse_fiorilli_fernandopolis.ItemChoiceType.Cpf;
                retornoRps.Prestador.CpfCnpj.Item = origRpsServicoServico.Prestador.CpfCnpj.Item;
                retornoRps.Prestador.InscricaoMunicipal = origRpsServicoServico.Prestador.InscricaoMunicipal;
                retornoRps.Tomador = new nfse_fiorilli_fernandopolis.tcDadosTomador();
                nfse_fiorilli_fernandopolis.tcDadosTomador retornoRpsTomador = retornoRps.Tomador;
                nfsetipos.tcDadosTomador origRpsTomador = origRpsServicoServico.Tomador;
                if (origRpsTomador.IdentificacaoTomador != null)
                {
                    retornoRpsTomador.IdentificacaoTomador = new nfse_fiorilli_fernandopolis.tcIdentificacaoTomador();
                    if (origRpsTomador.IdentificacaoTomador.CpfCnpj != null)
                    {
                        retornoRpsTomador.IdentificacaoTomador.CpfCnpj = new nfse_fiorilli_fernandopolis.tcCpfCnpj();
                        retornoRpsTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (origRpsTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_fiorilli_fernandopolis.ItemChoiceType.Cnpj: nfse_fiorilli_fernandopolis.ItemChoiceType.Cpf;
                        retornoRpsTomador.IdentificacaoTomador.CpfCnpj.Item = origRpsTomador.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    retornoRpsTomador.IdentificacaoTomador.InscricaoMunicipal = origRpsTomador.IdentificacaoTomador.InscricaoMunicipal;
                }
                retornoRpsTomador.RazaoSocial = origRpsTomador.RazaoSocial;
                if (origRpsTomador.Endereco != null)
                {
                    retornoRpsTomador.Endereco = new nfse_fiorilli_fernandopolis.tcEndereco();
                    retornoRpsTomador.Endereco.Endereco = origRpsTomador.Endereco.Endereco;
                    retornoRpsTomador.Endereco.Numero = origRpsTomador.Endereco.Numero;
                    retornoRpsTomador.Endereco.Complemento = origRpsTomador.Endereco.Complemento;
                    retornoRpsTomador.Endereco.Bairro = origRpsTomador.Endereco.Bairro;
                    retornoRpsTomador.Endereco.CodigoMunicipioSpecified = origRpsTomador.Endereco.CodigoMunicipioSpecified;
                    retornoRpsTomador.Endereco.CodigoMunicipio = origRpsTomador.Endereco.CodigoMunicipio;
                    retornoRpsTomador.Endereco.Uf = origRpsTomador.Endereco.Uf;
                    retornoRpsTomador.Endereco.Cep = origRpsTomador.Endereco.Cep;
                }
                if (origRpsTomador.Contato != null)
                {
                    retornoRpsTomador.Contato = new nfse_fiorilli_fernandopolis.tcContato();
                    retornoRpsTomador.Contato.Telefone = origRpsTomador.Contato.Telefone;
                    retornoRpsTomador.Contato.Email = origRpsTomador.Contato.Email;
                }

                // No intermediary is ever sent, whatever the source holds, and ConstrucaoCivil is
                // never set.
                retornoRps.Intermediario = null;
            }

            return retorno;

        }//ConverteEnviarLoteRpsEnvio()

        /// <summary>
        /// Builds the batch-status request from three parts: the prestador's CPF/CNPJ (a non-Cnpj
        /// choice becomes Cpf), its municipal registration, and the protocol returned earlier by
        /// the send.
        /// </summary>
        public nfse_fiorilli_fernandopolis.ConsultarLoteRpsEnvio
        ConverteConsultarLoteRpsEnvio(ConsultarLoteRpsEnvio orig)
        {
            nfse_fiorilli_fernandopolis.ConsultarLoteRpsEnvio retorno = new nfse_fiorilli_fernandopolis.ConsultarLoteRpsEnvio();

            // namespace = http://www.abrasf.org.br/nfse.xsd

            retorno.Prestador = new nfse_fiorilli_fernandopolis.tcIdentificacaoPrestador();
            retorno.Prestador.CpfCnpj = new nfse_fiorilli_fernandopolis.tcCpfCnpj();
            retorno.Prestador.CpfCnpj.ItemElementName = (orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_fiorilli_fernandopolis.ItemChoiceType.Cnpj : nfse_fiorilli_fernandopolis.ItemChoiceType.Cpf;
            retorno.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            retorno.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            retorno.Protocolo = orig.Protocolo;

            return retorno;

        }//ConverteConsultarLoteRpsEnvio()

        /// <summary>
        /// Builds the by-RPS request from the prestador identification and the RPS number, series
        /// and type, all copied unchanged.
        /// </summary>
        public nfse_fiorilli_fernandopolis.ConsultarNfseRpsEnvio
        ConverteConsultarNfseRpsEnvio(ConsultarNfseRpsEnvio orig)
        {
            nfse_fiorilli_fernandopolis.ConsultarNfseRpsEnvio retorno = new nfse_fiorilli_fernandopolis.ConsultarNfseRpsEnvio();

            // namespace = http://www.abrasf.org.br/nfse.xsd

            retorno.Prestador = new nfse_fiorilli_fernandopolis.tcIdentificacaoPrestador();
            retorno.Prestador.CpfCnpj = new nfse_fiorilli_fernandopolis.tcCpfCnpj();
            retorno.Prestador.CpfCnpj.ItemElementName = (orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_fiorilli_fernandopolis.ItemChoiceType.Cnpj : nfse_fiorilli_fernandopolis.ItemChoiceType.Cpf;
            retorno.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            retorno.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            retorno.IdentificacaoRps = new nfse_fiorilli_fernandopolis.tcIdentificacaoRps();
            retorno.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            retorno.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            retorno.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;


            return retorno;

        }//ConverteConsultarNfseRpsEnvio()

        /// <summary>
        /// Converts a deserialized by-RPS reply into the generic type. Item is checked against the
        /// two possible reply types. If it is neither, retorno.Item stays null, and a null Item
        /// throws on GetType. For a CompNfse only InfNfse is carried over, through ConverteNfse.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta
        ConverteConsultarNfseRpsResposta(nfse_fiorilli_fernandopolis.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta retorno = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_fiorilli_fernandopolis.ListaMensagemRetorno))
            {
                retorno.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(
                    (nfse_fiorilli_fernandopolis.ListaMensagemRetorno)orig.Item,
                    (nfsetipos.ListaMensagemRetorno)retorno.Item);

            }

            if (orig.Item.GetType() == typeof(nfse_fiorilli_fernandopolis.tcCompNfse))
            {
                nfsetipos.tcCompNfse compNfse = new nfsetipos.tcCompNfse();
                compNfse.Nfse = new nfsetipos.tcNfse();
                compNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_fiorilli_fernandopolis.tcInfNfse origInfNfse = ((nfse_fiorilli_fernandopolis.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse retornoInfNfse = compNfse.Nfse.InfNfse;
                ConverteNfse(origInfNfse, retornoInfNfse);
                retorno.Item = compNfse;
            }
            return retorno;
        }

        /// <summary>
        /// Builds the range request. The initial and final numbers pass through retornaNumeroNfse,
        /// Pagina is copied as is, and the JJ1 and JJ2 log lines record progress between the steps.
        /// </summary>
        public nfse_fiorilli_fernandopolis.ConsultarNfseFaixaEnvio
        ConverteConsultarNfseEnvio(ConsultarNfseFaixaEnvio orig)
        {
            nfse_fiorilli_fernandopolis.ConsultarNfseFaixaEnvio retorno = new nfse_fiorilli_fernandopolis.ConsultarNfseFaixaEnvio();

            // namespace = http://www.abrasf.org.br/nfse.xsd
            retorno.Prestador = new nfse_fiorilli_fernandopolis.tcIdentificacaoPrestador();
            nfsecomum.Log.WriteLine("JJ1");
            retorno.Prestador.CpfCnpj = new nfse_fiorilli_fernandopolis.tcCpfCnpj();
            retorno.Prestador.CpfCnpj.ItemElementName = (orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_fiorilli_fernandopolis.ItemChoiceType.Cnpj : nfse_fiorilli_fernandopolis.ItemChoiceType.Cpf;
            retorno.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            nfsecomum.Log.WriteLine("JJ2");
            retorno.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            retorno.Faixa = new nfse_fiorilli_fernandopolis.ConsultarNfseFaixaEnvioFaixa();
            retorno.Faixa.NumeroNfseInicial = Funcoes.FunGenericas.retornaNumeroNfse( orig.Faixa.NumeroNfseInicial );
            retorno.Faixa.NumeroNfseFinal = Funcoes.FunGenericas.retornaNumeroNfse( orig.Faixa.NumeroNfseFinal );
            retorno.Pagina = orig.Pagina;

            return retorno;

        }//ConverteConsultarNfseEnvio()

        /// <summary>
        /// Converts a deserialized range reply. Only CompNfse[0] is converted, into a one-element
        /// array with Nfse versao 2.00, so a reply with several NFS-e yields one. An Item of
        /// neither expected type leaves retorno.Item null.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta
        ConverteConsultarNfseResposta(nfse_fiorilli_fernandopolis.ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta retorno = new nfsetipos.ConsultarNfseFaixaResposta();

            if ( orig.Item.GetType() == typeof(nfse_fiorilli_fernandopolis.ListaMensagemRetorno))
            {
                retorno.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(
                    (nfse_fiorilli_fernandopolis.ListaMensagemRetorno)orig.Item,
                    (nfsetipos.ListaMensagemRetorno)retorno.Item);

            }

            if (orig.Item.GetType() == typeof(nfse_fiorilli_fernandopolis.ConsultarNfseFaixaRespostaListaNfse))
            {
                retorno.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] comp = new nfsetipos.tcCompNfse[1];
                comp[0] = new nfsetipos.tcCompNfse();
                nfse_fiorilli_fernandopolis.ConsultarNfseFaixaRespostaListaNfse origListaNfse = (nfse_fiorilli_fernandopolis.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                comp[0].Nfse = new nfsetipos.tcNfse();
                comp[0].Nfse.versao = "2.00";
                comp[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_fiorilli_fernandopolis.tcInfNfse origInfNfse = origListaNfse.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse retornoInfNfse = comp[0].Nfse.InfNfse;
                ConverteNfse(origInfNfse,retornoInfNfse);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)retorno.Item).CompNfse = comp;
            }
            return retorno;
        }

        /// <summary>
        /// Builds the cancellation request. Its Id is Cancelamento_ followed by the CPF/CNPJ value,
        /// so a value of 12 gives Cancelamento_12. The NFS-e number goes through retornaNumeroNfse,
        /// and the cancellation code is copied together with its Specified flag.
        /// </summary>
        public nfse_fiorilli_fernandopolis.CancelarNfseEnvio
        ConverteCancelarNfseEnvio(CancelarNfseEnvio orig)
        {
            nfse_fiorilli_fernandopolis.CancelarNfseEnvio retorno = new nfse_fiorilli_fernandopolis.CancelarNfseEnvio();

            // namespace = http://www.abrasf.org.br/nfse.xsd
            retorno.Pedido = new nfse_fiorilli_fernandopolis.tcPedidoCancelamento();
            retorno.Pedido.InfPedidoCancelamento = new nfse_fiorilli_fernandopolis.tcInfPedidoCancelamento();
            retorno.Pedido.InfPedidoCancelamento.Id = "Cancelamento_" + orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_fiorilli_fernandopolis.tcIdentificacaoNfse();
            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_fiorilli_fernandopolis.tcCpfCnpj();
            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName =
                (orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ?
                    nfse_fiorilli_fernandopolis.ItemChoiceType.Cnpj :
                    nfse_fiorilli_fernandopolis.ItemChoiceType.Cpf;

            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Funcoes.FunGenericas.retornaNumeroNfse( orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            retorno.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            retorno.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = orig.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified;
            retorno.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento;

            return retorno;

        }//ConverteCancelarNfseEnvio()


        /// <summary>
        /// Converts a deserialized cancellation reply. A confirmation becomes a single
        /// tcCancelamentoNfse with versao 2.00. The CpfCnpj choice is set to Cnpj whatever the
        /// source holds, and CodigoCancelamentoSpecified is forced true so the code is always
        /// serialized.
        /// </summary>
        public nfsetipos.CancelarNfseResposta
        ConverteCancelarNfseResposta(nfse_fiorilli_fernandopolis.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta retorno = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_fiorilli_fernandopolis.ListaMensagemRetorno))
            {
                retorno.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(
                    (nfse_fiorilli_fernandopolis.ListaMensagemRetorno)orig.Item,
                    (nfsetipos.ListaMensagemRetorno)retorno.Item);
            }
            
            if (orig.Item.GetType() == typeof(nfse_fiorilli_fernandopolis.tcCancelamentoNfse))
            {
                nfsetipos.tcCancelamentoNfse[] tcCancelamentoNfse = new nfsetipos.tcCancelamentoNfse[1];
                tcCancelamentoNfse[0] = new nfsetipos.tcCancelamentoNfse();
                tcCancelamentoNfse[0].versao = "2.00";
                nfsetipos.tcConfirmacaoCancelamento retornoConfirmacao = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_fiorilli_fernandopolis.tcConfirmacaoCancelamento origConfirmacao = ((nfse_fiorilli_fernandopolis.tcCancelamentoNfse)orig.Item).Confirmacao;
                retornoConfirmacao.Pedido = new nfsetipos.tcPedidoCancelamento();
                retornoConfirmacao.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                retornoConfirmacao.Pedido.InfPedidoCancelamento.Id = origConfirmacao.Pedido.InfPedidoCancelamento.Id;
                retornoConfirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento = origConfirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento;
                retornoConfirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                retornoConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                retornoConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                retornoConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                retornoConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = origConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                retornoConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = origConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                retornoConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = origConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                retornoConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = origConfirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                retornoConfirmacao.DataHora = origConfirmacao.DataHora;
                tcCancelamentoNfse[0].Confirmacao = retornoConfirmacao;
                retorno.Item = tcCancelamentoNfse;
            }
            return retorno;
        }

        /// <summary>
        /// Copies Codigo, Mensagem and Correcao of each message into a new array of the same
        /// length. A null or empty source array leaves dest.MensagemRetorno untouched.
        /// </summary>
        private void
        ConverteListaMensagemRetorno(
            nfse_fiorilli_fernandopolis.ListaMensagemRetorno orig,
            nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno != null && orig.MensagemRetorno.Length > 0)
            {
                dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
                for (int i = 0; orig.MensagemRetorno.Length > i; i++)
                {
                    dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                    dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                    dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                    dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
                }
            }
        }

        /// <summary>
        /// Same copy for batch messages, which also carry the RPS number, series and type. Each
        /// source message must therefore have an IdentificacaoRps.
        /// </summary>
        private void
        ConverteListaMensagemRetornoLote(
            nfse_fiorilli_fernandopolis.ListaMensagemRetornoLote orig,
            nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno != null && orig.MensagemRetorno.Length > 0)
            {
                dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
                for (int i = 0; orig.MensagemRetorno.Length > i; i++)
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
        }

        // Conversao do resultado do metodo ConsultarNfse
        private void ConverteNfse( nfse_fiorilli_fernandopolis.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest )
        {
            // Copies a city InfNfse into the generic type and always clears NfseSubstituida and
            // OutrasInformacoes. PrestadorServico must be non-null, because its Endereco is read
            // without a check. ValoresNfse, the address and OrgaoGerador are copied only when
            // present.
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;
            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                // CodigoPais is converted with Convert.ToInt32, which gives 0 for null and throws
                // for text that is not a number. Its Specified flag is set false, so the converted
                // value is not serialized.
                nfseDest.EnderecoPrestadorServico.CodigoPais = Convert.ToInt32(nfseOrig.PrestadorServico.Endereco.CodigoPais);
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // Without a declaration the conversion stops here and leaves
            // DeclaracaoPrestacaoServico null in the destination.
            if (nfseOrig.DeclaracaoPrestacaoServico == null)
                return;

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico destInf = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            nfse_fiorilli_fernandopolis.tcInfDeclaracaoPrestacaoServico origInf = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            destInf.Rps = new nfsetipos.tcInfRps();
            destInf.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            destInf.Rps.IdentificacaoRps.Numero = origInf.Rps.IdentificacaoRps.Numero;
            destInf.Rps.IdentificacaoRps.Serie = origInf.Rps.IdentificacaoRps.Serie;
            destInf.Rps.IdentificacaoRps.Tipo = origInf.Rps.IdentificacaoRps.Tipo;
            destInf.Rps.DataEmissao = origInf.Rps.DataEmissao;
            // The RPS status is set to 1 whatever the source says, and RpsSubstituido is cleared.
            destInf.Rps.Status = 1;
            destInf.Rps.RpsSubstituido = null;
            destInf.Competencia = origInf.Competencia;
            if (origInf.Servico != null)
            {
                destInf.Servico = new nfsetipos.tcDadosServico();
                nfse_fiorilli_fernandopolis.tcDadosServico origServico = origInf.Servico;
                nfsetipos.tcDadosServico destServico = destInf.Servico;
                if (origServico.Valores != null)
                {
                    destInf.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                    nfse_fiorilli_fernandopolis.tcValoresDeclaracaoServico origValores = origServico.Valores;
                    nfsetipos.tcValoresDeclaracaoServico destValores = destServico.Valores;
                    destValores.ValorServicos = origValores.ValorServicos;
                    destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                    destValores.ValorDeducoes = origValores.ValorDeducoes;
                    destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                    destValores.ValorPis = origValores.ValorPis;
                    destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                    destValores.ValorCofins = origValores.ValorCofins;
                    destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                    destValores.ValorInss = origValores.ValorInss;
                    destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                    destValores.ValorIr = origValores.ValorIr;
                    destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                    destValores.ValorCsll = origValores.ValorCsll;
                    destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                    destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                    destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                    destValores.ValorIss = origValores.ValorIss;
                    destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                    destValores.Aliquota = origValores.Aliquota;
                    destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                    destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                    destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;
                    destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                }
                destServico.IssRetido = origServico.IssRetido;
                destServico.ResponsavelRetencaoSpecified = origServico.ResponsavelRetencaoSpecified;
                destServico.ResponsavelRetencao = origServico.ResponsavelRetencao;
                destServico.ItemListaServico = origServico.ItemListaServico;
                destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                destServico.CodigoCnae = origServico.CodigoCnae;
                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;
                destServico.CodigoPais = origServico.CodigoPais;
                destServico.ExigibilidadeISS = origServico.ExigibilidadeISS;
                destServico.MunicipioIncidenciaSpecified = origServico.MunicipioIncidenciaSpecified;
                destServico.MunicipioIncidencia = origServico.MunicipioIncidencia;
                destServico.NumeroProcesso = origServico.NumeroProcesso;
            }
            if (origInf.Prestador != null)
            {
                destInf.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                destInf.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The prestador choice is fixed to Cnpj, whatever the source holds.
                destInf.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                destInf.Prestador.CpfCnpj.Item = origInf.Prestador.CpfCnpj.Item;
                destInf.Prestador.InscricaoMunicipal = origInf.Prestador.InscricaoMunicipal;
            }
            if (origInf.Tomador != null)
            {
                // When a Tomador is present, its IdentificacaoTomador and CpfCnpj must also be
                // non-null, since they are read without checks; a non-Cnpj choice maps to Cpf. The
                // address is optional, its CodigoPais is handled as in the prestador address, and
                // Cep goes through ToString.
                destInf.Tomador = new nfsetipos.tcDadosTomador();
                destInf.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                destInf.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                destInf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ( origInf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_fiorilli_fernandopolis.ItemChoiceType.Cnpj ) ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                destInf.Tomador.IdentificacaoTomador.CpfCnpj.Item = origInf.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                destInf.Tomador.IdentificacaoTomador.InscricaoMunicipal = origInf.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                destInf.Tomador.RazaoSocial = origInf.Tomador.RazaoSocial;
                if (origInf.Tomador.Endereco != null)
                {
                    destInf.Tomador.Endereco = new nfsetipos.tcEndereco();
                    destInf.Tomador.Endereco.Endereco = origInf.Tomador.Endereco.Endereco;
                    destInf.Tomador.Endereco.Numero = origInf.Tomador.Endereco.Numero;
                    destInf.Tomador.Endereco.Complemento = origInf.Tomador.Endereco.Complemento;
                    destInf.Tomador.Endereco.Bairro = origInf.Tomador.Endereco.Bairro;
                    destInf.Tomador.Endereco.CodigoMunicipioSpecified = origInf.Tomador.Endereco.CodigoMunicipioSpecified;
                    destInf.Tomador.Endereco.CodigoMunicipio = origInf.Tomador.Endereco.CodigoMunicipio;
                    destInf.Tomador.Endereco.Uf = origInf.Tomador.Endereco.Uf;
                    destInf.Tomador.Endereco.CodigoPaisSpecified = false;
                    destInf.Tomador.Endereco.CodigoPais = Convert.ToInt32(origInf.Tomador.Endereco.CodigoPais);
                    destInf.Tomador.Endereco.Cep = origInf.Tomador.Endereco.Cep.ToString();
                }
                if (origInf.Tomador.Contato != null)
                {
                    destInf.Tomador.Contato = new nfsetipos.tcContato();
                    destInf.Tomador.Contato.Email = origInf.Tomador.Contato.Email;
                    destInf.Tomador.Contato.Telefone = origInf.Tomador.Contato.Telefone;
                }
            }
            // Intermediario and ConstrucaoCivil are always null in the result. The regime, Simples
            // Nacional and incentive values come from the declaration itself.
            destInf.Intermediario = null;
            destInf.ConstrucaoCivil = null;
            destInf.RegimeEspecialTributacaoSpecified = origInf.RegimeEspecialTributacaoSpecified;
            destInf.RegimeEspecialTributacao = origInf.RegimeEspecialTributacao;
            destInf.OptanteSimplesNacional = origInf.OptanteSimplesNacional;
            destInf.IncentivoFiscal = origInf.IncentivoFiscal;
        } //ConverteNfse


        /// <summary>
        /// Chooses the number format from a per-CNPJ parameter. When
        /// CarregaParamNumeroNotaPrefeitura returns true the number is used as received; otherwise
        /// it is passed through retornaNumeroNfse.
        /// </summary>
        private string VerificaNumeroNfseParam(string psCnpj, string psNumeroNfse)
        {
            if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(psCnpj))
            {
                return psNumeroNfse;
            }
            else
            {

                return Funcoes.FunGenericas.retornaNumeroNfse(psNumeroNfse);
            }
        }

        /// <summary>
        /// Builds the RetCancelamento fragment returned on a successful cancellation. The number
        /// goes through retornaNumeroNfse and then VerificaNumeroNfseParam, which may apply it
        /// again. The CPF/CNPJ value is always written under a Cnpj element, CodigoCancelamento is
        /// fixed at 2, and InscricaoMunicipal and CodigoMunicipio come from the request.
        /// </summary>
        private string MontaRetCancelamento(string respPrefeitura, BeltaroCancelarNfseEnvio envio)
        {
            string numeroNfse = Funcoes.FunGenericas.retornaNumeroNfse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            string cnpj       = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // In this custom format the letter T is not a specifier and is copied literally, so
            // DataHora is the local time of this call with a T between date and time.
            string dataHora   = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            string auxNumeroNota = VerificaNumeroNfseParam(cnpj, numeroNfse);

            string respostaNfse = "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" +
                              auxNumeroNota +
                              "</Numero><CpfCnpj><Cnpj>" +
                              cnpj +
                              "</Cnpj></CpfCnpj><InscricaoMunicipal>" +
                              envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal +
                              "</InscricaoMunicipal><CodigoMunicipio>" +
                              envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() +
                              "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" +
                              dataHora +
                              "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";

            return respostaNfse;
        }


        /// <summary>
        /// Rebuilds one CompNfse as text from a city reply. Each field is read from the first
        /// element of that name anywhere in the document, ignoring namespace. The result holds
        /// Numero, CodigoVerificacao, DataEmissao, an optional NfseSubstituida, and a declaration
        /// with the RPS identification, its date, Competencia, an optional OptanteSimplesNacional
        /// and IncentivoFiscal; other fields of the reply are not carried over.
        /// </summary>
        private string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            // Carrega o response do corpo
            System.Xml.XmlDocument respPrefeituraXml = new System.Xml.XmlDocument();
            respPrefeituraXml.LoadXml(respPrefeitura);

            // Carrega a lista dos nodes necessarios
            System.Xml.XmlNodeList numNfseList = respPrefeituraXml.GetElementsByTagName("Numero", "*");
          
            // Numero is the first element of that name in document order, so the NFS-e number has
            // to come before any other Numero in the reply. It and CodigoVerificacao are read
            // without a presence check, and a missing one throws into the caller's catch.
            System.Xml.XmlNodeList idRpsList = respPrefeituraXml.GetElementsByTagName("IdentificacaoRps", "*");
            System.Xml.XmlNodeList competList = respPrefeituraXml.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*");
            System.Xml.XmlNodeList simplesList = respPrefeituraXml.GetElementsByTagName("OptanteSimplesNacional", "*");
            System.Xml.XmlNodeList nfseSubsList = respPrefeituraXml.GetElementsByTagName("NfseSubstituida", "*");
           
            // Carrega os campos
            string identRpsNum = ((idRpsList != null) && (idRpsList.Count > 0)) ? idRpsList[0].ChildNodes[0].InnerText : "";
            // The IdentificacaoRps children are taken by position: 0 is the number, 1 the series
            // and 2 the type. A missing IdentificacaoRps gives empty strings, which are later
            // written as 0, 0 and 1.
            string identRpsSerie = ((idRpsList != null) && (idRpsList.Count > 0)) ? idRpsList[0].ChildNodes[1].InnerText : "";
            string identRpsTipo = ((idRpsList != null) && (idRpsList.Count > 0)) ? idRpsList[0].ChildNodes[2].InnerText : "";
            
            string numeroNota = VerificaNumeroNfseParam(cnpj, numNfseList[0].InnerText);

            // IncentivoFiscal is written as 2 in every result, whatever the reply holds.
            string incentFiscal = "2";

            System.Xml.XmlNodeList dataEmissaoTagList = respPrefeituraXml.GetElementsByTagName("DataEmissao", "*");
            System.Xml.XmlNodeList competTagList = respPrefeituraXml.GetElementsByTagName("Competencia", "*");
            System.Xml.XmlNodeList codigoVeriTag = respPrefeituraXml.GetElementsByTagName("CodigoVerificacao", "*");
      

            // All three dates default to the current local time and are replaced only when the
            // matching element exists. Values are parsed with Convert.ToDateTime under the current
            // culture, so text it cannot read throws into the caller's catch.
            DateTime auxDataEmissao = DateTime.Now, auxDataEmissaoRps = auxDataEmissao, auxCompetencia = auxDataEmissao;

            if ((dataEmissaoTagList != null) && (dataEmissaoTagList.Count > 0))
            {
                auxDataEmissao = Convert.ToDateTime(dataEmissaoTagList[0].InnerText);
            }
            if ((competList != null) && (competList.Count > 0))
            {
                // The RPS date is the second child of the first InfDeclaracaoPrestacaoServico,
                // taken by position rather than by name.
                auxDataEmissaoRps = Convert.ToDateTime(competList[0].ChildNodes[1].InnerText);
            }
            if ((competTagList != null) && (competTagList.Count > 0))
            {
                auxCompetencia = Convert.ToDateTime(competTagList[0].InnerText);
            }
            // Numero is formatted through VerificaNumeroNfseParam, and DataEmissao is written in
            // the same T-separated form as the other dates.
            string respostaNfse = "<CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" +
                numeroNota +
                "</Numero><CodigoVerificacao>" +
                codigoVeriTag[0].InnerText +
                "</CodigoVerificacao><DataEmissao>" +
                                    auxDataEmissao.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ", "T") +
                                    "</DataEmissao>";

            // NfseSubstituida appears only when the reply has one, and its number is formatted by
            // VerificaNumeroNfseParam in the same way as Numero.
            if ((nfseSubsList != null) && (nfseSubsList.Count > 0))
            {
                string auxNumeroNfseSubstituida = VerificaNumeroNfseParam(cnpj, nfseSubsList[0].InnerText);
                respostaNfse = respostaNfse + "<NfseSubstituida>" +
                               auxNumeroNfseSubstituida +
                                "</NfseSubstituida>";
            }
            // Blank RPS fields get defaults: number 0, series 0 and type 1. The RPS Status is
            // always written as 1.
            respostaNfse = respostaNfse +
                            "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" +
                            ((identRpsNum.Trim() != "") ? identRpsNum : "0") +
                            "</Numero><Serie>" +
                            ((identRpsSerie.Trim() != "") ? identRpsSerie : "0") +
                            "</Serie><Tipo>" +
                            ((identRpsTipo.Trim() != "") ? identRpsTipo : "1") +
                            "</Tipo></IdentificacaoRps><DataEmissao>" +
                            auxDataEmissaoRps.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ", "T") +
                            "</DataEmissao><Status>1</Status></Rps><Competencia>" +
                            auxCompetencia.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ", "T") +
                            "</Competencia>";

            // OptanteSimplesNacional is copied as raw text and left out when the reply has none.
            if ((simplesList != null) && (simplesList.Count > 0))
                respostaNfse = respostaNfse + "<OptanteSimplesNacional>" + simplesList[0].InnerText + "</OptanteSimplesNacional>";
            respostaNfse = respostaNfse + "<IncentivoFiscal>" + incentFiscal + "</IncentivoFiscal>";

            respostaNfse = respostaNfse + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

            return respostaNfse;                       
        }



        /// <summary>
        /// Turns a city error reply into concatenated MensagemRetorno elements. Resultado elements
        /// are used when any exist, otherwise MensagemRetorno elements. In each one the first three
        /// children, taken by position, are the code, message and correction. A blank correction
        /// gets a fixed instruction text, and a blank message then takes that correction text.
        /// </summary>
        private string montaMensagemRetorno(string resposta, string cnpj)
        {
            // Carrega o response do corpo
            System.Xml.XmlDocument respPrefeituraXml = new System.Xml.XmlDocument();
            respPrefeituraXml.LoadXml(resposta);

            // Carrega a lista dos nodes necessarios

            System.Xml.XmlNodeList mensagensNodeList = respPrefeituraXml.GetElementsByTagName("Resultado", "*");
            if (mensagensNodeList == null || mensagensNodeList.Count == 0)
                mensagensNodeList = respPrefeituraXml.GetElementsByTagName("MensagemRetorno", "*");

            // Varre a lista
            string mensagemRetorno = "";


            foreach (System.Xml.XmlNode mensagem in mensagensNodeList)
            {
                // Item returns null for a missing child, and the checks below fill the gaps. For
                // example, a message holding only a code gets both Mensagem and Correcao set to
                // the default instruction.
                string codErro = mensagem.ChildNodes.Item(0) != null ? mensagem.ChildNodes.Item(0).InnerText : "";
                string descErro = mensagem.ChildNodes.Item(1) != null ? mensagem.ChildNodes.Item(1).InnerText : "";
                string solucao = mensagem.ChildNodes.Item(2) != null ? mensagem.ChildNodes.Item(2).InnerText : "";

                if (solucao.Equals("")) solucao = "Verificar mensagem de erro e realizar a correção";

                if (descErro.Equals("")) descErro = solucao;

                // For these two codes the reply's own text is replaced by the three lines that
                // BeltaroEnviarLoteRpsSincrono saved for this CNPJ. If the file or folder is
                // missing, StreamReader throws, and the calling operation's catch turns that into
                // an E90 or E99 message. A file shorter than three lines gives null values, which
                // are concatenated as empty text.
                if (codErro.Equals("L158") || codErro.Equals("E179"))   // Nota nao encontrada
                {
                    // O codigo, a mensagem e a correcao sao lidos do arquivo gravado em lotes\ para o CNPJ
                    StreamReader fin = new StreamReader("lotes\\" + cnpj);
                    codErro = fin.ReadLine();
                    descErro = fin.ReadLine();
                    solucao = fin.ReadLine();

                    fin.Close();

                    mensagemRetorno = mensagemRetorno +
                        "<MensagemRetorno><Codigo>" +
                        codErro +
                        "</Codigo><Mensagem>" +
                        descErro +
                        "</Mensagem><Correcao>" +
                        solucao +
                        "</Correcao></MensagemRetorno>";
                }                
                else
                {
                    mensagemRetorno = mensagemRetorno +
                       "<MensagemRetorno><Codigo>" +
                       codErro +
                       "</Codigo><Mensagem>" +
                       descErro +
                       "</Mensagem><Correcao>" +
                       solucao +
                       "</Correcao></MensagemRetorno>";
                }

            }
            // Every processed element appends text, so an empty result means the reply held no
            // Resultado or MensagemRetorno element. A single code 99 message is then returned.
            if (mensagemRetorno.Equals(""))
            {
                mensagemRetorno = "<MensagemRetorno><Codigo>99</Codigo><Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem><Correcao>Realize nova consulta!</Correcao></MensagemRetorno>";
            }
            return mensagemRetorno;
        }

        /// <summary>
        /// Posts the given XML inside a SOAP 1.1 envelope and returns the whole response body as a
        /// string. The payload is wrapped in an element named by operacao, which uses the ws prefix
        /// declared on the envelope. GetResponse throws WebException for failed connections and for
        /// HTTP error statuses, and nothing here catches it.
        /// </summary>
        public string TransmiteHttps(string xml,
                                    string url,
                                    System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
                                    string username,
                                    string password,
                                    string operacao)
        {

            System.Net.HttpWebRequest conexao = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

            // A client certificate is attached, and the server's is checked by ValidaCertificado,
            // only for https URLs. For a plain http URL the certificado argument is ignored, and it
            // may then be null.
            if (url.ToLower().StartsWith("https"))
            {
                conexao.ClientCertificates.Add(certificado);
                conexao.ServerCertificateValidationCallback = ValidaCertificado;
            }
            conexao.Method = "POST";
            conexao.ContentType = "application/xml";

            // Missing credentials are only logged. The request is still sent, with an empty
            // username or password element.
            if (username == "" || password == "")
            {
                nfsecomum.Log.WriteLine("ERRO: Usuário/senha não informados!");
            }


            // Acrescenta usuario e senha ao xml de dados
            xml = xml + "<username>" + username + "</username><password>" + password + "</password>";

            // The envelope has an empty Header. The body holds one element, such as
            // ws:cancelarNfse, containing the payload followed by the username and password
            // elements.
            string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                            "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ws=\"http://ws.issweb.fiorilli.com.br/\" xmlns:xd=\"http://www.w3.org/2000/09/xmldsig#\">" +
                           "<soapenv:Header/><soapenv:Body><" +
                                operacao +
                                ">" +
                                xml +
                                "</" +
                                operacao +
                                "></soapenv:Body></soapenv:Envelope>";

            // The log copy replaces the exact password element with one containing ***, so the
            // logged envelope hides the password value while the envelope actually sent keeps it.
            string soapLog = soap.Replace("<password>" + password + "</password>", "<password>***</password>");
            nfsecomum.Log.WriteLine("soap: \n" + soapLog);
            // The bytes are UTF-8, matching the envelope declaration. ContentLength must be this
            // byte count rather than the string length, because a character such as ç takes two
            // bytes.
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            byte[] bytes = encoding.GetBytes(soap);
            conexao.ContentLength = bytes.Length;

            // Writing and closing the request stream sends the body; GetResponse then waits for
            // the server's reply.
            var requestStream = conexao.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            requestStream.Close();

            var response = conexao.GetResponse();
            // StreamReader decodes the body as UTF-8 unless a byte order mark names another
            // encoding, and ReadToEnd returns the whole SOAP response unparsed.
            var streamReader = new System.IO.StreamReader(response.GetResponseStream());
            var result = streamReader.ReadToEnd();
            streamReader.Close();

            return result;
        }


    }
}
