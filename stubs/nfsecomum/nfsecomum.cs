// Stand-in for the host integrator's types (namespace nfsecomum), which the program that loads
// the plug-in hands it and which can't be had here. Members only as plugin_barueri uses them.
using System;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public static void WriteLine(string texto)
        {
            Console.Error.WriteLine(texto);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo>"
                + "<Mensagem>Operação " + operacao + " não implementada</Mensagem>"
                + "</MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }

    public class Credenciais
    {
    }

    public class ComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    public class ComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string NomeMunicipioTomador;
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        public string Ambiente;
        public string Arquivo;
        public Credenciais Credenciais;
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public ComplementoLote ComplementoLote;
        public ComplementoRps[] ComplementoRps;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public string Ambiente;
        public string Arquivo;
        public Credenciais Credenciais;
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public string Ambiente;
        public Credenciais Credenciais;
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
    }

    public class BeltaroConsultarNfseEnvio
    {
    }
}
