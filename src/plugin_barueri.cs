/*
 * Turns a batch of RPS service records into a fixed-width text file and, when the per-CNPJ setting
 * "envioWS" is "sim", uploads it Base64-encoded in a SOAP call, then answers batch and single-RPS
 * queries by polling for status, downloading a return file and scanning its lines. Registro1,
 * Registro2 (with Registro3 for each withheld tax) and Registro9 write the file in that order and
 * share the instance counters totallinhas, valorTotalServicosReg2 and valorTotalRetencoes, which
 * the trailer reports. A successful upload writes small files under "controle" that map the
 * protocol to the batch number and each RPS to the protocol, and both query methods read these
 * back. BeltaroConsultarNfseRps sets numeroRpsConsultado and serieRpsConsultada before calling
 * BeltaroConsultarLoteRps so the scan looks for that RPS, and clears the number afterwards. Every
 * public operation hands back its result as an XML string in the ref parameter resposta.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;
using nfsetipos;

//TAG Inscricao Municipal - No tipo "Inteiro" deve-se utilizar apenas números no intervalo de 1 até 2.147.483.647. Ex: 123456789 -- OK
namespace plugins
{
    /// <summary>
    /// Plugin for the IPluginSolucao host; its public methods are the operations the host calls,
    /// and each one reports its outcome only by assigning the ref string resposta, not by a return
    /// value.
    /// </summary>
    public class plugin_barueri : IPluginSolucao
    {
        /// <summary>
        /// Running count of record lines written to the batch file; Registro1, Registro2, Registro3
        /// and Registro9 each add one per line, and the trailer prints the count including itself.
        /// </summary>
        int totallinhas = 0;
        /// <summary>
        /// Sum of every tax amount written as a type 3 line, printed in the trailer as total
        /// withholdings.
        /// </summary>
        decimal valorTotalRetencoes = 0;
        /// <summary>
        /// Sum of net service values (service value minus any unconditional discount) across all
        /// type 2 lines, printed in the trailer as the batch total.
        /// </summary>
        decimal valorTotalServicosReg2 = 0;
        /// <summary>
        /// When non-empty, overrides the RPS number taken from the protocol during the file scan in
        /// BeltaroConsultarLoteRps; BeltaroConsultarNfseRps stores it zero-padded to 10 digits so
        /// it compares directly with characters 54 to 63 of a type 2 line.
        /// </summary>
        string numeroRpsConsultado = "";
        /// <summary>
        /// Series paired with numeroRpsConsultado, stored space-padded to 4 characters to match
        /// characters 50 to 53 of a type 2 line; it is read only while numeroRpsConsultado is
        /// non-empty.
        /// </summary>
        string serieRpsConsultada = "";

        const string VERSAONOVA = "3";
               
        /// <summary>
        /// Last segment of each per-RPS control file name written after a successful upload;
        /// BeltaroConsultarNfseRps builds the name from the requested Tipo, so the lookup finds the
        /// file only when that Tipo equals this value.
        /// </summary>
        sbyte arqtipoRPS = 1;
        /// <summary>
        /// Set by the status query when the service reports the file as processed with errors
        /// (SituacaoArq "2"); the download step then saves the return under an ".err" name and
        /// answers with an error message instead of the normal result.
        /// </summary>
        bool temErro = false;
        /// <summary>
        /// Logged at the start of the send and batch query operations so log entries can be tied to
        /// this build of the plugin.
        /// </summary>
        const string VERSAO = "v3 24/05/2023";
        const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Prefix of the per-provider return folder; DiretorioRetorno appends the provider CNPJ to
        /// it.
        /// </summary>
        const string DIR_RETORNO = "Beltaro_Retorno_";

        /// <summary>
        /// Reports the plugin interface version to the host through the ref argument.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }
        
        /// <summary>
        /// Production and homologation both receive the same folder string, since the output is
        /// written to files rather than posted to a per-environment address.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
            homologacao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
        }
        /// <summary>
        /// Builds the relative return folder name from the provider CNPJ, for example CNPJ "123"
        /// gives "Beltaro_Retorno_123".
        /// </summary>
        private string DiretorioRetorno(string psPrestadorCnpj)
        {
            // An empty CNPJ is only logged; the bare prefix is still returned and callers go on to
            // create and use that folder.
            if (psPrestadorCnpj == "")
            {
                Log.WriteLine("ERRO: diretório padrão de retorno não encontrado: Beltaro_Retorno_<cnpj do prestador>.");

            }
            return DIR_RETORNO + psPrestadorCnpj;
        }

        /// <summary>
        /// Converts the 7-character registration field of a type 1 line to an int, so "0012345"
        /// becomes 12345 and leading zeros do not affect the comparison with the provider's
        /// registration.
        /// </summary>
        private int retornaInscMunInt(string inscricaoMunicipal)
        {
            // Null yields 0, which the caller treats as no registration; non-digit text throws
            // FormatException and values above Int32.MaxValue throw OverflowException, neither of
            // which is caught on the scan path.
            if(inscricaoMunicipal != null)
                return Int32.Parse(inscricaoMunicipal.Trim());
            else
                return 0;
        }

        /// <summary>
        /// Splits the requested file list on '|' and appends ".txt" to any name without a dot, so
        /// "lote1|lote2.err" becomes "lote1.txt" and "lote2.err"; an empty string yields one entry,
        /// ".txt".
        /// </summary>
        private string[] retornaArquivos(string nomeArquivos)
        {
            string[] arrayRetorno = nomeArquivos.Split(new Char[] { '|' });
            Log.WriteLine("Numero Arquivos:" + arrayRetorno.Length);
            for(int i = 0; i < arrayRetorno.Length; i++){
                if(!arrayRetorno[i].Contains("."))
                    arrayRetorno[i] = arrayRetorno[i] + ".txt";
                    Log.WriteLine("ARQUIVO("+(i+1)+"):" + arrayRetorno[i]);
            }
            return arrayRetorno;
        }

        /// <summary>
        /// Parses a protocol of the form "series.number" into the padded forms used in type 2
        /// lines; "A1.123" gives serie "A1  " and numero "0000000123".
        /// </summary>
        public static void montaNumeroSerie(string protocolo, ref string numero, ref string serie)
        {
            int indice = protocolo.IndexOf(".");
            // A protocol with no dot, or one starting with a dot, leaves both ref values exactly
            // as the caller passed them.
            if (indice > 0)
            {
                serie = protocolo.Substring(0,indice);
                // The length is computed from the unpadded series, so it must run before the
                // series is padded on the next line; everything after the first dot becomes the
                // number.
                numero = protocolo.Substring(indice+1, protocolo.Length-serie.Length-1);
                serie = serie.PadRight(4,' ');
                numero = numero.PadLeft(10,'0');
                Log.WriteLine("numero:"+numero+" serie:"+serie);
            }
        }

        /// <summary>
        /// Holds the fields of one matched type 2 line as raw fixed-width strings, ready to be
        /// placed in the query response.
        /// </summary>
        class Nota{
            public string numeroNFSe = "";
            public string serieNFSe = "";
            public string numeroRps = "";
            public string serieRps = "";
            public string dataEmissao = "";
            public string horaEmissao = "";
            public string codigoAutenticidade = "";
            public string competencia = "";
        }

	    /// <summary>
	    /// Slices a type 2 line of the return file at fixed offsets: NFS-e series 1 to 5, NFS-e
	    /// number 6 to 11, date 12 to 19 (yyyyMMdd), time 20 to 25 (HHmmss), authenticity code 26
	    /// to 49, RPS series 50 to 53 and RPS number 54 to 63; a line shorter than 64 characters
	    /// throws ArgumentOutOfRangeException.
	    /// </summary>
	    private  static Nota preencheDadosNota(string registro2)
        {
            Nota notaRetorno = new Nota();
            notaRetorno.numeroNFSe =  registro2.Substring(6, 6);
            notaRetorno.serieNFSe   = registro2.Substring(1, 5);
            notaRetorno.codigoAutenticidade = registro2.Substring(26, 24);
            notaRetorno.dataEmissao = registro2.Substring(12, 8);
            // Competencia starts as the raw date and is replaced with the full timestamp in
            // retornoConsultaLote.
            notaRetorno.competencia = registro2.Substring(12, 8);
            notaRetorno.numeroRps = registro2.Substring(54, 10);   
            notaRetorno.serieRps = registro2.Substring(50, 4);
            notaRetorno.serieRps = notaRetorno.serieRps.Trim();   
            notaRetorno.horaEmissao = registro2.Substring(20, 6);

            return notaRetorno;
        }

        /// <summary>
        /// Appends one Codigo/Mensagem/Correcao fragment for a scanned file; the caller later wraps
        /// all fragments in a single MensagemRetorno when no file produced a match.
        /// </summary>
        private void retornoConsultarLoteErro(int inscricaoMunicipalArquivo, int inscricaoMunicipalPrestador, string NumeroRps, string arquivo, ref string mensagemRetorno)
        {
            // A positive registration means the RPS was found in this file but under another
            // provider's registration, and that case takes priority over the other two messages.
            if(inscricaoMunicipalArquivo > 0)
                mensagemRetorno = mensagemRetorno+ "<Codigo>E99</Codigo><Mensagem>Inscrição Municipal " + inscricaoMunicipalArquivo + " com o RPS de número "+NumeroRps+" encontrado, não corresponde a inscrição Municipal do Prestador: " + inscricaoMunicipalPrestador + "!</Mensagem><Correcao>Pesquise novamente esse RPS em um outro arquivo verificando a inscrição Municipal correta!</Correcao>";
            else
                if(NumeroRps.Equals(""))
                    mensagemRetorno = mensagemRetorno + "<Codigo>E99</Codigo><Mensagem>O aquivo '"+arquivo+"', não foi encontrado no diretório (Beltaro_Retorno_)!</Mensagem><Correcao>Pesquise novamente um arquivo que exista no diretório (Beltaro_Retorno_).</Correcao>";
                else
                    mensagemRetorno = mensagemRetorno+ "<Codigo>E99</Codigo><Mensagem>O RPS de número "+NumeroRps+", não foi encontrado no arquivo "+arquivo+"!</Mensagem><Correcao>Pesquise novamente esse RPS em um outro arquivo!</Correcao>";
        }
        
        /// <summary>
        /// Builds a successful batch query answer with Situacao 4 and a single NFS-e; the date
        /// "yyyyMMdd" and time "HHmmss" from the line are joined as "yyyy-MM-ddTHH:mm:ss", and that
        /// timestamp fills both DataEmissao elements and Competencia.
        /// </summary>
        private string retornoConsultaLote(Nota nota)
        {
            // Needs an 8-character date and 6-character time, which preencheDadosNota always
            // supplies from a long enough line.
            string dataEmissao = nota.dataEmissao.Substring(0,4)+"-"+nota.dataEmissao.Substring(4,2)+"-"+nota.dataEmissao.Substring(6,2)+"T"+nota.horaEmissao.Substring(0,2)+":"+nota.horaEmissao.Substring(2,2)+":"+nota.horaEmissao.Substring(4,2);
            nota.competencia = dataEmissao;
            string XMLRetorno;
            XMLRetorno = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">";
            XMLRetorno = XMLRetorno + "<Situacao>4</Situacao>";
            XMLRetorno = XMLRetorno + "<ListaNfse>";
            XMLRetorno = XMLRetorno + "<CompNfse>";
            XMLRetorno = XMLRetorno + "<Nfse>";
            XMLRetorno = XMLRetorno + "<InfNfse>";
            // Field values are concatenated without XML escaping, so they are expected to hold
            // plain digits and letters from the fixed-width file.
            XMLRetorno = XMLRetorno + "<Numero>"+nota.numeroNFSe+"</Numero>";
            XMLRetorno = XMLRetorno + "<CodigoVerificacao>"+nota.codigoAutenticidade+"</CodigoVerificacao>";   
            XMLRetorno = XMLRetorno + "<DataEmissao>"+dataEmissao+"</DataEmissao>";
            XMLRetorno = XMLRetorno + "<DeclaracaoPrestacaoServico>";
            XMLRetorno = XMLRetorno + "<InfDeclaracaoPrestacaoServico>";
            XMLRetorno = XMLRetorno + "<Rps>";
            XMLRetorno = XMLRetorno + "<IdentificacaoRps>";
            XMLRetorno = XMLRetorno + "<Numero>"+nota.numeroRps+"</Numero>";  
            XMLRetorno = XMLRetorno + "<Serie>"+nota.serieRps.Trim()+"</Serie>";
            // RPS type, RPS status, Simples Nacional option and fiscal incentive are fixed values
            // here, not read from the return line.
            XMLRetorno = XMLRetorno + "<Tipo>1</Tipo>"; 
            XMLRetorno = XMLRetorno + "</IdentificacaoRps>";
            XMLRetorno = XMLRetorno + "<DataEmissao>"+dataEmissao+"</DataEmissao>"; 
            XMLRetorno = XMLRetorno + " <Status>0</Status>";
            XMLRetorno = XMLRetorno + "</Rps>";
            XMLRetorno = XMLRetorno + "<Competencia>"+nota.competencia+"</Competencia>";
            XMLRetorno = XMLRetorno + "<OptanteSimplesNacional>2</OptanteSimplesNacional>";
            XMLRetorno = XMLRetorno + "<IncentivoFiscal>2</IncentivoFiscal>";
            XMLRetorno = XMLRetorno + "</InfDeclaracaoPrestacaoServico>";
            XMLRetorno = XMLRetorno + "</DeclaracaoPrestacaoServico>";
            XMLRetorno = XMLRetorno + "</InfNfse>";
            XMLRetorno = XMLRetorno + "</Nfse>";
            XMLRetorno = XMLRetorno + "</CompNfse>";
            XMLRetorno = XMLRetorno + "</ListaNfse>";
            XMLRetorno = XMLRetorno + "</ConsultarLoteRpsResposta>";
            return XMLRetorno;
        }

        /// <summary>
        /// Inserts a '|' at every 100th position of the output and caps the result at 1000
        /// characters. contadorResult counts output characters: for a 250-character text, input
        /// characters 1 to 99 fill positions 1 to 99, the 100th triggers a pipe at position 100 and
        /// is written at 101, and the next pipe falls at position 200, giving 252 characters.
        /// </summary>
        private string incluiDelimitador(string descricao){
            string resultRetorno = string.Empty;
            int contadorResult = 0;
            int contadorNumeroCaracteres = 100;

            foreach(char c in descricao){
                contadorResult ++;

                    if(contadorResult == contadorNumeroCaracteres){
                        resultRetorno = resultRetorno + "|";

                        // When the tenth pipe lands at position 1000 the method returns at once,
                        // so the result ends with '|' and the rest of the input is dropped; alfa
                        // then pads shorter results to 1000.
                        if(contadorResult==1000){
                        return resultRetorno;
                        }

                        contadorNumeroCaracteres = contadorNumeroCaracteres + 100;
                        // The extra increment accounts for the pipe itself, keeping the counter
                        // equal to the output length.
                        contadorResult ++;
                    
                    }
                    resultRetorno = resultRetorno + Convert.ToString(c);
            }
            return resultRetorno;
        }

        /// <summary>
        /// Left-aligned text field: trims, then truncates or right-pads with spaces to exactly tam
        /// characters, so alfa(" AB ", 4) gives "AB  " and null gives tam spaces.
        /// </summary>
        private string alfa(string valor, int tam)
        {
            if (valor == null)
                valor = "";
            else
                valor = valor.Trim();

            if (valor.Length > tam)
                return valor.Substring(0, tam);
            else
                return valor.PadRight(tam, ' ');
        }

        /// <summary>
        /// Numeric overload that formats the int in the current culture and reuses the string
        /// version, for example num(6, 7) gives "0000006".
        /// </summary>
        private string num(int valor, int tam)
        {
            return num(valor.ToString(), tam);
        }

        /// <summary>
        /// Right-aligned numeric field: trims, then left-pads with '0' to tam, so num("123", 6)
        /// gives "000123"; longer input keeps its first tam characters, so num("1234567", 5) gives
        /// "12345", and non-digit input is padded as is.
        /// </summary>
        private string num(string valor, int tam)
        {
            if (valor == null)
                valor = "";
            else
                valor = valor.Trim();

            if (valor.Length > tam)
                return valor.Substring(0, tam);
            else
                return valor.PadLeft(tam, '0');
        }

        /// <summary>
        /// Date in the file's yyyyMMdd layout.
        /// </summary>
        private string data(DateTime valor)
        {
            return valor.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Time in the file's 24-hour HHmmss layout.
        /// </summary>
        private string hora(DateTime valor)
        {
            return valor.ToString("HHmmss");
        }

        /// <summary>
        /// Formats an amount with an implied decimal point by removing the separator; "valor" gives
        /// 15 digits, so 1234.5 becomes "0000000001234.50" and then "000000000123450". "aliquota"
        /// gives 5 digits, "quantidade" 7, and any other tipo returns 15 zeros.
        /// </summary>
        private string valor(decimal valor, string tipo)
        {
            string result = "000000000000000";
            if (tipo.Equals("valor"))
                result = valor.ToString("0000000000000.00");
            else if (tipo.Equals("aliquota"))
                result = valor.ToString("000.00");
            else if (tipo.Equals("quantidade"))
                result = valor.ToString("0000000");
            
            // Both '.' and ',' are removed because ToString uses the current culture, whose
            // decimal separator may be either.
            return result.Replace(".", "").Replace(",", "");
        }

        /// <summary>
        /// Writes the header line: "1", the provider's municipal registration as 7 digits, layout
        /// code "PMB002" and the batch number as 11 digits; registration "12345" and batch "77"
        /// give "10012345PMB00200000000077".
        /// </summary>
        private void Registro1(StreamWriter txt, BeltaroEnviarLoteRpsEnvio envio)
        {
            string r1_tipo_registro = "1";
            string r1_inscr_munic = "";
            string r1_versao_layout = "PMB002";
            string r1_remetente = "";
            string r1_num_protocolo = "";


            r1_inscr_munic = envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.InscricaoMunicipal;
            r1_num_protocolo = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            r1_remetente = r1_num_protocolo;

            totallinhas++;
            txt.WriteLine(r1_tipo_registro + num(r1_inscr_munic, 7) + r1_versao_layout + num(r1_remetente, 11));
        }

        /// <summary>
        /// Writes one type 2 line per entry in ListaRps, followed at once by that RPS's type 3 tax
        /// lines. ComplementoRps is read with the same index i, so it must hold at least as many
        /// entries as ListaRps and in the same order.
        /// </summary>
        private void Registro2(StreamWriter txt, BeltaroEnviarLoteRpsEnvio envio)
        {

            int i = 0;
            string r2_tipo_registro = "2";
            string r2_ind_retorno = "  RPS";
            string r2_numero_lote = "";
            string r2_tipo_recolhimento = "E";
            string r2_municipio_prestacao = "";
            string r2_num_autoriz_municipio = "";
            string r2_nota_cancelada = "";
            string r2_cnae = "";
            string r2_desc_isso = "";
            string r2_num_aliquota  = "";
            string r2_mod_beneficio = "";
            string r2_local_incidencia = "";
            string r2_local_compl = "";
            string r2_local_bairro = "";
            string r2_local_cidade = "";
            string r2_local_uf = "";
            string r2_local_cep = "";
            string r2_reservado = "";
            string r2_num_guia = "000000";
            string r2_valor_guia = "000000000000000";
            string r2_nota_substituida = "";

            // Variables declared inside the loop start empty for each RPS, so one RPS's borrower
            // data never carries over to the next line; those declared above stay the same for the
            // whole batch.
            while (i < envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length)
            {
                string r2_serie = "";       
                string r2_num_rps = "";
                string r2_data = "";
                string r2_hora = "";
                string r2_plano_servicos = "";
                string r2_tributa_municipio  = "1";
                string r2_valor_dedut = "";
                string r2_valor_serv = "";
                string r2_valor_iss_ret = "";
                string r2_tomador_fisica = "";
                string r2_tomador_cidade_estrangeira = "";
                string r2_pais = "";
                string r2_tipo_logradouro = "";
                string r2_tomador_cpf_cgc = "";
                string r2_tomador_razao_social = "";
                string r2_tomador_end = "";
                string r2_tomador_num = "";
                string r2_tomador_compl = "";
                string r2_tomador_bairro = "";
                string r2_tomador_cidade = "";
                string r2_tomador_uf = "";
                string r2_tomador_cep = "";
                string r2_tomador_email = "";
                string discriminacao = "";

                // RPS number and series come from ComplementoRps[i], while the emission date and
                // time come from the matching ListaRps[i].
                r2_num_rps = num(envio.ComplementoRps[i].IdentificacaoRps.Numero, 10);
                r2_serie = envio.ComplementoRps[i].IdentificacaoRps.Serie.Trim();
                r2_data = data(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao);
                r2_hora = hora(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao);

                tcInfDeclaracaoPrestacaoServico infServico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                int codMunPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int codMunPrestacao = infServico.Servico.CodigoMunicipio;

                // Flag "2" marks a service rendered in a municipality other than the one in the
                // provider's address; equal codes keep the default "1".
                if (codMunPrestador != codMunPrestacao)
                    r2_tributa_municipio = "2";

                r2_tomador_cpf_cgc = "";
                if (infServico.Tomador != null)
                {
                    if (infServico.Tomador.IdentificacaoTomador != null)
                    {
                        r2_tomador_cpf_cgc = infServico.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    }
                }

                tcValoresDeclaracaoServico valoresServico = infServico.Servico.Valores;

                // Net service value, for example 1000.00 with a specified discount of 100.00 gives
                // 900.00, written as "000000000090000" and added to the batch total.
                decimal vserv = valoresServico.ValorServicos;
                if (valoresServico.DescontoIncondicionadoSpecified)
                {
                    vserv = vserv - valoresServico.DescontoIncondicionado;
                }
                // CSLL, PIS, COFINS and IR are summed into a single 15-digit field of the line,
                // and each non-zero one also gets its own type 3 line below.
                decimal vretimp = valoresServico.ValorCsll + valoresServico.ValorPis + valoresServico.ValorCofins + valoresServico.ValorIr;

                // Written through num with width 6, so this field is always "000001".
                r2_valor_dedut = "1";
                r2_valor_serv = valor(vserv, "valor");
                
                valorTotalServicosReg2 += vserv;
                r2_valor_iss_ret = valor(vretimp, "valor");

                if (infServico.Tomador != null)
                {

                    r2_tomador_razao_social = infServico.Tomador.RazaoSocial;

                    // UF "EX" marks a foreign borrower: the flag becomes "1", the country code is
                    // taken from the service as 3 digits and the street type becomes "2", while
                    // the domestic address fields are blanked further down.
                    if (infServico.Tomador.Endereco != null && "EX".Equals(infServico.Tomador.Endereco.Uf))
                    {
                        r2_tomador_cidade_estrangeira = "1";
                        r2_pais = num(infServico.Servico.CodigoPais, 3);
                        r2_tipo_logradouro = "2";
                    }
                    else
                    {
                        r2_tomador_cidade_estrangeira = "2";
                    }

                    if (infServico.Tomador.IdentificacaoTomador != null)
                    {
                        // Borrower type "1" for an individual (CPF) and "2" for a company (CNPJ),
                        // chosen by which element of the choice was filled.
                        if (infServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf)
                            r2_tomador_fisica = "1";
                        else
                            r2_tomador_fisica = "2";

                        r2_tomador_cpf_cgc = infServico.Tomador.IdentificacaoTomador.CpfCnpj.Item;

                    }

                    discriminacao = "";
                    // Collects the Discriminacao of every ListaRps entry whose ComplementoRps
                    // entry at the same position has this RPS's number, series and type, each
                    // followed by '|'; this relies on the two arrays being aligned by position.
                    if (envio.ComplementoRps != null)
                    {
                        for (int j = 0; j < envio.ComplementoRps.Length; j++)
                        {
                            if (!(envio.ComplementoRps[j].IdentificacaoRps.Numero.Equals(infServico.Rps.IdentificacaoRps.Numero)
                                && envio.ComplementoRps[j].IdentificacaoRps.Serie.Equals(infServico.Rps.IdentificacaoRps.Serie)
                                && envio.ComplementoRps[j].IdentificacaoRps.Tipo.Equals(infServico.Rps.IdentificacaoRps.Tipo)))
                            {
                                continue;
                            }
                            discriminacao = discriminacao + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico.Servico.Discriminacao + "|";
                        }
                    }

                    // Cuts the joined description to at most 1000 characters with a '|' every 100,
                    // matching the 1000-character field at the end of the line.
                    discriminacao = incluiDelimitador(discriminacao);
                    
                    if (infServico.Tomador.Endereco != null)
                    {
                        r2_tomador_end = infServico.Tomador.Endereco.Endereco;
                        // Street number is zero-padded to 9 digits here and then passed through
                        // alfa at the same width, so the field keeps the zeros; the CEP gets 8
                        // digits the same way.
                        r2_tomador_num = num(infServico.Tomador.Endereco.Numero, 9);
                        r2_tomador_compl = infServico.Tomador.Endereco.Complemento;
                        r2_tomador_bairro = infServico.Tomador.Endereco.Bairro;
                        r2_tomador_cep = num(infServico.Tomador.Endereco.Cep, 8);
                        r2_tomador_uf = infServico.Tomador.Endereco.Uf;
                    }

                    if (infServico.Tomador.Contato != null)
                    {
                        r2_tomador_email = infServico.Tomador.Contato.Email;
                    }
                }

                // The borrower's city name comes from the first ComplementoRps entry matching this
                // RPS; without a match it stays empty and is written as 40 spaces.
                if (envio.ComplementoRps != null)
                {
                    for (int j = 0; j < envio.ComplementoRps.Length; j++)
                    {
                        if (!(envio.ComplementoRps[j].IdentificacaoRps.Numero.Equals(infServico.Rps.IdentificacaoRps.Numero)
                            && envio.ComplementoRps[j].IdentificacaoRps.Serie.Equals(infServico.Rps.IdentificacaoRps.Serie)
                            && envio.ComplementoRps[j].IdentificacaoRps.Tipo.Equals(infServico.Rps.IdentificacaoRps.Tipo)))
                        {
                            continue;
                        }
                        r2_tomador_cidade = envio.ComplementoRps[j].NomeMunicipioTomador;
                        break;
                    }
                }

                if (infServico.Servico.CodigoTributacaoMunicipio != null)
                {
                    r2_plano_servicos = infServico.Servico.CodigoTributacaoMunicipio;
                }

                // A foreign borrower gets no domestic address, so every address field set above is
                // cleared before the line is written.
                if (r2_tomador_cidade_estrangeira.Equals("1"))
                {
                    r2_tomador_end = "";
                    r2_tomador_num = "";
                    r2_tomador_compl = "";
                    r2_tomador_bairro = "";
                    r2_tomador_cidade = "";
                    r2_tomador_uf = "";
                    r2_tomador_cep = "";
                }

                totallinhas++;
                // Each segment is forced to its width by alfa or num, except the tax value, which
                // valor already produces as 15 digits; the whole line totals 1970 characters.
                txt.WriteLine(r2_tipo_registro +//tipo de registro 
                    alfa(r2_ind_retorno, 5) +//indicador de retorno
                    alfa(r2_serie, 4) +//serie do rps
                    alfa(r2_numero_lote, 5) +//numero do lote
                    num(r2_num_rps, 10) +//numero do rps
                    num(r2_data, 8) +//data de emissao
                    num(r2_hora, 6) +//hora da emissao
                    r2_tipo_recolhimento +//tipo recolhimento
                    alfa(r2_municipio_prestacao, 2) +//municipio de prestacao
                    num(r2_num_autoriz_municipio, 7) +//numero de autorizacao do municipio
                    alfa(r2_nota_cancelada, 5) +//nota cancelada
                    alfa(r2_cnae, 8) +//cnae
                    alfa(r2_desc_isso, 180) +
                    num(r2_plano_servicos, 9) +//plano de servicos
                    r2_tributa_municipio +//se tributa no mun
                    alfa(r2_num_aliquota, 1) +//numero aliquota
                    alfa(r2_mod_beneficio, 75) +//modalidade de beneficio
                    alfa(r2_local_incidencia, 9) +//local de incidencia
                    alfa(r2_local_compl, 30) +
                    alfa(r2_local_bairro, 40) +
                    alfa(r2_local_cidade, 40) +
                    alfa(r2_local_uf, 2) +
                    alfa(r2_local_cep, 8) +
                    num(r2_valor_dedut, 6) +
                    num(r2_valor_serv, 15) +//valor de servicos
                    alfa(r2_reservado, 5) +
                    r2_valor_iss_ret +
                    alfa(r2_tomador_cidade_estrangeira, 1) +
                    alfa(r2_pais, 3) +//país
                    alfa(r2_tipo_logradouro, 1) +//tipo de logradouro
                    alfa(r2_tomador_fisica, 1) +//tomador pessoa fisica ou juridica
                    num(r2_tomador_cpf_cgc, 14) +//cpf do tomador
                    alfa(r2_tomador_razao_social, 60) +//razao social
                    alfa(r2_tomador_end, 75) +//endereco
                    alfa(r2_tomador_num, 9) +//numero
                    alfa(r2_tomador_compl, 30) +//complemento
                    alfa(r2_tomador_bairro, 40) +//bairro
                    alfa(r2_tomador_cidade, 40) +//cidade
                    alfa(r2_tomador_uf, 2) +//uf
                    alfa(r2_tomador_cep, 8) +//cep
                    alfa(r2_tomador_email, 152) +//email
                    num(r2_num_guia, 6) +//numero guia
                    num(r2_valor_guia, 15) +
                    alfa(r2_nota_substituida, 15) +
                    alfa(discriminacao, 1000));

                // One type 3 line per positive tax, written in the order IR (01), COFINS (03), PIS
                // (02), CSLL (04); zero taxes produce no line.
                if (valoresServico.ValorIr > 0) Registro3(txt, "01", valoresServico.ValorIr);
                if (valoresServico.ValorCofins > 0) Registro3(txt, "03", valoresServico.ValorCofins);
                if (valoresServico.ValorPis > 0) Registro3(txt, "02", valoresServico.ValorPis);
                if (valoresServico.ValorCsll > 0) Registro3(txt, "04", valoresServico.ValorCsll);
                
                i = i + 1;
            }
        }

        /// <summary>
        /// Writes a tax line: "3", the 2-digit tax code and the amount as 15 digits, for example
        /// code "02" with 12.34 gives "302000000000001234", and adds the amount to the trailer's
        /// withholding total.
        /// </summary>
        private void Registro3(StreamWriter txt, string codigo, decimal valorimposto)
        {
            string r3_tipo_registro = "3";
            string r3_valor_imposto ="";
            
            valorTotalRetencoes += valorimposto;
            r3_valor_imposto = valor(valorimposto, "valor");

            totallinhas++;
            txt.WriteLine(r3_tipo_registro + num(codigo, 2) + num(r3_valor_imposto, 15));
        }

        /// <summary>
        /// Writes a type 4 line made only of blank fields: "4" followed by 264 spaces. Unlike the
        /// other record writers it does not add to totallinhas.
        /// </summary>
        private void Registro4(StreamWriter txt, BeltaroEnviarLoteRpsEnvio envio)
        {
            string r4_tipo_registro = "4";
            string r4_aliquota_servico = "";
            string r4_isso_retido = "";
            string r4_mensagem = "";
            txt.WriteLine(r4_tipo_registro + alfa(r4_aliquota_servico, 6) + alfa(r4_isso_retido, 8) + alfa(r4_mensagem, 250));
        }

        /// <summary>
        /// Writes the trailer: "9", the line count as 7 digits, total net services as 15 digits and
        /// total withholdings as 15 digits. A header, two RPS lines with one tax line each and the
        /// trailer give a count of 6, "0000006".
        /// </summary>
        private void Registro9(StreamWriter txt, BeltaroEnviarLoteRpsEnvio envio)
        {
            string r9_tipo_registro = "9";
            string r9_valor_total_nf = "";
            string r9_valor_total_retencoes = "";

            r9_valor_total_nf = valor(valorTotalServicosReg2, "valor");

            Log.WriteLine("asc 10 : " + '\n');
            Log.WriteLine("asc 13 : " + '\r');

            // Incremented before the line is written, so the count includes the trailer itself.
            totallinhas++;

            r9_valor_total_retencoes = valor(valorTotalRetencoes, "valor");

            txt.WriteLine(r9_tipo_registro + num(totallinhas, 7) + num(r9_valor_total_nf, 15) + num(r9_valor_total_retencoes, 15));
        }

        #region BeltaroEnviarLoteRps
        /// <summary>
        /// Writes the batch file and, in upload mode, sends it and records the returned protocol.
        /// The default answer only reports the generated path; in upload mode it is replaced by the
        /// protocol answer on "OK200", by the service's messages otherwise, or by E99 if the reply
        /// cannot be parsed.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_barueri BeltaroEnviarLoteRps " + VERSAO);

            // The per-CNPJ "envioWS" setting is trimmed and lowercased, so "SIM" and " sim " also
            // select upload mode.
            String buscaEnvioWS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "envioWS").Trim().ToLower();
            
            string diretorioFinal = "";
            if (envio.Ambiente.Equals("p"))
            {
            	diretorioFinal =  "PASTA_COMPARTILHADA_NO_SERVIDOR";
            }
            else
            	diretorioFinal =  "PASTA_COMPARTILHADA_NO_SERVIDOR";

            // The return folder is created up front so later queries can save downloaded return
            // files into it.
            string directoryRetorno = DiretorioRetorno(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);

            if (!System.IO.Directory.Exists(diretorioFinal + "\\" + directoryRetorno))
                System.IO.Directory.CreateDirectory(diretorioFinal + "\\" + directoryRetorno);

            string path1 = "";
            string arqValidacao = "";
            // Upload mode names the file "<CNPJ>_<batch number>.txt" and sends that name to the
            // service; otherwise the caller's envio.Arquivo is used as given.
            if(buscaEnvioWS.Equals("sim")){
            	arqValidacao = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item+"_"+envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote+".txt";
            } else
            {
            	arqValidacao = envio.Arquivo.Trim();
            }
            path1 = diretorioFinal + "\\" + arqValidacao;

            // The check looks at the whole path, so a dot anywhere in the folder part also stops
            // ".txt" from being added.
            if(!path1.Contains(".")){
                path1 += ".txt";
            }
            
            using StreamWriter arq = new StreamWriter(path1);

            // Order matters: the trailer prints totals that only Registro2 and Registro3
            // accumulate.
            Registro1(arq, envio);
            Registro2(arq, envio);
            Registro9(arq, envio);
            
            // Closed explicitly so the data is flushed before the file is read back for upload;
            // the using declaration alone would dispose it only when the method ends.
            arq.Close();

            resposta = "<EnviarLoteRpsResposta>" +
            "<ListaMensagemRetorno><MensagemRetorno><Codigo>00</Codigo>" +
            "<Mensagem>Arquivo " + path1 + " gerado com sucesso</Mensagem>" +
            "</MensagemRetorno></ListaMensagemRetorno>" +
            "</EnviarLoteRpsResposta>";


            if(buscaEnvioWS.Equals("sim")){

                // The file just written is read back whole and Base64-encoded from its UTF-8 bytes
                // for the ArquivoRPSBase64 element.
                StreamReader arqWS = new StreamReader(path1);
                string textoWS = "";
                textoWS = arqWS.ReadToEnd();
                arqWS.Close();

                //codificando texto
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(textoWS);
                string base64 = Convert.ToBase64String(bytes);

                string xml = "";
                // ApenasValidaArq is 0, so the service is asked to import the file and not only to
                // validate it.
                xml = xml + "<?xml version=\"1.0\"?><NFeLoteEnviarArquivo xmlns=\"http://www.barueri.sp.gov.br/nfe\">"
                + "<InscricaoMunicipal>" + envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal + "</InscricaoMunicipal>"
                + "<CPFCNPJContrib>" + envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "</CPFCNPJContrib>"
                + "<NomeArquivoRPS>" + arqValidacao + "</NomeArquivoRPS>"
                + "<ApenasValidaArq>" + 0 + "</ApenasValidaArq>"
                + "<ArquivoRPSBase64>" + base64 + "</ArquivoRPSBase64>"
                + "</NFeLoteEnviarArquivo>";

                string resposta1 = Transmite(url, certificado, "NFeLoteEnviarArquivo", xml, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);

                Log.WriteLine("RESPOSTA\r\n" + resposta1);

                // Cuts the response down to the result element: from its opening tag through the
                // end of its closing tag, which is 29 characters long. A missing opening tag keeps
                // the text from the start, and a missing closing tag keeps everything to the end.
                int indice1 = resposta1.IndexOf("<NFeLoteEnviarArquivoResult");
                if (indice1 < 0)
                {
                    indice1 = 0;
                    Log.WriteLine("Nao encontrou tag <NFeLoteEnviarArquivoResult>");
                }

                resposta1 = resposta1.Substring(indice1);

                int indice2 = resposta1.LastIndexOf("</NFeLoteEnviarArquivoResult>");
                if (indice2 < 0)
                {
                    indice2 = resposta1.Length - 29;
                    Log.WriteLine("Nao encontrou tag </NFeLoteEnviarArquivoResult>");
                }

                resposta1 = resposta1.Substring(0, indice2 + 29);

                Log.WriteLine("RESPOSTA CONVERTIDA\r\n" + resposta1);

                XmlDocument xmlResp = new XmlDocument();
                // With no resolver, LoadXml does not fetch any external DTD or entity referenced
                // by the reply.
                xmlResp.XmlResolver = null;
                try
                {
                    xmlResp.LoadXml(resposta1);
                
                    XmlNodeList numprotocolo = null;
                    XmlNodeList lista = null;
                    XmlNodeList nodesCodigo = null;
                    XmlNodeList nodesMensagem = null;
                    XmlNodeList nodesCorrecao = null;

                    // The "*" namespace argument matches these element names in any namespace the
                    // reply uses.
                    numprotocolo = xmlResp.GetElementsByTagName("ProtocoloRemessa", "*");
                    lista = xmlResp.GetElementsByTagName("MensagemRetorno", "*");

                    nodesCodigo = xmlResp.GetElementsByTagName("Codigo", "*");
                    nodesMensagem = xmlResp.GetElementsByTagName("Mensagem", "*");
                    nodesCorrecao = xmlResp.GetElementsByTagName("Correcao", "*");

                    Log.WriteLine("try2" + nodesCodigo[0].InnerText);
                    // "OK200" in the first Codigo means accepted, and the first ProtocoloRemessa
                    // is taken as the batch protocol; a missing Codigo or protocol throws and ends
                    // in the E99 answer.
                    if (nodesCodigo[0].InnerText.Equals("OK200"))
                    {
                        DateTime d = DateTime.Now;
                        String data = d.ToString("yyyy-MM-ddTHH:mm:ss");
                        
                        resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        + "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>"
                        + "<DataRecebimento>" + data + "</DataRecebimento>"
                        + "<Protocolo>" + numprotocolo[0].InnerText + "</Protocolo>"
                        + "</EnviarLoteRpsResposta>";
                        
                        if(!System.IO.Directory.Exists("controle")) System.IO.Directory.CreateDirectory("controle");
                        // Control file "<CNPJ>.<protocol>" holds the batch number;
                        // BeltaroConsultarLoteRps reads it back to name the return file.
                        string nomeControle = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + numprotocolo[0].InnerText;
                        
                        StreamWriter novoarqCont1 = new StreamWriter("controle\\"+nomeControle);
                        novoarqCont1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote);
                        novoarqCont1.Close();
                        
                        if(!System.IO.Directory.Exists("controle")) System.IO.Directory.CreateDirectory("controle");
                        for (int i = 0; i < envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length; i++)
                        {
                            // One control file per RPS named "<CNPJ>.<number>.<series>.<type>"
                            // holding the protocol. The number is zero-padded and then stripped of
                            // leading zeros, so "0045" becomes "45" and a number of only zeros
                            // becomes empty; BeltaroConsultarNfseRps must build the same name to
                            // find it.
                            string nomeControle2 = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + num(envio.ComplementoRps[i].IdentificacaoRps.Numero, 10).TrimStart('0') + "."+ envio.ComplementoRps[i].IdentificacaoRps.Serie.Trim() + "."+arqtipoRPS;

                            StreamWriter novoarqCont2 = new StreamWriter("controle\\"+nomeControle2);
                            novoarqCont2.WriteLine(numprotocolo[0].InnerText);
                            novoarqCont2.Close();
                        }
                    }
                    else
                    {
                        // Any Codigo element, even a single one, produces a one-message answer
                        // from the first Codigo, Mensagem and Correcao.
                        if (nodesCodigo != null && nodesCodigo.Count > 0)
                        {
                            resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" 
                            + "<Codigo>"+nodesCodigo[0].InnerText+"</Codigo>"
                            + "<Mensagem>"+nodesMensagem[0].InnerText+"</Mensagem>"
                            + "<Correcao>"+nodesCorrecao[0].InnerText+"</Correcao>"
                            +"</MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                        }     
                        else  if (lista != null && lista.Count > 0 && numprotocolo != null && numprotocolo.Count > 0)
                        {   
                            lista = xmlResp.GetElementsByTagName("MensagemRetorno", "*");
                            Log.WriteLine("try3");
                            string listaMensagemRetorno = "";
                            foreach (XmlNode nodoCodigo in lista)
                            {
                                Log.WriteLine("try4"); 
                                listaMensagemRetorno = listaMensagemRetorno 
                                + "<MensagemRetorno>"
                                + "<Codigo>"+nodoCodigo.ChildNodes.Item(0).InnerText+"</Codigo>"
                                + "<Mensagem>"+nodoCodigo.ChildNodes.Item(1).InnerText+"</Mensagem>"
                                + "<Correcao>"+nodoCodigo.ChildNodes.Item(2).InnerText+"</Correcao>"
                                +"</MensagemRetorno>";
                            }
                            resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                                +"<ListaMensagemRetorno>" + listaMensagemRetorno
                                + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                        }

                    }
                    
                    

                }
                catch (Exception e1)
                {
                    // Any failure while parsing the reply or writing control files ends here, and
                    // the details are only in the log written earlier.
                    Log.WriteLine("Nota com erro 2: catch");

                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                   "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                   "<Mensagem>Erro de exceção no plugin_barueri</Mensagem>" +
                   "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                   "</MensagemRetorno></ListaMensagemRetorno>" +
                   "</EnviarLoteRpsResposta>";
                }
            }
        }
        #endregion

        #region BeltaroConsultarLoteRps
        /// <summary>
        /// Answers a batch query. In upload mode it waits as configured, asks the service for the
        /// file status and then downloads the return file into the provider's return folder,
        /// returning early while processing is pending, on errors, or on a file with errors. After
        /// that, or directly in file mode, it scans the named return files for the RPS and the
        /// provider's registration.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_barueri BeltaroConsultarLoteRps " + VERSAO);
            string directoryRetorno = DiretorioRetorno(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
            string diretorioFinalArquivo = "";
            if (envio.Ambiente.Equals("p"))
            {
                diretorioFinalArquivo = "PASTA_COMPARTILHADA_NO_SERVIDOR";
            }
            else diretorioFinalArquivo =  "PASTA_COMPARTILHADA_NO_SERVIDOR";
            if (!System.IO.Directory.Exists(diretorioFinalArquivo + "\\" + directoryRetorno))
            {   
                System.IO.Directory.CreateDirectory(diretorioFinalArquivo + "\\" + directoryRetorno);
            }
            
            String buscaEnvioWS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "envioWS").Trim().ToLower();
            String timeoutConsulta = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "TimeoutConsulta").Trim().ToLower();
            if (buscaEnvioWS.Equals("sim")){
                
                // TimeoutConsulta is a delay in seconds before the status call, so "5" sleeps 5000
                // ms; a non-numeric value throws FormatException, which is not caught here.
                if(!String.IsNullOrEmpty(timeoutConsulta)){
                    int timeout_consulta = Int32.Parse(timeoutConsulta);
                    timeout_consulta = timeout_consulta*1000;
                    System.Threading.Thread.Sleep(timeout_consulta);
                }

                // Looks up the control file written by a successful upload to recover the batch
                // number for this protocol.
                string controleArq = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
                string caminhoCont = "controle\\"+controleArq;

                String conteudoNum = "";
            
                // This existence test runs on the control file's own path, and when it fails the
                // read below uses the "controle" folder with the same file name.
                if(!System.IO.Directory.Exists(caminhoCont))
                    caminhoCont = "controle";

                // A missing or unreadable control file is ignored and conteudoNum keeps its empty
                // value.
                try{ 
                    StreamReader newarqCont = new StreamReader(caminhoCont + "\\" + controleArq);
                    conteudoNum = newarqCont.ReadLine();
                    newarqCont.Close();
                }catch{}
                // The downloaded return file is saved under this name and is also the one scanned
                // later, so the upload-mode scan reads "<CNPJ>.<batch number>.txt".
                envio.Arquivo = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item+"."+conteudoNum.Trim() + ".txt";
                string xml_1 = "";

                xml_1 = xml_1 + "<?xml version=\"1.0\"?><NFeLoteStatusArquivo xmlns=\"http://www.barueri.sp.gov.br/nfe\">"
                    + "<InscricaoMunicipal>" + envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal + "</InscricaoMunicipal>"
                    + "<CPFCNPJContrib>" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "</CPFCNPJContrib>"
                    + "<ProtocoloRemessa>" + envio.ConsultarLoteRpsEnvio.Protocolo + "</ProtocoloRemessa>"
                    + "</NFeLoteStatusArquivo>";

                string resposta1 = Transmite(url, certificado, "NFeLoteStatusArquivo", xml_1, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);

                Log.WriteLine("RESPOSTA\r\n" + resposta1);

                int indice1 = resposta1.IndexOf("<NFeLoteStatusArquivoResult");
                if (indice1 < 0)
                {
                    indice1 = 0;
                    Log.WriteLine("Nao encontrou tag <NFeLoteStatusArquivoResult>");
                }

                resposta1 = resposta1.Substring(indice1);

                int indice2 = resposta1.LastIndexOf("</NFeLoteStatusArquivoResult>");
                if (indice2 < 0)
                {
                    indice2 = resposta1.Length - 29;
                    Log.WriteLine("Nao encontrou tag </NFeLoteStatusArquivoResult>");
                }

                resposta1 = resposta1.Substring(0, indice2 + 29);

                Log.WriteLine("RESPOSTA CONVERTIDA\r\n" + resposta1);
                
                string nomeArquivoRetorno = "";
                XmlDocument xmlResp = new XmlDocument();
                xmlResp.XmlResolver = null;
            
                XmlNodeList nomeArqRetorno = null;
                XmlNodeList numprotocolo = null;
                XmlNodeList lista = null;
                XmlNodeList nodesCodigo = null;
                XmlNodeList nodesMensagem = null;
                XmlNodeList nodesCorrecao = null;
                XmlNodeList nodesSituacaoArq = null;
  
                try
                {
                    xmlResp.LoadXml(resposta1);
                    nomeArqRetorno = xmlResp.GetElementsByTagName("NomeArqRetorno", "*"); 
                    numprotocolo = xmlResp.GetElementsByTagName("ProtocoloRemessa", "*");
                    lista = xmlResp.GetElementsByTagName("ListaMensagemRetorno", "*");

                    nodesCodigo = xmlResp.GetElementsByTagName("Codigo", "*");
                    nodesMensagem = xmlResp.GetElementsByTagName("Mensagem", "*");
                    nodesCorrecao = xmlResp.GetElementsByTagName("Correcao", "*");

                    nodesSituacaoArq = xmlResp.GetElementsByTagName("SituacaoArq", "*");
                    // SituacaoArq is translated into a readable status by overwriting the first
                    // Correcao text; a reply without SituacaoArq or Correcao throws and ends in
                    // the E99 answer.
                    string situacaoArq = nodesSituacaoArq[0].InnerText;
                    switch (situacaoArq){
                        case "-2" : nodesCorrecao[0].InnerText = "Aguardando processamento do arquivo";
                                        break;
                        case "-1" : nodesCorrecao[0].InnerText = "Processando arquivo";
                                        break;
                        case "0" : nodesCorrecao[0].InnerText = "Arquivo validado";
                                    break; 
                        case "1" : nodesCorrecao[0].InnerText = "Arquivo importado";
                                    break;
                        case "2" : nodesCorrecao[0].InnerText = "Arquivo com erros";  
                                    break;
                    }

                    Log.WriteLine("try2 - codigo erro " + nodesCodigo[0].InnerText + " situacao "+situacaoArq);
                    // Status "2" still goes on to the download, and the flag makes that step save
                    // the return under ".err" and report errors.
                    if (nodesCodigo[0].InnerText.Equals("OK200") && situacaoArq.Equals("2")){
                        temErro = true;
                    }
                    // Statuses "-2", "-1" and "0" mean the file is not yet imported, so the answer
                    // is Situacao 3 with the status text and no download is tried.
                    if (nodesCodigo[0].InnerText.Equals("OK200") && ((situacaoArq.Equals("-2")) || (situacaoArq.Equals("-1")) || (situacaoArq.Equals("0")))){
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        +"<Situacao>"+3+"</Situacao>"
                        +"<ListaMensagemRetorno><MensagemRetorno><Codigo>"+nodesCodigo[0].InnerText+"</Codigo>"
                        +"<Mensagem>"+nodesMensagem[0].InnerText+"</Mensagem>"
                        +"<Correcao>"+nodesCorrecao[0].InnerText+"</Correcao>"
                        +"</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>"; 
                        return;
                    }
                    else if (nodesCodigo[0].InnerText.Equals("OK200") && nomeArqRetorno[0].InnerText != null)
                    {
                        nomeArquivoRetorno = nomeArqRetorno[0].InnerText;
                        DateTime d = DateTime.Now;
                        String data = d.ToString("yyyy-MM-ddTHH:mm:ss");
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        + "<NumeroLote>" + conteudoNum.Trim() + "</NumeroLote>"
                        + "<DataRecebimento>" + data + "</DataRecebimento>"
                        + "<Protocolo>" + envio.ConsultarLoteRpsEnvio.Protocolo + "</Protocolo>"
                        + "</ConsultarLoteRpsResposta>";
                    }
                    else
                    {
                        // A code other than "OK200" ends the query with Situacao 3 and the
                        // service's first message.
                        if (nodesCodigo != null && nodesCodigo.Count > 0)
                        {
                            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                            +"<Situacao>"+3+"</Situacao>"
                            +"<ListaMensagemRetorno><MensagemRetorno><Codigo>"+nodesCodigo[0].InnerText+"</Codigo>"
                            +"<Mensagem>"+nodesMensagem[0].InnerText+"</Mensagem>"
                            +"<Correcao>"+nodesCorrecao[0].InnerText+"</Correcao>"
                            +"</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>"; 
                            return;
                        }     
                        else  if (lista != null && lista.Count > 0 && numprotocolo != null && numprotocolo.Count > 0)
                        {   
                            lista = xmlResp.GetElementsByTagName("MensagemRetorno", "*");
                            Log.WriteLine("try3");
                            string listaMensagemRetorno = "";
                            foreach (XmlNode nodoCodigo in lista)
                            {
                                Log.WriteLine("try4"); 
                                listaMensagemRetorno = listaMensagemRetorno 
                                + "<MensagemRetorno>"
                                + "<Codigo>"+nodoCodigo.ChildNodes.Item(0).InnerText+"</Codigo>"
                                + "<Mensagem>"+nodoCodigo.ChildNodes.Item(1).InnerText+"</Mensagem>"
                                + "<Correcao>"+nodoCodigo.ChildNodes.Item(2).InnerText+"</Correcao>"
                                +"</MensagemRetorno>";
                            }
                            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                                +"<ListaMensagemRetorno>" + listaMensagemRetorno
                                + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                            return;
                        }
                    }
                }
                catch (Exception e1)
                {
                    Log.WriteLine("Nota com erro 2: catch");

                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                   "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                   "<Mensagem>Erro de exceção no plugin_barueri</Mensagem>" +
                   "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                   "</MensagemRetorno></ListaMensagemRetorno>" +
                   "</ConsultarLoteRpsResposta>";
                    return;
                }
                //INICIO BAIXAR O ARQUIVO DE RETORNO

                string xml_2 = "";
                // Downloads the return file by the name obtained from the status reply.
                xml_2 = xml_2 + "<?xml version=\"1.0\"?><NFeLoteBaixarArquivo xmlns=\"http://www.barueri.sp.gov.br/nfe\">"
                    + "<InscricaoMunicipal>" + envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal + "</InscricaoMunicipal>"
                    + "<CPFCNPJContrib>" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "</CPFCNPJContrib>"
                    + "<NomeArqRetorno>" + nomeArquivoRetorno + "</NomeArqRetorno>"
                    + "</NFeLoteBaixarArquivo>";
                string resposta2 = Transmite(url, certificado, "NFeLoteBaixarArquivo", xml_2, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);

                Log.WriteLine("RESPOSTA\r\n" + resposta2);

                // Same trimming to the result element as the status reply; its closing tag is also
                // 29 characters long.
                int indice3 = resposta2.IndexOf("<NFeLoteBaixarArquivoResult");
                if (indice3 < 0)
                {
                    indice3 = 0;
                    Log.WriteLine("Nao encontrou tag <NFeLoteBaixarArquivoResult>");
                }

                resposta2 = resposta2.Substring(indice3);

                int indice4 = resposta2.LastIndexOf("</NFeLoteBaixarArquivoResult>");
                if (indice4 < 0)
                {
                    indice4 = resposta2.Length - 29;
                    Log.WriteLine("Nao encontrou tag </NFeLoteBaixarArquivoResult>");
                }

                resposta2 = resposta2.Substring(0, indice4 + 29);

                Log.WriteLine("RESPOSTA CONVERTIDA\r\n" + resposta2);

                XmlDocument xml_2_respConvertido = new XmlDocument();
                xml_2_respConvertido.XmlResolver = null;

                XmlNodeList nodesRetorno = null;
                XmlNodeList nodesNomeArq = null;

                nomeArquivoRetorno = "";

                try
                {
                    xml_2_respConvertido.LoadXml(resposta2);
                    nodesRetorno = xml_2_respConvertido.GetElementsByTagName("ArquivoRPSBase64", "*");
                    nodesNomeArq = xml_2_respConvertido.GetElementsByTagName("NomeArquivoRetorno", "*");
                    numprotocolo = xml_2_respConvertido.GetElementsByTagName("ProtocoloRemessa", "*");
                    lista = xml_2_respConvertido.GetElementsByTagName("ListaMensagemRetorno", "*");
                    nodesCodigo = xml_2_respConvertido.GetElementsByTagName("Codigo", "*");
                    nodesMensagem = xml_2_respConvertido.GetElementsByTagName("Mensagem", "*");
                    nodesCorrecao = xml_2_respConvertido.GetElementsByTagName("Correcao", "*");

                    Log.WriteLine("try2 baixar " + nodesCodigo[0].InnerText);
                    // For a file reported with errors, the decoded return is written with ".err"
                    // in place of ".txt" and the answer is Situacao 3 with a fixed correction
                    // text.
                    if (nodesCodigo[0].InnerText.Equals("OK200") && temErro)
                    {
                        envio.Arquivo = envio.Arquivo.Replace(".txt",".err");
                        string textBase64 = nodesRetorno[0].InnerText;
                        byte[] textbyte = Convert.FromBase64String(textBase64);
                        string texto = System.Text.Encoding.UTF8.GetString(textbyte);
                        
                        if (!System.IO.Directory.Exists(diretorioFinalArquivo + "\\" + directoryRetorno))
                            System.IO.Directory.CreateDirectory(diretorioFinalArquivo + "\\" + directoryRetorno);
                        
                        string diretorio = diretorioFinalArquivo + "\\" + directoryRetorno;

                        StreamWriter arqW = new StreamWriter(diretorio + "\\" + envio.Arquivo);
                        arqW.WriteLine(texto);
                        arqW.Close();
                        
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        +"<Situacao>"+3+"</Situacao>"
                        +"<ListaMensagemRetorno><MensagemRetorno><Codigo>"+nodesCodigo[0].InnerText+"</Codigo>"
                        +"<Mensagem>"+nodesMensagem[0].InnerText+"</Mensagem>"
                        +"<Correcao>Arquivo processado com erros</Correcao>"
                        +"</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>"; 
                        return;
                    }
                    else if (nodesCodigo[0].InnerText.Equals("OK200") && nodesRetorno[0].InnerText != null)
                    {
                        string textBase64 = nodesRetorno[0].InnerText;
                        byte[] textbyte = Convert.FromBase64String(textBase64);
                        string texto = System.Text.Encoding.UTF8.GetString(textbyte);
                        
                        if (!System.IO.Directory.Exists(diretorioFinalArquivo + "\\" + directoryRetorno))
                            System.IO.Directory.CreateDirectory(diretorioFinalArquivo + "\\" + directoryRetorno);
                        
                        string diretorio = diretorioFinalArquivo + "\\" + directoryRetorno;

                        StreamWriter arqW = new StreamWriter(diretorio + "\\" + envio.Arquivo);
                        arqW.WriteLine(texto);
                        arqW.Close();

                        DateTime d = DateTime.Now;
                        String data = d.ToString("yyyy-MM-ddTHH:mm:ss");
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        + "<NumeroLote>" + conteudoNum.Trim() + "</NumeroLote>"
                        + "<DataRecebimento>" + data + "</DataRecebimento>"
                        + "<Protocolo>" + envio.ConsultarLoteRpsEnvio.Protocolo + "</Protocolo>"
                        + "</ConsultarLoteRpsResposta>";
                    }
                    else
                    {
                        // Without "OK200" the service's first message is returned and no scan is
                        // done.
                        if (nodesCodigo != null && nodesCodigo.Count > 0)
                        {
                            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                            +"<ListaMensagemRetorno><MensagemRetorno><Codigo>"+nodesCodigo[0].InnerText+"</Codigo>"
                            +"<Mensagem>"+nodesMensagem[0].InnerText+"</Mensagem>"
                            +"<Correcao>"+nodesCorrecao[0].InnerText+"</Correcao>"
                            +"</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>"; 
                            return;
                        }     
                        else  if (lista != null && lista.Count > 0 && numprotocolo != null && numprotocolo.Count > 0)
                        {   
                            lista = xml_2_respConvertido.GetElementsByTagName("MensagemRetorno", "*");
                            Log.WriteLine("try3");
                            string listaMensagemRetorno = "";
                            foreach (XmlNode nodoCodigo in lista)
                            {
                                Log.WriteLine("try4"); 
                                listaMensagemRetorno = listaMensagemRetorno 
                                + "<MensagemRetorno>"
                                + "<Codigo>"+nodoCodigo.ChildNodes.Item(0).InnerText+"</Codigo>"
                                + "<Mensagem>"+nodoCodigo.ChildNodes.Item(1).InnerText+"</Mensagem>"
                                + "<Correcao>"+nodoCodigo.ChildNodes.Item(2).InnerText+"</Correcao>"
                                +"</MensagemRetorno>";
                                return;
                            }
                            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                                +"<ListaMensagemRetorno>" + listaMensagemRetorno
                                + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                            return;
                        }
                    }
                }
                catch (Exception e1)
                {
                    Log.WriteLine("Nota com erro 2: catch");

                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                   "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                   "<Mensagem>Erro de exceção no plugin_barueri</Mensagem>" +
                   "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                   "</MensagemRetorno></ListaMensagemRetorno>" +
                   "</ConsultarLoteRpsResposta>";
                    return;
                }
            }


            // Folder creation is repeated here because file mode reaches this point without
            // passing through the upload-mode block.
            if (!System.IO.Directory.Exists(diretorioFinalArquivo + "\\" + directoryRetorno))
            {
                System.IO.Directory.CreateDirectory(diretorioFinalArquivo + "\\" + directoryRetorno);
            }

            string[] nomeArquivos = null;
            // In file mode envio.Arquivo may name several files separated by '|', each searched in
            // order until one gives a match.
            string nomeArquivo = envio.Arquivo; 
            nomeArquivos = retornaArquivos(nomeArquivo);

            if(!nomeArquivo.Contains(".")) nomeArquivo += ".txt";

            bool encontrou = false;
            string numero = "";
            string serie = "";
            string mensagemRetorno2 = ""; 
            int inscMunPrestador = 0;

            // The provider's registration is parsed as an int for comparison with each file's type
            // 1 line; a non-numeric value throws FormatException.
            if (envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal != null)
                inscMunPrestador = Int32.Parse(envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal);

            for(int k = 0; k < nomeArquivos.Length; k++){
                // A missing file adds a not-found fragment and the loop moves on to the next name.
                if (!System.IO.File.Exists(diretorioFinalArquivo + "\\" + directoryRetorno + "\\" + nomeArquivos[k]))
                {
                    Log.WriteLine("Arquivo " + nomeArquivos[k] + ", não encontrado!");
                    mensagemRetorno2 = mensagemRetorno2 + "<Codigo>E99</Codigo><Mensagem>O arquivo '"+nomeArquivos[k]+"', não foi encontrado no diretório ("+directoryRetorno+")!</Mensagem><Correcao>Pesquise novamente um arquivo que exista no diretório ("+directoryRetorno+").</Correcao>";   
                }
                else
                {
                   
                    StreamReader arqLeitura = new StreamReader(diretorioFinalArquivo + "\\" + directoryRetorno + "\\" + nomeArquivos[k]);

                    int inscMunArquivo = 0;
                    int inscMunErro = 0;
                    string linha;

                    // The target RPS is derived from a protocol of the form "series.number" unless
                    // BeltaroConsultarNfseRps set a specific number and series, which then take
                    // priority.
                    montaNumeroSerie(envio.ConsultarLoteRpsEnvio.Protocolo, ref numero, ref serie);
                    if (numeroRpsConsultado != ""){
                        numero = numeroRpsConsultado;
                        serie = serieRpsConsultada;
                    }

                    while ((linha = arqLeitura.ReadLine()) != null)
                    {
                        // A type 1 line sets the registration that applies to the type 2 lines
                        // after it, until the next type 1 line.
                        if (linha.StartsWith("1"))
                            inscMunArquivo = retornaInscMunInt(linha.Substring(1, 7));
                       
                        if (linha.StartsWith("2"))
                        {
                            // In upload mode without a specific RPS, each type 2 line copies its
                            // own number and series into the target, so the first type 2 line
                            // under a matching registration is the one returned.
                            if (buscaEnvioWS.Equals("sim") && numeroRpsConsultado == ""){
                                numero = linha.Substring(54, 10);
                                serie = linha.Substring(50, 4);
                            }
                            if (numero == linha.Substring(54, 10) && serie == linha.Substring(50, 4))
                            {
                                Log.WriteLine("RPS [" + envio.ConsultarLoteRpsEnvio.Protocolo + "] encontrado no arquivo " + nomeArquivos[k] + ":\r\n"
                                + linha);
                                Log.WriteLine("inscMunArquivo:" + inscMunArquivo);
                                Log.WriteLine("inscMunPrestador:" + inscMunPrestador);
                                // A number and series match counts only under the provider's own
                                // registration; under another registration it is remembered for
                                // the error message and scanning continues.
                                if (inscMunPrestador == inscMunArquivo)
                                {   
                                    // The first valid match fills resposta with a Situacao 4
                                    // answer and stops reading this file.
                                    resposta = retornoConsultaLote(preencheDadosNota(linha));
                                    encontrou = true;
                                    inscMunArquivo = 0;
                                    break; 
                                }
                                else
                                {
                                    inscMunErro = inscMunArquivo;
                                }
                            }
                            
                            

                        }
                    }
                    arqLeitura.Close();
                    // Runs for every file actually read, including the one that matched; the
                    // collected fragments are used only if no file matches.
                    retornoConsultarLoteErro(inscMunErro, inscMunPrestador, numero, nomeArquivos[k], ref mensagemRetorno2);
                }
                // Stops at the first file containing a match, so later files in the list are not
                // opened.
                if(encontrou) break;
            }
            // With no match, every fragment collected from all files goes into one MensagemRetorno
            // under Situacao 2.
            if(!encontrou)
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao>"+
                     "<ListaMensagemRetorno><MensagemRetorno>"+mensagemRetorno2+"</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
        }
        #endregion

        #region BeltaroConsultarNfseRps
        /// <summary>
        /// Answers a single-RPS query by turning it into a batch query: the per-RPS control file
        /// gives the protocol, the RPS number and series are set as the scan target,
        /// BeltaroConsultarLoteRps runs, and its answer is renamed and stripped of the Situacao and
        /// ListaNfse wrappers.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            
            string numRPSConsulta = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            string serieRPSConsulta = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie.Trim();
            sbyte tipoRPSConsulta  = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            if(!System.IO.Directory.Exists("controle")) System.IO.Directory.CreateDirectory("controle");
           
            // Must match the name written after upload, where the number lost its leading zeros;
            // here the number is only trimmed, so "0045" would look for a file that was saved with
            // "45".
            string controleArq = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + numRPSConsulta.Trim() + "." + serieRPSConsulta.Trim()+ "."+tipoRPSConsulta;
            
            // A missing control file throws FileNotFoundException, which this method does not
            // catch.
            StreamReader arqControle = new StreamReader("controle\\"+controleArq);
            String conteudoNum = "";
            
            conteudoNum = arqControle.ReadLine();
            arqControle.Close();
            
            BeltaroConsultarLoteRpsEnvio envioP = new BeltaroConsultarLoteRpsEnvio();
            envioP.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
            envioP.Ambiente = envio.Ambiente;
            envioP.Credenciais = envio.Credenciais;

            envioP.ConsultarLoteRpsEnvio.Prestador = envio.ConsultarNfseRpsEnvio.Prestador;
            // The protocol read from the control file becomes the batch query's protocol, which
            // the upload-mode path uses to find the batch number.
            envioP.ConsultarLoteRpsEnvio.Protocolo = conteudoNum.Trim();

            // Padded to the widths of characters 54 to 63 and 50 to 53 of a type 2 line, so the
            // scan compares exact substrings.
            numeroRpsConsultado = num(numRPSConsulta, 10);
            serieRpsConsultada = alfa(serieRPSConsulta, 4);
            BeltaroConsultarLoteRps(envioP, url, certificado, ref resposta);
            // Only the number is cleared; the series is read only while the number is set, so the
            // stale series has no effect.
            numeroRpsConsultado = "";

            // Replacing the name changes both the opening and closing tags of the root element.
            resposta = resposta.Replace("ConsultarLoteRpsResposta", "ConsultarNfseRpsResposta");
            resposta = resposta.Replace("<Situacao>1</Situacao>", "");
            resposta = resposta.Replace("<Situacao>2</Situacao>", "");
            resposta = resposta.Replace("<Situacao>3</Situacao>", "");
            resposta = resposta.Replace("<Situacao>4</Situacao>", "");
            resposta = resposta.Replace("<ListaNfse>", "");
            resposta = resposta.Replace("</ListaNfse>", "");
        }
        #endregion



        #region Transmite
        /// <summary>
        /// Wraps the XML in a SOAP 1.2 envelope for the given operation, posts it and returns the
        /// raw response body. The XML goes inside a CDATA section, so it must not contain "]]&gt;".
        /// A non-success HTTP status makes GetResponse throw WebException, which propagates to the
        /// caller.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string xml, string cnpj)
        {
            // These ServicePointManager settings apply to the whole process, so they also affect
            // any other HTTP calls made from it.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

            // The client certificate is attached only for https URLs; plain http requests go out
            // without it.
            if (url.ToLower().StartsWith("https"))
            {
                req.ClientCertificates.Add(certificado);
            }

            req.Method = "POST";
            req.ContentType = "text/xml;charset=UTF-8";

            string soap;

            soap = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:nfe=\"http://www.barueri.sp.gov.br/nfe\">";
            soap = soap + "<soap:Header/><soap:Body>";
            soap = soap + "<nfe:" + operacao + ">";
            soap = soap + "<nfe:VersaoSchema>1</nfe:VersaoSchema>";
            soap = soap + "<nfe:MensagemXML><![CDATA[" + xml + "]]></nfe:MensagemXML>";
            soap = soap + "</nfe:" + operacao + ">";
            soap = soap + "</soap:Body></soap:Envelope>";

            Log.WriteLine("URL DO SOAP: " + url);
            Log.WriteLine("soap: \n" + soap);
            // The per-CNPJ "Timeout" setting is in seconds and is applied only above 100, so "120"
            // sets 120000 ms, while values of 100 or less, or unparsable text, keep the default
            // request timeout.
            String strTimeout = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "Timeout").Trim();            
            int timeout = 0;
            Int32.TryParse(strTimeout, out timeout);
            
            if(timeout > 100){
                int originTimeout = req.Timeout;
                req.Timeout = timeout * 1000;
                Log.WriteLine("Timeout alterado de "+originTimeout+" para: "+req.Timeout);
            }

            System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
            byte[] sendData = enc.GetBytes(soap);

            // Content length is the UTF-8 byte count, which is larger than the character count
            // when the envelope holds non-ASCII text.
            req.ContentLength = sendData.Length;

            Stream newStream = req.GetRequestStream();

            newStream.Write(sendData, 0, sendData.Length);
            newStream.Close();

            WebResponse response = req.GetResponse();

            StreamReader sr = new StreamReader(response.GetResponseStream());
            string result = sr.ReadToEnd();
            sr.Close();

            return result;
        }
        #endregion

        #region BeltaroEnviarLoteRpsSincrono
        /// <summary>
        /// Synchronous sending is not offered; resposta receives whatever
        /// Rotinas.OperacaoNaoImplementada returns for "EnviarLoteRpsSincrono".
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }
        #endregion

        #region BeltaroCancelarNfse
        /// <summary>
        /// Cancellation is not offered; resposta receives the result of
        /// Rotinas.OperacaoNaoImplementada for "CancelarNfse".
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }
        #endregion

        #region BeltaroConsultarNfse
        /// <summary>
        /// NFS-e query by filter is not offered; resposta receives the result of
        /// Rotinas.OperacaoNaoImplementada for "ConsultarNfse".
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }
        #endregion

        #region ConsultarSituacao
        /// <summary>
        /// Private and not called in this class; it only assigns the result of
        /// Rotinas.OperacaoNaoImplementada for "ConsultarSituacao".
        /// </summary>
        void ConsultarSituacao(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarSituacao");
        }
        #endregion
    }
}
