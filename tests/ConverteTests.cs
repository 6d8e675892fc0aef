/*
 * Checks that the plugin turns the city's deserialized reply objects into the host's nfsetipos
 * types, field by field. Each test writes reply XML as text, reads it into the city's reply class
 * through Le, passes that object to a plugin Converte method, then casts the host reply's Item to
 * the branch it expects and asserts on the copied values. The shared COMP_NFSE fragment feeds both
 * the RPS query and the range query, and MENSAGEM covers the error-list branch.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace tests
{
    // The city's typed replies, deserialized as the city writes them, turned into the host's types
    public class ConverteTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each Fact gets its own plugin and no
        /// state carries over between tests.
        /// </summary>
        private readonly plugins.plugin_fiorilli_fernandopolis plugin = new plugins.plugin_fiorilli_fernandopolis();

        /// <summary>
        /// If the text does not fit T, Deserialize throws, so the test fails before any conversion
        /// runs.
        /// </summary>
        private static T Le<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        /// <summary>
        /// The fragment has no namespace of its own; each test places it inside a root that
        /// declares the default namespace, which its elements then inherit. Each amount is
        /// distinct, so if the converter swaps two fields, such as ValorPis 6.50 and ValorCofins
        /// 30.00, an assert fails.
        /// </summary>
        private const string COMP_NFSE =
            "<CompNfse><Nfse versao=\"2.01\"><InfNfse><Numero>000000000000042</Numero><CodigoVerificacao>AB12CD34</CodigoVerificacao>" +
            "<DataEmissao>2026-12-14T10:30:00</DataEmissao><ValoresNfse><BaseCalculo>1000.00</BaseCalculo><Aliquota>5.00</Aliquota>" +
            "<ValorIss>50.00</ValorIss><ValorLiquidoNfse>900.00</ValorLiquidoNfse></ValoresNfse>" +
            "<PrestadorServico><Endereco><Endereco>Av. Central</Endereco><Numero>1</Numero><Bairro>Centro</Bairro>" +
            "<CodigoMunicipio>3515509</CodigoMunicipio><Uf>SP</Uf><Cep>15600000</Cep></Endereco></PrestadorServico>" +
            "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>7</Numero>" +
            "<Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>2026-12-13</DataEmissao><Status>1</Status></Rps>" +
            "<Competencia>2026-12-01</Competencia><Servico><Valores><ValorServicos>1000.00</ValorServicos><ValorPis>6.50</ValorPis>" +
            "<ValorCofins>30.00</ValorCofins><ValorInss>11.00</ValorInss><ValorIr>15.00</ValorIr><ValorCsll>10.00</ValorCsll>" +
            "<OutrasRetencoes>2.00</OutrasRetencoes><ValorIss>50.00</ValorIss><Aliquota>5.00</Aliquota>" +
            "<DescontoIncondicionado>3.00</DescontoIncondicionado><DescontoCondicionado>4.00</DescontoCondicionado></Valores>" +
            "<IssRetido>1</IssRetido><ResponsavelRetencao>2</ResponsavelRetencao><ItemListaServico>01.07</ItemListaServico>" +
            "<Discriminacao>Suporte</Discriminacao><CodigoMunicipio>3515509</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS>" +
            "</Servico><Prestador><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj></Prestador><Tomador><IdentificacaoTomador>" +
            "<CpfCnpj><Cpf>12345678909</Cpf></CpfCnpj></IdentificacaoTomador><RazaoSocial>Maria da Silva</RazaoSocial>" +
            "<Endereco><Endereco>Rua Brasil</Endereco><Numero>100</Numero><Uf>SP</Uf><Cep>15600000</Cep></Endereco>" +
            "<Contato><Email>maria@example.com</Email></Contato></Tomador><OptanteSimplesNacional>2</OptanteSimplesNacional>" +
            "<IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

        /// <summary>
        /// Reply shape for a failed lookup: the city sends a message list in place of the note.
        /// </summary>
        private const string MENSAGEM =
            "<ListaMensagemRetorno><MensagemRetorno><Codigo>E179</Codigo><Mensagem>RPS nao encontrado</Mensagem>" +
            "<Correcao>Verifique o RPS</Correcao></MensagemRetorno></ListaMensagemRetorno>";

        [Fact]
        public void ConverteConsultaPorRps()
        {
            nfsetipos.ConsultarNfseRpsResposta resposta = plugin.ConverteConsultarNfseRpsResposta(
                Le<nfse_fiorilli_fernandopolis.ConsultarNfseRpsResposta>("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + COMP_NFSE + "</ConsultarNfseRpsResposta>"));
            // Item holds one of several branches; the cast throws InvalidCastException if the
            // converter picked the message branch for a reply that carries a note.
            nfsetipos.tcInfNfse nfse = ((nfsetipos.tcCompNfse)resposta.Item).Nfse.InfNfse;
            Assert.Equal("000000000000042", nfse.Numero);
            Assert.Equal("AB12CD34", nfse.CodigoVerificacao);
            Assert.Equal(900.00m, nfse.ValoresNfse.ValorLiquidoNfse);
            // The provider address sits under PrestadorServico/Endereco in the XML but ends up in
            // EnderecoPrestadorServico, so the conversion changes the shape and does not just copy
            // it.
            Assert.Equal("15600000", nfse.EnderecoPrestadorServico.Cep);
            nfsetipos.tcInfDeclaracaoPrestacaoServico declaracao = nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            Assert.Equal("7", declaracao.Rps.IdentificacaoRps.Numero);
            nfsetipos.tcValoresDeclaracaoServico valores = declaracao.Servico.Valores;
            // The eleven amounts follow the XML element order, so on a failure the array
            // comparison points straight at the wrong field.
            Assert.Equal(new decimal[] { 1000.00m, 6.50m, 30.00m, 11.00m, 15.00m, 10.00m, 2.00m, 50.00m, 5.00m, 3.00m, 4.00m },
                         new decimal[] { valores.ValorServicos, valores.ValorPis, valores.ValorCofins, valores.ValorInss, valores.ValorIr,
                                         valores.ValorCsll, valores.OutrasRetencoes, valores.ValorIss, valores.Aliquota,
                                         valores.DescontoIncondicionado, valores.DescontoCondicionado });
            // XmlSerializer writes an optional value type only when its Specified flag is set, so
            // a converter that copied the amount but left the flag false would lose it on output.
            Assert.True(valores.ValorPisSpecified && valores.DescontoCondicionadoSpecified);
            Assert.Equal(2, declaracao.Servico.ResponsavelRetencao);
            Assert.True(declaracao.Servico.ResponsavelRetencaoSpecified);
            // CpfCnpj is a choice: ItemElementName records that the XML held Cpf and not Cnpj, and
            // Item holds only the digits.
            Assert.Equal(nfsetipos.ItemChoiceType.Cpf, declaracao.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName);
            Assert.Equal("12345678909", declaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item);
            Assert.Equal("Maria da Silva", declaracao.Tomador.RazaoSocial);
            Assert.Equal("maria@example.com", declaracao.Tomador.Contato.Email);

            // The same reply type now carries only MENSAGEM, so the converter must fill the other
            // branch of Item.
            resposta = plugin.ConverteConsultarNfseRpsResposta(
                Le<nfse_fiorilli_fernandopolis.ConsultarNfseRpsResposta>("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MENSAGEM + "</ConsultarNfseRpsResposta>"));
            nfsetipos.tcMensagemRetorno mensagem = ((nfsetipos.ListaMensagemRetorno)resposta.Item).MensagemRetorno[0];
            Assert.Equal(new[] { "E179", "RPS nao encontrado", "Verifique o RPS" }, new[] { mensagem.Codigo, mensagem.Mensagem, mensagem.Correcao });
        }

        [Fact]
        public void ConverteConsultaPorFaixaECancelamento()
        {
            // This converter takes the range reply; the city wraps the notes in a ListaNfse
            // element, and that wrapper is the Item branch cast below.
            nfsetipos.ConsultarNfseFaixaResposta faixa = plugin.ConverteConsultarNfseResposta(
                Le<nfse_fiorilli_fernandopolis.ConsultarNfseFaixaResposta>("<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" + COMP_NFSE + "</ListaNfse></ConsultarNfseFaixaResposta>"));
            Assert.Equal("000000000000042", ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)faixa.Item).CompNfse[0].Nfse.InfNfse.Numero);

            nfsetipos.CancelarNfseResposta cancelamento = plugin.ConverteCancelarNfseResposta(
                Le<nfse_fiorilli_fernandopolis.CancelarNfseResposta>("<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NfseCancelamento versao=\"2.01\">" +
                "<Confirmacao><Pedido><InfPedidoCancelamento Id=\"Cancelamento_11222333000181\"><IdentificacaoNfse><Numero>42</Numero>" +
                "<CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal><CodigoMunicipio>3515509</CodigoMunicipio>" +
                "</IdentificacaoNfse><CodigoCancelamento>1</CodigoCancelamento></InfPedidoCancelamento></Pedido>" +
                "<DataHora>2026-12-14T11:00:00</DataHora></Confirmacao></NfseCancelamento></CancelarNfseResposta>"));
            // In the cancellation reply, Item is an array of cancellations and not a single
            // object.
            nfsetipos.tcConfirmacaoCancelamento confirmacao = ((nfsetipos.tcCancelamentoNfse[])cancelamento.Item)[0].Confirmacao;
            Assert.Equal("42", confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            // Numero stays text ("42" here, and zero-padded in COMP_NFSE), while CodigoMunicipio
            // and CodigoCancelamento are parsed to integers.
            Assert.Equal(3515509, confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio);
            Assert.Equal(1, confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento);
            // The XML timestamp has no offset, so it must equal a DateTime built from the same
            // parts.
            Assert.Equal(new System.DateTime(2026, 12, 14, 11, 0, 0), confirmacao.DataHora);
        }
    }
}
