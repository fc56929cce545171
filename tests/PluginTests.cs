/*
 * Checks the plug-in through its IPluginSolucao interface, and checks how it converts the sample
 * cancellation request into a national event. Each test runs in its own copy of the sample folder,
 * which the base class sets up.
 */
using System.Xml;
using nfsecomum;
using Xunit;
using eventos = nfse_nacional_eventos_v1_02;

namespace plugins.Tests
{
	public class PluginTests : PastaDeTrabalho
	{
		private readonly IPluginSolucao plugin = new plugin_el_rtc();

		[Fact]
		public void VersaoEUrls()
		{
			// The plug-in fills these ref strings; they start empty so the asserts see only what
			// it wrote.
			string versao = "", producao = "", homologacao = "";
			plugin.Versao(ref versao);
			plugin.RetornaURLs(ref producao, ref homologacao);
			Assert.Equal("2", versao);
			Assert.Equal("https://sefin.nfse.gov.br/sefinnacional", producao);
			Assert.Equal("https://sefin.producaorestrita.nfse.gov.br/SefinNacional", homologacao);
		}

		[Fact]
		public void EnvioSincronoEConsultaNfseNaoImplementados()
		{
			// Operations that are not implemented report a message in the ref response instead of
			// throwing.
			string resposta = "";
			plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), "http://localhost/", null, 1, 1, ref resposta);
			Assert.Contains("EnviarLoteRpsSincrono não implementada", resposta);
			plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), "http://localhost/", null, ref resposta);
			Assert.Contains("BeltaroConsultarNfse não implementada", resposta);
		}

		/// <summary>
		/// Loads CancelarNfse.xml and overrides only the environment letter and the reason code, so
		/// each test varies just those two.
		/// </summary>
		private static BeltaroCancelarNfseEnvio Cancelamento(string ambiente, int codigo)
		{
			BeltaroCancelarNfseEnvio envio = Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
			envio.Ambiente = ambiente;
			envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = codigo;
			return envio;
		}

		[Fact]
		public void CancelamentoV100()
		{
			// Version 1.00 appends 101101001 to the key in both Ids; environment P maps to Item1,
			// and code 1 maps to Item1 with the text "1 - Erro na Emissão".
			eventos.TCEvento evento = new plugin_el_rtc().ConverteCancelarNfseEnvioV100(Cancelamento("P", 1), CHAVE);
			Assert.Equal("EVT" + CHAVE + "101101001", evento.infEvento.Id);
			Assert.Equal("PRE" + CHAVE + "101101001", evento.infEvento.pedRegEvento.infPedReg.Id);
			Assert.Equal(CHAVE, evento.infEvento.pedRegEvento.infPedReg.chNFSe);
			Assert.Equal(eventos.TSTipoAmbiente.Item1, evento.infEvento.pedRegEvento.infPedReg.tpAmb);
			Assert.Equal(eventos.TSCodJustCanc.Item1, evento.infEvento.pedRegEvento.infPedReg.Item1.cMotivo);
			Assert.Equal("1 - Erro na Emissão", evento.infEvento.pedRegEvento.infPedReg.Item1.xMotivo);

			XmlDocument xml = Serializa(evento);
			Assert.Equal("evento", xml.DocumentElement.LocalName);
			Assert.Equal(NACIONAL, xml.DocumentElement.NamespaceURI);
			Assert.Equal("12345678000199", xml.GetElementsByTagName("CNPJAutor", NACIONAL)[0].InnerText);
			// InnerText joins the text of every child of e101101: here the description, the code 1
			// and the reason text.
			Assert.Equal("Cancelamento de NFS-e1" + "1 - Erro na Emissão", xml.GetElementsByTagName("e101101", NACIONAL)[0].InnerText);
		}

		[Fact]
		public void CancelamentoV101()
		{
			// Version 1.01 appends only 101101 and leaves nPedRegEvento empty; the lowercase h
			// still maps to Item2.
			eventos.TCEvento evento = new plugin_el_rtc().ConverteCancelarNfseEnvioV101(Cancelamento("h", 2), CHAVE);
			Assert.Equal("EVT" + CHAVE + "101101", evento.infEvento.Id);
			Assert.Equal("PRE" + CHAVE + "101101", evento.infEvento.pedRegEvento.infPedReg.Id);
			Assert.Null(evento.infEvento.pedRegEvento.infPedReg.nPedRegEvento);
			Assert.Equal(eventos.TSTipoAmbiente.Item2, evento.infEvento.pedRegEvento.infPedReg.tpAmb);
			Assert.Equal(eventos.TSCodJustCanc.Item2, evento.infEvento.pedRegEvento.infPedReg.Item1.cMotivo);
			Assert.Equal("2 - Serviço não Prestado", evento.infEvento.pedRegEvento.infPedReg.Item1.xMotivo);
		}
	}
}
