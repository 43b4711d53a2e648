/*
 * Runs ServidorBarueri in process on a free loopback port and switches each test's CNPJ to
 * web-service mode through a complementos file. It then checks what the plug-in answers, what it
 * writes to controle and PASTA, and what the server received. xUnit builds a new instance for each
 * test, so every test gets its own server. The server's in-memory counters therefore restart, and
 * the first lot is always protocol 1 and its first NFS-e 000001.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using nfsecomum;
using Xunit;

public class ModoWsTests : IDisposable
{
    const string PASTA = "PASTA_COMPARTILHADA_NO_SERVIDOR\\";
    IPluginSolucao plugin = new plugins.plugin_barueri();
    barueri_ws.ServidorBarueri servidor = new barueri_ws.ServidorBarueri();
    string url;

    public ModoWsTests()
    {
        // Port 0 makes the OS pick a free port, which is read and released so HttpListener can
        // bind it.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        // HttpListener needs the prefix to end in "/". The service path is added only after
        // Iniciar, and the server answers any path under the prefix.
        url = "http://localhost:" + porta + "/";
        servidor.Iniciar(url);
        url += "nfeservice/wsrps.asmx";
    }

    public void Dispose()
    {
        // Closing the listener makes GetContext throw, which ends the server's Atender loop.
        servidor.Parar();
    }

    static void LigarModoWs(string cnpj)
    {
        Directory.CreateDirectory("complementos");
        // Writes a line in the Chave=Valor form that FunGenericas.BuscaComplementosConfigurador
        // reads from complementos/<cnpj>.txt. These tests rely on the key envioWS to send through
        // the web service.
        File.WriteAllText("complementos/" + cnpj + ".txt", "envioWS=sim\n");
    }

    string Enviar(string cnpj, string inscricaoLote = "7654321")
    {
        LigarModoWs(cnpj);
        BeltaroEnviarLoteRpsEnvio envio = Amostras.Lote("lote-ws.xml", cnpj);
        // Overrides the sample's inscription. The ConsultarLoteRps_de_lote_com_erro test passes
        // 7654320 to make the server's check of record 1 fail.
        envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal = inscricaoLote;
        string resposta = "";
        plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);
        return resposta;
    }

    string ConsultarLote(string cnpj, string protocolo)
    {
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(Amostras.Consulta("consultar-lote-ws.xml", cnpj, protocolo), url, null, ref resposta);
        return resposta;
    }

    [Fact]
    public void EnviarLoteRps_envia_o_arquivo_e_guarda_o_protocolo()
    {
        string resposta = Enviar("00000000000201");

        Assert.StartsWith("<EnviarLoteRpsResposta", resposta);
        Assert.Contains("<NumeroLote>7</NumeroLote>", resposta);
        Assert.Contains("<Protocolo>1</Protocolo>", resposta);
        // Two control files are checked: one keeps lot number 7, the other protocol 1 for the RPS
        // sent.
        Assert.Equal("7", File.ReadAllText("controle\\00000000000201.1").Trim());
        Assert.Equal("1", File.ReadAllText("controle\\00000000000201.15.B.1").Trim());
        Assert.Contains("Comércio Exemplo Ltda", servidor.ArquivoRecebido("1"));
        // The server decodes the base64 it received as UTF-8, and that text must equal the file
        // the plug-in also writes to PASTA as <cnpj>_<lote>.txt.
        Assert.Equal(File.ReadAllText(PASTA + "00000000000201_7.txt"), servidor.ArquivoRecebido("1"));
    }

    [Fact]
    public void ConsultarLoteRps_baixa_o_retorno_e_responde_a_nfse()
    {
        Enviar("00000000000202");
        string resposta = ConsultarLote("00000000000202", "1");

        // The server processes a lot as it arrives, so the first query already finds the RET file.
        // The NFS-e number is its counter in six digits. The code is 24 uppercase hex digits, as
        // Convert.ToHexString gives.
        Assert.Matches("<Situacao>4</Situacao>.*<Numero>000001</Numero><CodigoVerificacao>[0-9A-F]{24}</CodigoVerificacao>", resposta);
        // The server copies columns 6–9 (series, padded) and 15–24 (ten-digit number) of record 2
        // into its return line, and these come back as Serie and Numero.
        Assert.Contains("<Numero>0000000015</Numero><Serie>B</Serie>", resposta);
        Assert.True(File.Exists(PASTA + "Beltaro_Retorno_00000000000202\\00000000000202.7.txt"));
    }

    string ConsultarNfseRps(string cnpj, Action<BeltaroConsultarNfseRpsEnvio> mudar = null)
    {
        BeltaroConsultarNfseRpsEnvio envio = Amostras.Ler<BeltaroConsultarNfseRpsEnvio>("consultar-nfse-rps.xml");
        envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
        mudar?.Invoke(envio);
        string resposta = "";
        plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
        return resposta;
    }

    [Fact]
    public void ConsultarNfseRps_responde_a_nfse_do_rps_enviado()
    {
        Enviar("00000000000203");
        string resposta = ConsultarNfseRps("00000000000203");

        Assert.StartsWith("<ConsultarNfseRpsResposta", resposta);
        Assert.Matches("<CompNfse><Nfse><InfNfse><Numero>000001</Numero><CodigoVerificacao>[0-9A-F]{24}</CodigoVerificacao>", resposta);
        Assert.Contains("<Numero>0000000015</Numero><Serie>B</Serie>", resposta);
        // Unlike the lot query, this answer carries no Situacao element.
        Assert.DoesNotContain("<Situacao>", resposta);
    }

    [Fact]
    public void ConsultarNfseRps_de_lote_com_dois_rps_responde_a_nfse_de_cada_um()
    {
        LigarModoWs("00000000000206");
        string resposta = "";
        // Sends lote.xml, the two-RPS sample of series A, through the web service instead of a
        // folder.
        plugin.BeltaroEnviarLoteRps(Amostras.Lote("lote.xml", "00000000000206"), url, null, ref resposta);

        foreach (string numero in new[] { "1", "2" })
        {
            resposta = ConsultarNfseRps("00000000000206", e =>
            {
                // 1234567 is the inscription of lote.xml's record 1, as shown in ModoOfflineTests.
                e.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = "1234567";
                e.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numero;
                e.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = "A";
            });
            // The server numbers NFS-e in the order of records 2, so RPS 1 gets 000001 and RPS 2
            // gets 000002.
            Assert.Contains("<Numero>00000" + numero + "</Numero>", resposta);
            Assert.Contains("<Numero>000000000" + numero + "</Numero><Serie>A</Serie>", resposta);
        }
    }

    [Fact]
    public void ConsultarLoteRps_de_lote_com_erro_guarda_o_err_e_responde_situacao_3()
    {
        // With 7654320, the server finds one error and stores an ERR file. The plug-in reports
        // Situacao 3, passes on the server's message, and saves the error text as
        // <cnpj>.<lote>.err.
        Enviar("00000000000204", "7654320");
        string resposta = ConsultarLote("00000000000204", "1");

        Assert.Contains("<Situacao>3</Situacao>", resposta);
        Assert.Contains("<Mensagem>Arquivo com 1 erro(s)</Mensagem><Correcao>Arquivo processado com erros</Correcao>", resposta);
        Assert.Contains("difere da inscrição 7654320", File.ReadAllText(PASTA + "Beltaro_Retorno_00000000000204\\00000000000204.7.err"));
    }

    [Fact]
    public void ConsultarLoteRps_de_protocolo_nunca_enviado_responde_o_erro_do_servidor()
    {
        LigarModoWs("00000000000205");
        // Protocol 999 was never issued. The server answers E003 with an empty SituacaoArq, and
        // the plug-in relays the code and message under Situacao 3.
        string resposta = ConsultarLote("00000000000205", "999");

        Assert.Contains("<Situacao>3</Situacao>", resposta);
        Assert.Contains("<Codigo>E003</Codigo><Mensagem>Protocolo de remessa 999 não encontrado</Mensagem>", resposta);
    }
}
