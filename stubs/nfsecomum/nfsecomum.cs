// Stand-in do SDK do integrador (nfsecomum): a interface que o integrador carrega, os envelopes
// Beltaro...Envio, Log e Rotinas, só com os membros que o plug-in usa. Não é o SDK real.
using System;
using System.IO;
using nfsetipos;

namespace nfsecomum
{
	public interface IPluginSolucao
	{
		void Versao(ref string versao);
		void RetornaURLs(ref string producao, ref string homologacao);
		void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
		void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta);
	}

	public class BeltaroEnviarLoteRpsEnvio
	{
		public string Ambiente;
		public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
		public ComplementoLote ComplementoLote;
		public ComplementoServico[] ComplementoServicos;
		public ComplementoRps[] ComplementoRps;
	}

	public class ComplementoLote
	{
		public tcDadosPrestador DadosPrestador;
	}

	public class ComplementoServico
	{
		public tcDadosServico Servico;
	}

	public class ComplementoRps
	{
		public string Numero;
		public string Serie;
		public int Tipo;
		public string Campo;
		public string Valor;
	}

	public class BeltaroConsultarLoteRpsEnvio
	{
		public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
	}

	public class BeltaroConsultarNfseRpsEnvio
	{
		public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
	}

	public class BeltaroConsultarNfseEnvio
	{
	}

	public class BeltaroCancelarNfseEnvio
	{
		public string Ambiente;
		public CancelarNfseEnvio CancelarNfseEnvio;
	}

	public static class Log
	{
		public static void WriteLine(string linha)
		{
			File.AppendAllText("integrador.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + linha + Environment.NewLine);
		}
	}

	public static class Rotinas
	{
		public static string OperacaoNaoImplementada(string operacao)
		{
			return "<ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo><Mensagem>Operação " + operacao + " não implementada</Mensagem></MensagemRetorno></ListaMensagemRetorno>";
		}
	}
}
