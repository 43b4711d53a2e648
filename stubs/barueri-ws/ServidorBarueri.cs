// Stand-in for the municipality of Barueri's NFS-e file web service (SOAP 1.2), which can't be had
// here. Written from plugin_barueri's calls: NFeLoteEnviarArquivo, NFeLoteStatusArquivo and
// NFeLoteBaixarArquivo. The lots it receives are checked and processed at once; state, and each
// file received by its protocol, is kept in memory for the run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace barueri_ws
{
    public class ServidorBarueri
    {
        const string SOAP = "http://www.w3.org/2003/05/soap-envelope";
        const string NFE = "http://www.barueri.sp.gov.br/nfe";

        class Remessa
        {
            public string SituacaoArq;
            public string NomeArqRetorno;
            public string Mensagem;
            public string Arquivo;
            public string ArquivoRecebido;
        }

        HttpListener ouvinte = new HttpListener();
        Dictionary<string, Remessa> remessas = new Dictionary<string, Remessa>();
        int ultimoProtocolo = 0;
        int ultimaNfse = 0;

        public void Iniciar(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
            ouvinte.Start();
            Task.Run(Atender);
        }

        public void Parar()
        {
            ouvinte.Close();
        }

        void Atender()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string corpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] saida = Encoding.UTF8.GetBytes(Responder(corpo));
                contexto.Response.StatusCode = 200;
                contexto.Response.ContentType = "application/soap+xml; charset=utf-8";
                contexto.Response.ContentLength64 = saida.Length;
                contexto.Response.OutputStream.Write(saida, 0, saida.Length);
                contexto.Response.Close();
            }
        }

        string Responder(string corpo)
        {
            string operacao = "Desconhecida";
            string resultado;
            try
            {
                XmlDocument soap = new XmlDocument();
                soap.LoadXml(corpo);
                XmlNode elemento = soap.GetElementsByTagName("Body", SOAP)[0].FirstChild;
                while (elemento.NodeType != XmlNodeType.Element)
                    elemento = elemento.NextSibling;
                operacao = elemento.LocalName;
                XmlDocument pedido = new XmlDocument();
                pedido.LoadXml(((XmlElement)elemento).GetElementsByTagName("MensagemXML", NFE)[0].InnerText);
                if (operacao == "NFeLoteEnviarArquivo")
                    resultado = Enviar(pedido);
                else if (operacao == "NFeLoteStatusArquivo")
                    resultado = Status(pedido);
                else if (operacao == "NFeLoteBaixarArquivo")
                    resultado = Baixar(pedido);
                else
                    resultado = Mensagens("E001", "Operação " + operacao + " desconhecida", "Use NFeLoteEnviarArquivo, NFeLoteStatusArquivo ou NFeLoteBaixarArquivo");
            }
            catch (Exception e)
            {
                resultado = Mensagens("E002", "Pedido ilegível: " + e.Message, "Envie o XML do pedido em MensagemXML");
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SOAP + "\"><soap:Body>"
                + "<" + operacao + "Response xmlns=\"" + NFE + "\">"
                + "<" + operacao + "Result>" + resultado + "</" + operacao + "Result>"
                + "</" + operacao + "Response></soap:Body></soap:Envelope>";
        }

        static string Campo(XmlDocument pedido, string nome)
        {
            XmlNodeList nos = pedido.GetElementsByTagName(nome, "*");
            return nos.Count > 0 ? nos[0].InnerText.Trim() : "";
        }

        static string Elemento(string nome, string valor)
        {
            return "<" + nome + ">" + SecurityElement.Escape(valor) + "</" + nome + ">";
        }

        static string Mensagens(string codigo, string mensagem, string correcao)
        {
            return "<ListaMensagemRetorno><MensagemRetorno>" + Elemento("Codigo", codigo) + Elemento("Mensagem", mensagem)
                + Elemento("Correcao", correcao) + "</MensagemRetorno></ListaMensagemRetorno>";
        }

        string Enviar(XmlDocument pedido)
        {
            string inscricao = Campo(pedido, "InscricaoMunicipal");
            string texto = Encoding.UTF8.GetString(Convert.FromBase64String(Campo(pedido, "ArquivoRPSBase64")));
            lock (remessas)
            {
                string protocolo = (++ultimoProtocolo).ToString();
                remessas[protocolo] = Processar(protocolo, inscricao, texto);
                remessas[protocolo].ArquivoRecebido = texto;
                return Elemento("ProtocoloRemessa", protocolo) + Mensagens("OK200", "Arquivo recebido com o protocolo " + protocolo, "");
            }
        }

        Remessa Processar(string protocolo, string inscricao, string texto)
        {
            List<string> linhas = new List<string>();
            foreach (string linha in texto.Replace("\r", "").Split('\n'))
                if (linha.Length > 0)
                    linhas.Add(linha);

            List<string> erros = new List<string>();
            List<string> registros2 = new List<string>();
            decimal totalServicos = 0, totalRetencoes = 0;
            for (int n = 0; n < linhas.Count; n++)
            {
                string linha = linhas[n];
                try
                {
                    if (n == 0 && linha[0] == '1')
                    {
                        if (Int64.Parse(linha.Substring(1, 7)) != Int64.Parse(inscricao))
                            erros.Add("Linha 1: a inscrição municipal " + linha.Substring(1, 7) + " do registro 1 difere da inscrição " + inscricao + " do contribuinte");
                    }
                    else if (linha[0] == '2')
                    {
                        totalServicos += Decimal.Parse(linha.Substring(463, 15)) / 100;
                        registros2.Add(linha);
                    }
                    else if (linha[0] == '3')
                        totalRetencoes += Decimal.Parse(linha.Substring(3, 15)) / 100;
                    else if (n == linhas.Count - 1 && linha[0] == '9')
                    {
                        int declaradas = Int32.Parse(linha.Substring(1, 7));
                        if (declaradas != linhas.Count)
                            erros.Add("Linha " + (n + 1) + ": o registro 9 declara " + declaradas + " linhas e o arquivo tem " + linhas.Count);
                        if (Decimal.Parse(linha.Substring(8, 15)) / 100 != totalServicos)
                            erros.Add("Linha " + (n + 1) + ": o total dos serviços do registro 9 difere da soma dos registros 2 (" + totalServicos + ")");
                        if (Decimal.Parse(linha.Substring(23, 15)) / 100 != totalRetencoes)
                            erros.Add("Linha " + (n + 1) + ": o total das retenções do registro 9 difere da soma dos registros 3 (" + totalRetencoes + ")");
                    }
                    else
                        erros.Add("Linha " + (n + 1) + ": registro " + linha[0] + " fora do lugar");
                }
                catch (Exception)
                {
                    erros.Add("Linha " + (n + 1) + ": registro " + linha[0] + " ilegível");
                }
            }
            if (linhas.Count == 0 || linhas[0][0] != '1')
                erros.Add("Linha 1: falta o registro 1");
            if (linhas.Count == 0 || linhas[linhas.Count - 1][0] != '9')
                erros.Add("Linha " + linhas.Count + ": falta o registro 9");

            Remessa remessa = new Remessa();
            if (erros.Count > 0)
            {
                remessa.SituacaoArq = "2";
                remessa.NomeArqRetorno = "ERR_" + protocolo + ".txt";
                remessa.Mensagem = "Arquivo com " + erros.Count + " erro(s)";
                remessa.Arquivo = String.Join("\r\n", erros);
                return remessa;
            }

            DateTime agora = DateTime.Now;
            StringBuilder retorno = new StringBuilder();
            retorno.Append("1" + linhas[0].Substring(1, 7) + "\r\n");
            foreach (string registro2 in registros2)
            {
                string nota = "2" + "NFSE " + (++ultimaNfse).ToString("D6") + agora.ToString("yyyyMMdd") + agora.ToString("HHmmss");
                string codigo = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nota + registro2))).Substring(0, 24);
                retorno.Append(nota + codigo + registro2.Substring(6, 4) + registro2.Substring(15, 10) + "\r\n");
            }
            remessa.SituacaoArq = "1";
            remessa.NomeArqRetorno = "RET_" + protocolo + ".txt";
            remessa.Mensagem = "Arquivo importado: " + registros2.Count + " NFS-e";
            remessa.Arquivo = retorno.ToString();
            return remessa;
        }

        public string ArquivoRecebido(string protocolo)
        {
            lock (remessas)
                return remessas[protocolo].ArquivoRecebido;
        }

        string Status(XmlDocument pedido)
        {
            string protocolo = Campo(pedido, "ProtocoloRemessa");
            lock (remessas)
            {
                Remessa remessa;
                if (!remessas.TryGetValue(protocolo, out remessa))
                    return Elemento("SituacaoArq", "") + Elemento("NomeArqRetorno", "")
                        + Mensagens("E003", "Protocolo de remessa " + protocolo + " não encontrado", "Consulte um protocolo recebido no envio do arquivo");
                return Elemento("ProtocoloRemessa", protocolo) + Elemento("SituacaoArq", remessa.SituacaoArq)
                    + Elemento("NomeArqRetorno", remessa.NomeArqRetorno) + Mensagens("OK200", remessa.Mensagem, "");
            }
        }

        string Baixar(XmlDocument pedido)
        {
            string nome = Campo(pedido, "NomeArqRetorno");
            lock (remessas)
            {
                foreach (Remessa remessa in remessas.Values)
                    if (remessa.NomeArqRetorno == nome)
                        return Elemento("ArquivoRPSBase64", Convert.ToBase64String(Encoding.UTF8.GetBytes(remessa.Arquivo))) + Mensagens("OK200", remessa.Mensagem, "");
                return Mensagens("E004", "Arquivo " + nome + " não encontrado", "Baixe o arquivo indicado em NomeArqRetorno pela consulta do status");
            }
        }
    }
}
