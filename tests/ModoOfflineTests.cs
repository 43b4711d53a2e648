/*
 * Drives the plug-in with a folder path, PASTA, where a URL would go, and checks only files and
 * text responses. A lot send writes PASTA<cnpj>.txt, which the tests read back line by line and
 * check at fixed columns. A lot query copies retorno1.txt into PASTA\Beltaro_Retorno_<cnpj> and
 * checks how the plug-in finds an RPS in it or fails to. The CNPJs here (…01xx) are not among
 * those ModoWsTests writes a complementos file for.
 */
using System;
using System.IO;
using nfsecomum;
using Xunit;

public class ModoOfflineTests
{
    /// <summary>
    /// File names are joined by plain concatenation, so this must keep its trailing backslash.
    /// </summary>
    const string PASTA = "PASTA_COMPARTILHADA_NO_SERVIDOR\\";
    IPluginSolucao plugin = new plugins.plugin_barueri();

    /// <summary>
    /// mudar runs after the sample is loaded and before the send, so a test can change one field.
    /// The file name is the CNPJ because Amostras.Lote sets Arquivo to it. The send must answer
    /// Codigo 00 before the file is read.
    /// </summary>
    string[] Enviar(string cnpj, Action<BeltaroEnviarLoteRpsEnvio> mudar = null)
    {
        BeltaroEnviarLoteRpsEnvio envio = Amostras.Lote("lote.xml", cnpj);
        mudar?.Invoke(envio);
        string resposta = "";
        plugin.BeltaroEnviarLoteRps(envio, PASTA, null, ref resposta);
        Assert.Contains("<Codigo>00</Codigo>", resposta);
        return File.ReadAllLines(PASTA + cnpj + ".txt");
    }

    string Consultar(string cnpj, string arquivo, string protocolo, string inscricao)
    {
        // The copy overwrites (true) because the three Theory rows share one CNPJ. File.Copy does
        // not create the target folder, so Beltaro_Retorno_<cnpj> must already exist.
        File.Copy("retorno1.txt", PASTA + "Beltaro_Retorno_" + cnpj + "\\retorno1.txt", true);
        BeltaroConsultarLoteRpsEnvio envio = Amostras.Consulta("consultar-lote.xml", cnpj, protocolo);
        // Names go without ".txt", which the expected messages show the plug-in adds. With
        // "inexistente|retorno1", the missing first name does not stop the second from being
        // found.
        envio.Arquivo = arquivo;
        // Compared with the inscription stored beside the RPS in the return file; the third Theory
        // row sends 7654321 against 1234567.
        envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricao;
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(envio, PASTA, null, ref resposta);
        return resposta;
    }

    [Fact]
    public void EnviarLoteRps_grava_registros_1_2_3_e_9_com_os_totais()
    {
        string[] linhas = Enviar("00000000000101");

        // Each RPS writes its record 2 followed by its own records 3: four for the first and none
        // for the second, then one record 9.
        Assert.Equal(new[] { '1', '2', '3', '3', '3', '3', '2', '9' }, Array.ConvertAll(linhas, l => l[0]));
        // The first seven digits after the record type are the inscription, 1234567.
        Assert.Equal("11234567PMB00200000000001", linhas[0]);
        // Columns 3–17 hold the retention in cents: 000000000001500 is 15.00.
        Assert.Equal("301000000000001500", linhas[2]);
        // Record 9 holds 0000008, the 8 lines of the file, then 145000 cents (1450.00) of services
        // and 6150 cents (61.50) of retentions. These are the sums over all records 2 and 3.
        Assert.Equal("9" + "0000008" + "000000000145000" + "000000000006150", linhas[7]);
    }

    [Fact]
    public void EnviarLoteRps_cada_registro_2_vem_do_seu_proprio_rps()
    {
        string[] linhas = Enviar("00000000000102");
        string primeiro = linhas[1], segundo = linhas[6];

        // Columns 25–38 hold a 14-digit timestamp. It differs between the two lines, so each
        // record 2 takes it from its own RPS and not from the first.
        Assert.Equal("20261210153000", primeiro.Substring(25, 14));
        Assert.Equal("20261211090500", segundo.Substring(25, 14));
        Assert.Equal('2', primeiro[251]);
        Assert.Equal('1', segundo[251]);
        Assert.Equal("12492", primeiro.Substring(498, 5));
        // Shorter values are padded with spaces to their fixed width of five columns.
        Assert.Equal("2    ", segundo.Substring(498, 5));
    }

    [Fact]
    public void EnviarLoteRps_grava_tomador_sem_endereco()
    {
        // Only the second RPS loses its borrower address; Enviar still requires Codigo 00.
        string segundo = Enviar("00000000000105", e => e.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Tomador.Endereco = null)[6];

        Assert.Equal("2    100012345678909Maria da Silva", segundo.Substring(498, 34));
        // The 75 address columns stay as spaces, so the record keeps its length and later columns
        // keep their places.
        Assert.Equal(new string(' ', 75), segundo.Substring(577, 75));
    }

    [Fact]
    public void ConsultarLoteRps_acha_o_rps_no_arquivo_de_retorno()
    {
        // Protocol "A.2" is looked up as series A, RPS 0000000002, as the expected Numero and
        // Serie show.
        string resposta = Consultar("00000000000103", "inexistente|retorno1", "A.2", "1234567");

        Assert.StartsWith("<ConsultarLoteRpsResposta", resposta);
        Assert.Contains("<Numero>000102</Numero><CodigoVerificacao>4B6D8F0A2C4E6A8B0D1F3A5C</CodigoVerificacao><DataEmissao>2026-12-11T09:05:00</DataEmissao>", resposta);
        Assert.Contains("<Numero>0000000002</Numero><Serie>A</Serie>", resposta);
    }

    /// <summary>
    /// Three ways to fail: the named file is missing, the RPS number (from "A.9", 0000000009) is
    /// not in the file, or its inscription differs from the provider's.
    /// </summary>
    [Theory]
    [InlineData("inexistente", "A.2", "1234567", "O arquivo 'inexistente.txt', não foi encontrado no diretório (Beltaro_Retorno_00000000000104)!")]
    [InlineData("retorno1", "A.9", "1234567", "O RPS de número 0000000009, não foi encontrado no arquivo retorno1.txt!")]
    [InlineData("retorno1", "A.2", "7654321", "Inscrição Municipal 1234567 com o RPS de número 0000000002 encontrado, não corresponde a inscrição Municipal do Prestador: 7654321!")]
    public void ConsultarLoteRps_responde_E99_quando_nao_acha(string arquivo, string protocolo, string inscricao, string mensagem)
    {
        string resposta = Consultar("00000000000104", arquivo, protocolo, inscricao);

        Assert.Contains("<Situacao>2</Situacao>", resposta);
        Assert.Contains("<Codigo>E99</Codigo><Mensagem>" + mensagem + "</Mensagem>", resposta);
        // A failed lookup still answers Situacao 2, but with no NFS-e list.
        Assert.DoesNotContain("<ListaNfse>", resposta);
    }

    [Fact]
    public void Operacoes_sem_implementacao_respondem_nao_implementada()
    {
        string sincrono = "", cancelar = "", consultar = "";
        // Empty envelopes are enough here. Each answer must equal Rotinas' text exactly, under the
        // operation name without the Beltaro prefix.
        plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), PASTA, null, 1, 0, ref sincrono);
        plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), PASTA, null, ref cancelar);
        plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), PASTA, null, ref consultar);

        Assert.Equal(Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono"), sincrono);
        Assert.Equal(Rotinas.OperacaoNaoImplementada("CancelarNfse"), cancelar);
        Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfse"), consultar);
    }
}
