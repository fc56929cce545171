// Exemplo: faz a parte do integrador e nada mais. Lê o envelope Beltaro...Envio de um arquivo XML,
// chama o plug-in e escreve a resposta. Roda na pasta de trabalho em que é iniciado
// (configurador/, controle/ e lotes/ ficam nela).
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using plugins;

namespace exemplo
{
	public static class Programa
	{
		public static void Main(string[] args)
		{
			plugin_el_rtc plugin = new plugin_el_rtc();
			IPluginSolucao solucao = plugin;
			string resposta = "";
			// As urls de produção e homologação são as do plug-in; a url daqui aponta para o stand-in.
			string url = args.Length > 2 ? args[2] : "http://localhost:8080/SefinNacional/nfse";
			switch (args.Length > 0 ? args[0] : "")
			{
				case "versao":
					solucao.Versao(ref resposta);
					break;
				case "urls":
					string homologacao = "";
					solucao.RetornaURLs(ref resposta, ref homologacao);
					resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
					break;
				case "EnviarLoteRpsSincrono":
					solucao.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, null, 1, 0, ref resposta);
					break;
				case "ConsultarLoteRps":
					solucao.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, null, ref resposta);
					break;
				case "ConsultarNfseRps":
					solucao.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, null, ref resposta);
					break;
				case "ConsultarNfse":
					solucao.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, null, ref resposta);
					break;
				case "CancelarV100":
					resposta = Xml(plugin.ConverteCancelarNfseEnvioV100(Le<BeltaroCancelarNfseEnvio>(args[1]), args[2]));
					break;
				case "CancelarV101":
					resposta = Xml(plugin.ConverteCancelarNfseEnvioV101(Le<BeltaroCancelarNfseEnvio>(args[1]), args[2]));
					break;
				case "ConverteDps":
					BeltaroEnviarLoteRpsEnvio lote = Le<BeltaroEnviarLoteRpsEnvio>(args[1]);
					resposta = Xml(plugin.ConverteEnviarLoteRpsEnvio_DPS(lote, lote.EnviarLoteRpsEnvio));
					break;
				default:
					Console.Error.WriteLine("uso: exemplo.exe versao | urls | <EnviarLoteRpsSincrono|ConsultarLoteRps|ConsultarNfseRps|ConsultarNfse> <envelope.xml> [url] | <CancelarV100|CancelarV101> <envelope.xml> <chave> | ConverteDps <envelope.xml>");
					Environment.Exit(1);
					break;
			}
			Console.WriteLine(resposta);
		}

		private static T Le<T>(string arquivo)
		{
			using (StreamReader leitor = new StreamReader(arquivo))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
			}
		}

		private static string Xml(object objeto)
		{
			StringWriter texto = new StringWriter();
			new XmlSerializer(objeto.GetType()).Serialize(texto, objeto);
			return texto.ToString();
		}
	}
}
