using nfsetipos;
using Xunit;

namespace tests
{
    public class PluginTests
    {
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_fiorilli_fernandopolis();

        [Fact]
        public void IdentificaOPlugin()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("6", versao);
            Assert.Equal("http://servicos.1fernandopolis.sp.gov.br:8080/IssWeb-ejb/IssWebWS/IssWebWS?wsdl", producao);
            Assert.Equal("URL_HOMOLOGACAO", homologacao);
        }
    }
}
