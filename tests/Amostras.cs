using System.IO;
using System.Xml.Serialization;
using nfsecomum;

// Reads the example's sample envelopes and gives each test its own CNPJ, as the tests share one working folder.
static class Amostras
{
    public static T Ler<T>(string arquivo)
    {
        using (StreamReader leitor = new StreamReader(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
    }

    public static BeltaroEnviarLoteRpsEnvio Lote(string arquivo, string cnpj)
    {
        BeltaroEnviarLoteRpsEnvio envio = Ler<BeltaroEnviarLoteRpsEnvio>(arquivo);
        envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = cnpj;
        envio.Arquivo = cnpj;
        return envio;
    }

    public static BeltaroConsultarLoteRpsEnvio Consulta(string arquivo, string cnpj, string protocolo)
    {
        BeltaroConsultarLoteRpsEnvio envio = Ler<BeltaroConsultarLoteRpsEnvio>(arquivo);
        envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
        envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
        return envio;
    }
}
