// Stand-in for the city's IssWeb SOAP service, which these machines can't reach. It listens on
// http://localhost:PORT/ (any path) for the SOAP requests that the plug-in's TransmiteHttps posts,
// keeps the NFS-e and batches in memory and computes each ABRASF 2.01 reply from the request.
// Usage: isswebws <port> <user> <password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace isswebws
{
    public class IssWebWS
    {
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";

        private class Nfse
        {
            public string Prestador, Rps, CodigoVerificacao, DataEmissao, PrestadorServico, Declaracao;
            public long Numero;
            public bool Cancelada;
        }

        private class Lote
        {
            public string Prestador, NumeroLote;
            public int Protocolo;
            public List<Nfse> Notas = new List<Nfse>();
        }

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly string usuario, senha;
        private readonly List<Nfse> notas = new List<Nfse>();
        private readonly List<Lote> lotes = new List<Lote>();

        public IssWebWS(int porta, string usuario, string senha)
        {
            this.usuario = usuario;
            this.senha = senha;
            ouvinte.Prefixes.Add("http://localhost:" + porta + "/");
        }

        public static void Main(string[] args)
        {
            new IssWebWS(int.Parse(args[0]), args[1], args[2]).Inicia();
            Console.WriteLine("IssWebWS em http://localhost:" + args[0] + "/");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Inicia()
        {
            ouvinte.Start();
            System.Threading.Thread atendimento = new System.Threading.Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext contexto;
                    try { contexto = ouvinte.GetContext(); }
                    catch (Exception) { return; }
                    Atende(contexto);
                }
            });
            atendimento.IsBackground = true;
            atendimento.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende(HttpListenerContext contexto)
        {
            string resposta;
            try
            {
                resposta = Responde(new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd());
            }
            catch (Exception excecao)
            {
                contexto.Response.StatusCode = 500;
                resposta = excecao.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(resposta);
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        // A operacao e o primeiro elemento do Body, o pedido ABRASF o seu primeiro filho, seguido de
        // username e password
        private string Responde(string soap)
        {
            XmlDocument documento = new XmlDocument();
            documento.LoadXml(soap);
            XmlNode operacao = documento.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
            XmlElement pedido = (XmlElement)operacao.FirstChild;
            string resposta;
            if (Valor(operacao, "username") != usuario || Valor(operacao, "password") != senha)
                resposta = Mensagem(pedido.LocalName.Replace("Envio", "Resposta"), "E1", "Usuario ou senha invalidos", "Informe o usuario e a senha do prestador");
            else if (operacao.LocalName == "recepcionarLoteRpsSincrono")
                resposta = RecepcionaLote(pedido);
            else if (operacao.LocalName == "consultarLoteRps")
                resposta = ConsultaLote(pedido);
            else if (operacao.LocalName == "consultarNfsePorRps")
                resposta = ConsultaRps(pedido);
            else if (operacao.LocalName == "consultarNfsePorFaixa")
                resposta = ConsultaFaixa(pedido);
            else if (operacao.LocalName == "cancelarNfse")
                resposta = Cancela(pedido);
            else
                throw new InvalidOperationException("Operacao desconhecida: " + operacao.Name);
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                   "<ns2:" + operacao.LocalName + "Response xmlns:ns2=\"http://ws.issweb.fiorilli.com.br/\">" + resposta +
                   "</ns2:" + operacao.LocalName + "Response></soap:Body></soap:Envelope>";
        }

        private string RecepcionaLote(XmlElement pedido)
        {
            string prestador = Valor(pedido, "CpfCnpj");
            XmlNodeList declaracoes = pedido.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*");
            foreach (XmlElement declaracao in declaracoes)
            {
                string rps = Rps(declaracao);
                if (notas.Exists(n => n.Prestador == prestador && n.Rps == rps))
                    return Mensagem("EnviarLoteRpsSincronoResposta", "E10", "RPS " + rps + " ja emitido para o prestador " + prestador, "Envie o lote sem esse RPS");
            }
            Lote lote = new Lote { Prestador = prestador, NumeroLote = Valor(pedido, "NumeroLote"), Protocolo = lotes.Count + 1 };
            foreach (XmlElement declaracao in declaracoes)
            {
                Nfse nota = new Nfse { Prestador = prestador, Rps = Rps(declaracao), Numero = notas.Count + 1 };
                nota.CodigoVerificacao = ((uint)(nota.Numero * 2654435761)).ToString("X8");
                nota.DataEmissao = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                nota.PrestadorServico = ((XmlElement)declaracao.GetElementsByTagName("Prestador", "*")[0]).InnerXml;
                nota.Declaracao = declaracao.OuterXml;
                notas.Add(nota);
                lote.Notas.Add(nota);
            }
            lotes.Add(lote);
            return "<EnviarLoteRpsSincronoResposta xmlns=\"" + NAMESPACE + "\"><NumeroLote>" + lote.NumeroLote +
                   "</NumeroLote><DataRecebimento>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                   "</DataRecebimento><Protocolo>" + lote.Protocolo + "</Protocolo><ListaNfse>" +
                   CompNfse(lote.Notas) + "</ListaNfse></EnviarLoteRpsSincronoResposta>";
        }

        private string ConsultaLote(XmlElement pedido)
        {
            Lote lote = lotes.Find(l => l.Prestador == Valor(pedido, "CpfCnpj") && l.Protocolo.ToString() == Valor(pedido, "Protocolo").Trim());
            if (lote == null)
                return Mensagem("ConsultarLoteRpsResposta", "L158", "Lote nao encontrado para o protocolo " + Valor(pedido, "Protocolo"), "Verifique o protocolo");
            return "<ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>4</Situacao><ListaNfse>" +
                   CompNfse(lote.Notas) + "</ListaNfse></ConsultarLoteRpsResposta>";
        }

        private string ConsultaRps(XmlElement pedido)
        {
            string rps = Rps(pedido);
            List<Nfse> encontradas = notas.FindAll(n => n.Prestador == Valor(pedido, "CpfCnpj") && n.Rps == rps);
            if (encontradas.Count == 0)
                return Mensagem("ConsultarNfseRpsResposta", "E179", "RPS " + rps + " nao encontrado", "Verifique a identificacao do RPS");
            return "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\">" + CompNfse(encontradas) + "</ConsultarNfseRpsResposta>";
        }

        private string ConsultaFaixa(XmlElement pedido)
        {
            long inicial = long.Parse(Valor(pedido, "NumeroNfseInicial")), final = long.Parse(Valor(pedido, "NumeroNfseFinal"));
            List<Nfse> encontradas = notas.FindAll(n => n.Prestador == Valor(pedido, "CpfCnpj") && n.Numero >= inicial && n.Numero <= final);
            if (encontradas.Count == 0)
                return Mensagem("ConsultarNfseFaixaResposta", "E20", "Nenhuma NFS-e entre " + inicial + " e " + final, "Verifique a faixa");
            return "<ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\"><ListaNfse>" + CompNfse(encontradas) + "</ListaNfse></ConsultarNfseFaixaResposta>";
        }

        private string Cancela(XmlElement pedido)
        {
            string numero = Valor(pedido, "Numero");
            Nfse nota = notas.Find(n => n.Prestador == Valor(pedido, "CpfCnpj") && n.Numero == long.Parse(numero));
            if (nota == null || nota.Cancelada)
                return Mensagem("CancelarNfseResposta", "E30", "NFS-e " + numero + (nota == null ? " nao encontrada" : " ja cancelada"), "Verifique o numero da NFS-e");
            nota.Cancelada = true;
            return "<CancelarNfseResposta xmlns=\"" + NAMESPACE + "\"><NfseCancelamento versao=\"2.01\"><Confirmacao>" +
                   pedido.GetElementsByTagName("Pedido", "*")[0].OuterXml + "<DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                   "</DataHora></Confirmacao></NfseCancelamento></CancelarNfseResposta>";
        }

        private static string CompNfse(List<Nfse> lista)
        {
            string compNfse = "";
            foreach (Nfse nota in lista)
                compNfse += "<CompNfse><Nfse versao=\"2.01\"><InfNfse><Numero>" + nota.Numero.ToString("D15") +
                            "</Numero><CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao><DataEmissao>" +
                            nota.DataEmissao + "</DataEmissao><PrestadorServico><IdentificacaoPrestador>" + nota.PrestadorServico +
                            "</IdentificacaoPrestador></PrestadorServico><DeclaracaoPrestacaoServico>" + nota.Declaracao +
                            "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
            return compNfse;
        }

        private static string Mensagem(string raiz, string codigo, string mensagem, string correcao)
        {
            return "<" + raiz + " xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo +
                   "</Codigo><Mensagem>" + SecurityElement.Escape(mensagem) + "</Mensagem><Correcao>" + SecurityElement.Escape(correcao) +
                   "</Correcao></MensagemRetorno></ListaMensagemRetorno></" + raiz + ">";
        }

        // Numero, Serie e Tipo da primeira IdentificacaoRps
        private static string Rps(XmlElement elemento)
        {
            XmlElement identificacao = (XmlElement)elemento.GetElementsByTagName("IdentificacaoRps", "*")[0];
            return Valor(identificacao, "Numero") + "/" + Valor(identificacao, "Serie") + "/" + Valor(identificacao, "Tipo");
        }

        // Texto do primeiro elemento com esse nome, em qualquer namespace
        private static string Valor(XmlNode no, string nome)
        {
            XmlNodeList lista = ((XmlElement)no).GetElementsByTagName(nome, "*");
            return lista.Count > 0 ? lista[0].InnerText : "";
        }
    }
}
