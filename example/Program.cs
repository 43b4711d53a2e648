// Does the host's part: creates the plug-in as an IPluginSolucao, reads the method's envelope
// with XmlSerializer, calls the method and prints the answer.
// dotnet run --project example -- <method> [envelope.xml] [url]
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;

class Program
{
    /// <summary>
    /// One plug-in instance serves every case below, and Url also asks it for the default
    /// addresses.
    /// </summary>
    static IPluginSolucao plugin = new plugins.plugin_barueri();
    /// <summary>
    /// Set from Main before any call to Envelope or Url: index 0 is the method, 1 the envelope
    /// path, 2 an optional URL that overrides the plug-in's own.
    /// </summary>
    static string[] argumentos;

    /// <summary>
    /// With no envelope path this gives a new T with every field at its default, so Ambiente is
    /// null. Otherwise the whole file is read as T, and its root element must match what
    /// XmlSerializer expects for T. A file that fails to parse throws here and is not caught.
    /// </summary>
    static T Envelope<T>() where T : new()
    {
        if (argumentos.Length < 2)
            return new T();
        using (StreamReader leitor = new StreamReader(argumentos[1]))
            return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
    }

    /// <summary>
    /// An explicit third argument always wins. Otherwise only Ambiente "p" picks production; "h",
    /// any other text, or null all give homologation.
    /// </summary>
    static string Url(string ambiente)
    {
        if (argumentos.Length > 2)
            return argumentos[2];
        string producao = "", homologacao = "";
        plugin.RetornaURLs(ref producao, ref homologacao);
        return ambiente == "p" ? producao : homologacao;
    }

    static int Main(string[] args)
    {
        argumentos = args;
        string resposta = "";
        // Running with no arguments switches on "", reaches the usage message and exits with 2.
        switch (args.Length > 0 ? args[0] : "")
        {
            case "Versao":
                plugin.Versao(ref resposta);
                break;
            case "RetornaURLs":
                string homologacao = "";
                // resposta doubles as the production ref here, and the line after overwrites it
                // with both addresses.
                plugin.RetornaURLs(ref resposta, ref homologacao);
                resposta = "producao: " + resposta + "\nhomologacao: " + homologacao;
                break;
            case "BeltaroEnviarLoteRps":
                var enviar = Envelope<BeltaroEnviarLoteRpsEnvio>();
                // Every call passes null as the certificate, so this host never hands the plug-in
                // one.
                plugin.BeltaroEnviarLoteRps(enviar, Url(enviar.Ambiente), null, ref resposta);
                break;
            case "BeltaroEnviarLoteRpsSincrono":
                var sincrono = Envelope<BeltaroEnviarLoteRpsEnvio>();
                // The synchronous call is made with 1 attempt and an interval of 0.
                plugin.BeltaroEnviarLoteRpsSincrono(sincrono, Url(sincrono.Ambiente), null, 1, 0, ref resposta);
                break;
            case "BeltaroConsultarLoteRps":
                var lote = Envelope<BeltaroConsultarLoteRpsEnvio>();
                plugin.BeltaroConsultarLoteRps(lote, Url(lote.Ambiente), null, ref resposta);
                break;
            case "BeltaroConsultarNfseRps":
                var rps = Envelope<BeltaroConsultarNfseRpsEnvio>();
                plugin.BeltaroConsultarNfseRps(rps, Url(rps.Ambiente), null, ref resposta);
                break;
            case "BeltaroCancelarNfse":
                // These envelopes have no Ambiente, so without a third argument they go to the
                // homologation URL.
                plugin.BeltaroCancelarNfse(Envelope<BeltaroCancelarNfseEnvio>(), Url(null), null, ref resposta);
                break;
            case "BeltaroConsultarNfse":
                plugin.BeltaroConsultarNfse(Envelope<BeltaroConsultarNfseEnvio>(), Url(null), null, ref resposta);
                break;
            default:
                Console.Error.WriteLine("uso: dotnet run --project example -- <metodo de IPluginSolucao> [envelope.xml] [url]");
                return 2;
        }
        // Any known method exits with 0 whatever the plug-in wrote into resposta.
        Console.WriteLine(resposta);
        return 0;
    }
}
