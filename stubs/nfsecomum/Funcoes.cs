// Stand-in for the host's library Funcoes: the two helpers of FunGenericas that the plug-in calls.
using System.IO;
using System.Linq;

namespace Funcoes
{
    public static class FunGenericas
    {
        // Numero da NFS-e na forma do sistema, sem zeros a esquerda ("000000000000042" da "42")
        public static string retornaNumeroNfse(string numero)
        {
            string semZeros = numero.TrimStart('0');
            return (semZeros == "" && numero != "") ? "0" : semZeros;
        }

        // Verdadeiro quando o CNPJ esta listado, um por linha, em NumeroNotaPrefeitura.txt na pasta
        // de trabalho: esse prestador mantem o numero da NFS-e como a prefeitura o escreve
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            const string arquivo = "NumeroNotaPrefeitura.txt";
            return File.Exists(arquivo) && File.ReadAllLines(arquivo).Any(linha => linha.Trim() == cnpj);
        }
    }
}
