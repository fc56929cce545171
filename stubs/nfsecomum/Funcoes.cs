// Stand-in do configurador do integrador (Funcoes.FunGenericas): lê configurador/<cpfCnpj>.ini,
// uma linha chave=valor, e os complementos por RPS do envelope. Não é o SDK real.
using System.IO;
using nfsecomum;

namespace Funcoes
{
	public static class FunGenericas
	{
		public static string BuscaChaveConfigurador(string cpfCnpj)
		{
			return BuscaComplementosConfigurador(cpfCnpj, "token");
		}

		public static string BuscaComplementosConfigurador(string cpfCnpj, string chave)
		{
			string arquivo = Path.Combine("configurador", cpfCnpj + ".ini");
			if (File.Exists(arquivo))
			{
				foreach (string linha in File.ReadAllLines(arquivo))
				{
					if (linha.StartsWith(chave + "="))
						return linha.Substring(chave.Length + 1);
				}
			}
			return "";
		}

		public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, int tipo)
		{
			if (envio.ComplementoRps != null)
			{
				foreach (ComplementoRps complemento in envio.ComplementoRps)
				{
					if (complemento.Campo == campo && complemento.Numero == numero && complemento.Serie == serie && complemento.Tipo == tipo)
						return complemento.Valor;
				}
			}
			return "";
		}
	}
}
