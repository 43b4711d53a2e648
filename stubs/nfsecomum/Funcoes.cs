// Stand-in for the host integrator's per-company settings (namespace Funcoes), which can't be had
// here: it reads complementos/<cnpj>.txt in the working folder, lines Chave=Valor.
using System.IO;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            string arquivo = Path.Combine("complementos", cnpj + ".txt");
            if (!File.Exists(arquivo))
                return "";
            foreach (string linha in File.ReadAllLines(arquivo))
            {
                int indice = linha.IndexOf('=');
                if (indice > 0 && linha.Substring(0, indice).Trim() == chave)
                    return linha.Substring(indice + 1);
            }
            return "";
        }
    }
}
